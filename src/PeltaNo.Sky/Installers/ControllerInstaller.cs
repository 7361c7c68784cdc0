using System;

using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

using PeltaNo.Sky.Presentation.Controllers;

namespace PeltaNo.Sky.Installers
{
	/// <summary>
	/// Windsor Installer for Controllers.
	/// </summary>
	public class ControllerInstaller : IWindsorInstaller
	{
		/// <summary>
		/// Installs the specified container.
		/// </summary>
		/// <param name="container">The container.</param>
		/// <param name="store">The store.</param>
		/// <exception cref="ArgumentNullException">container</exception>
		public void Install(IWindsorContainer container, IConfigurationStore store)
		{
			if (container == null)
			{
				throw new ArgumentNullException("container");
			}

			// Registers every class in the namespace of ControllerBase; no service or lifestyle is
			// set, so Windsor's defaults apply and a new controller only needs to sit in that
			// namespace.
			container.Register(
				Classes.FromAssemblyContaining<ControllerBase>()
				       .InSameNamespaceAs<ControllerBase>());
		}
	}
}
