using System.Threading;

namespace PeltaNo.Sky
{
	class SingleInstanceManager
	{
		/// <summary>
		/// A global name shared by every copy in the session; changing it lets old and new builds
		/// run together.
		/// </summary>
		const string instanceMutexName = "CEF40FA8-588F-42F9-B8FD-3041DE7B862B";

		readonly App app;
		Mutex instanceMutex;

		internal SingleInstanceManager(App app)
		{
			this.app = app;
		}

		internal bool CreateMutex()
		{
			bool isNewInstance;

			instanceMutex = new Mutex(true, instanceMutexName, out isNewInstance);

			if (!isNewInstance)
			{
				// The losing copy never owned the mutex, so it closes its handle and Shutdown
				// does not try ReleaseMutex.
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
				// Must run on the thread that created the mutex, or ReleaseMutex throws.
				instanceMutex.ReleaseMutex();
				instanceMutex = null;
			}
		}
	}
}
