/*
 * Wraps a Castle Windsor container for the application. Bootstrap builds it, runs the installers
 * found in this assembly and enables deferred startable components. Resolve, Release and Shutdown
 * pass straight through and need Bootstrap to have run first.
 */
namespace PeltaNo.Sky
{
    using Castle.Facilities.Startable;
    using Castle.Windsor;
    using Castle.Windsor.Installer;
    using Castle.MicroKernel.Registration;
    using NLog;

    internal class Container
    {
        private static readonly Logger logger = LogManager.GetLogger(typeof(Container).Name);

        private WindsorContainer container;

        public void Bootstrap()
        {
            container = new WindsorContainer();

            // With DeferredStart, startable components are started once installation has finished,
            // not one by one as each is registered.
            container.AddFacility<StartableFacility>(f => f.DeferredStart()); 
            container.Install(FromAssembly.This());
        }

        public T Resolve<T>()
        {
            return container.Resolve<T>();
        }

        public virtual void Release(object instance)
        {
            container.Release(instance);
        }

        public void Shutdown()
        {
            // Disposing the container also releases the components it still tracks.
            container.Dispose();
        }
    }
}
