/*
 * Registers the application's services with Windsor, each as an interface mapped to one
 * implementation, using Windsor's default singleton lifestyle since none is set here. A few
 * registrations differ: CloudService is exposed under two services, DeviceRepository is marked for
 * the startable facility, SettingsRepository gets its folder as a fixed argument, and ViewService
 * is bound to a named window component.
 */
using Castle.Facilities.Startable;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

using PeltaNo.Sky.Data;
using PeltaNo.Sky.Data.Sounds;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Presentation.Services;
using PeltaNo.Sky.Services;

namespace PeltaNo.Sky.Installers
{
	/// <summary>
	/// Windsor Installer for Services.
	/// </summary>
	public class ServiceInstaller : IWindsorInstaller
	{
		/// <summary>
		/// Installs the specified container.
		/// </summary>
		/// <param name="container">The container.</param>
		/// <param name="store">The store.</param>
		public void Install(IWindsorContainer container, IConfigurationStore store)
		{
			// One component serves both CloudService and ILogin, so resolving either gives the
			// same singleton instance.
			container.Register(Component.For<CloudService, ILogin>().ImplementedBy<CloudService>());
			container.Register(Component.For<ISoundPlayer>().ImplementedBy<SoundPlayer>());
			container.Register(Component.For<ICallableRepository>().ImplementedBy<CallableRepository>());
			container.Register(Component.For<IChatService>().ImplementedBy<ChatService>());
			// The repository receives the app data root as its appDataRootFolder constructor argument
			// instead of resolving it from the container.
			container.Register(Component.For<ISettingsRepository>().ImplementedBy<SettingsRepository>().DependsOn(new { appDataRootFolder = Product.AppDataRootFolder }));
			container.Register(Component.For<ICallManager>().ImplementedBy<CallManager>());
			container.Register(Component.For<ISoftwareUpdate>().ImplementedBy<SoftwareUpdate>());
			container.Register(Component.For<IVideoService>().ImplementedBy<VideoService>());

			// Start() marks the repository for the startable facility, which creates it as soon as
			// its dependencies can be resolved instead of on first request.
			container.Register(Component.For<DeviceRepository, IDeviceRepository>().ImplementedBy<DeviceRepository>().Start());
			// The mainWindow constructor argument is filled with the component named "shell", so
			// ViewService's main window is the Shell registered by ViewInstaller.
			container.Register(Component.For<IViewService>().ImplementedBy<ViewService>().DependsOn(Dependency.OnComponent("mainWindow", "shell")));
			container.Register(Component.For<ISystemService>().ImplementedBy<SystemService>());
			container.Register(Component.For<ITextResolverService>().ImplementedBy<ProxyTextResolverService>());
			container.Register(Component.For<IDomainEventManager>().ImplementedBy<DomainEventManager>());

			container.Register(Component.For<IDiagnosticService>().ImplementedBy<DiagnosticService>());
		}
	}
}
