namespace ZOOMService.semaphore
{
    /// <summary>
    /// A named system semaphore, shared by every process that opens the same name.
    /// </summary>
    public class Semaphore
    {
        private readonly System.Threading.Semaphore semaphore;
        private SemaphoreState state;

        public Semaphore(string name, int count)
        {
            semaphore = new System.Threading.Semaphore(count, count, name);
            state = SemaphoreState.Unowned;
        }

        /// <summary>
        /// Waits until the semaphore is free and takes it.
        /// </summary>
        public void take()
        {
            semaphore.WaitOne();
            state = SemaphoreState.Owned;
        }

        /// <summary>
        /// Gives the semaphore back; only a taken semaphore is released.
        /// </summary>
        public void release()
        {
            if (state == SemaphoreState.Owned)
            {
                state = SemaphoreState.Unowned;
                semaphore.Release();
            }
        }
    }
}
