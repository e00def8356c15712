using System.Threading;

namespace ZOOMService.Server.Indexer
{
    /// <summary>
    /// Paces the threads that share it: each unit of work is followed by a pause of a fixed length,
    /// so that the walk and the indexer leave the processor to others and an idle loop waits.
    /// </summary>
    public class CPULimiter
    {
        private readonly int millisecondsPerUnit;

        public CPULimiter(int millisecondsPerUnit)
        {
            this.millisecondsPerUnit = millisecondsPerUnit;
        }

        public void Throttle(int units)
        {
            Thread.Sleep(units * millisecondsPerUnit);
        }
    }
}
