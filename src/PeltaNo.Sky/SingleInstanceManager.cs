namespace PeltaNo.Sky
{
    using System.Threading;

    internal class SingleInstanceManager
    {
        private readonly App app;

        internal SingleInstanceManager(App app)
        {
            this.app = app;
        }

        private const string instanceMutexName = "4724B8C3-F504-4A4D-A823-A70EFC566841";
        private Mutex instanceMutex;

        internal bool CreateMutex()
        {
            bool isNewMutex;
            // Prevent multiple instances of the application
            instanceMutex = new Mutex(true, instanceMutexName, out isNewMutex);
            if (!isNewMutex)
            {
                // Closed and cleared so that Shutdown does not try to release a mutex this process
                // does not own.
                instanceMutex.Dispose();
                instanceMutex = null;
                return false;
            }

            return true;
        }

        internal void Shutdown()
        {
            if (instanceMutex != null)
            {
                instanceMutex.ReleaseMutex();
                instanceMutex = null;
            }
        }
    }
}
