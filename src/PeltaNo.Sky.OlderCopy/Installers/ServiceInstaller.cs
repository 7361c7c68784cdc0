/*
 * Registers the application's services in the Windsor container, mapping each service type to its
 * implementation. Most registrations are plain pairs; the exceptions are two dual service types, a
 * property value taken from Product, a startable component and a named dependency.
 */
using Castle.Facilities.Startable;
using Castle.MicroKernel;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using PeltaNo.Sky.Data;
using PeltaNo.Sky.Data.Sounds;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Presentation.Services;
using PeltaNo.Sky.Presentation.ViewModels;
using PeltaNo.Sky.Services;

namespace PeltaNo.Sky.Installers
{
	public class ServiceInstaller : IWindsorInstaller
	{
		public void Install(IWindsorContainer container, IConfigurationStore store)
		{
			// Both CloudService and ILogin resolve to this one registration.
			container.Register
				(
					Component.For<CloudService, ILogin>().ImplementedBy<CloudService>()
				);
			container.Register
				(
					Component.For<ISoundPlayer>().ImplementedBy<SoundPlayer>()
				);
			container.Register
				(
					Component.For<ICallableRepository>().ImplementedBy<CallableRepository>()
				);
			container.Register
				(
					Component.For<IChatService>().ImplementedBy<ChatService>()
				);
			// Reads Product.AppDataRootFolder at registration time, so Product.Initialize must
			// have run before this installer.
			container.Register
				(
					Component.For<ISettingsRepository>().ImplementedBy<SettingsRepository>().
						DependsOn(Property.ForKey(key: "appDataRootFolder").Eq(Product.AppDataRootFolder))
				);
			container.Register
				(
					Component.For<ICallManager>().ImplementedBy<CallManager>()
				);

			container.Register
			(
				Component.For<ISoftwareUpdate>().ImplementedBy<SoftwareUpdate>()
			);
			// Start() marks the component for the Startable facility, which creates and starts it
			// once its dependencies can be resolved.
			container.Register
				(
					Component.For<DeviceRepository, IDeviceRepository>().ImplementedBy<DeviceRepository>().Start()
				);
			// Binds ViewService's mainWindow constructor argument to the component registered
			// under the name "shell".
			container.Register
			(
				Component.For<IViewService>().ImplementedBy<ViewService>().
					DependsOn(Dependency.OnComponent("mainWindow", "shell"))
			);
			container.Register
				(
					Component.For<IVideoService>().ImplementedBy<VideoService>()
				);
			container.Register
				(
					Component.For<IDomainEventManager>().ImplementedBy<DomainEventManager>()
				);
			container.Register
				(
					Component.For<IDiagnosticService>().ImplementedBy<DiagnosticService>()
				);
		}
	}
}
