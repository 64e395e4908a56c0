/*
 * Pairs a setup call with a matching teardown call for implementers.
 */
namespace Petrel
{
    public interface IInitializable
    {
        void Initialize();
        void Uninitialize();
    }
}
