/*
 * Read-only job figures: a thickness and a needed quantity.
 */
namespace Petrel
{
    public interface IJob
    {
        public double Thickness { get; }
        public int QtyNeeded { get; }
    }
}
