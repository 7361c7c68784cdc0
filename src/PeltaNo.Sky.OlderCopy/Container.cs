/*
 * Wraps a Windsor container: Bootstrap creates it and runs this assembly's installers, and only
 * after that can Resolve, Release and Shutdown work on it; Shutdown disposes it.
 */
using Castle.Facilities.Startable;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Castle.Windsor.Installer;
using NLog;

namespace PeltaNo.Sky
{
	internal class Container
	{
		private static readonly Logger logger = LogManager.GetLogger(typeof(Container).Name);

		private WindsorContainer container;

		public void Bootstrap()
		{
			this.container = new WindsorContainer();
			// Deferred start holds back startable components until installation finishes, so they
			// start only once all dependencies are registered.
			this.container.AddFacility<StartableFacility>(f => { f.DeferredStart(); });
			this.container.Install(FromAssembly.This());
		}

		public T Resolve<T>()
		{
			return this.container.Resolve<T>();
		}

		public virtual void Release(object instance)
		{
			this.container.Release(instance);
		}

		public void Shutdown()
		{
			this.container.Dispose();
		}
	}
}
