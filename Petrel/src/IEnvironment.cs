/*
 * Supplies a data folder path as a read-only property.
 */
namespace Petrel
{
    public interface IEnvironment
    {
        public string DataFolder { get; }
    }
}
