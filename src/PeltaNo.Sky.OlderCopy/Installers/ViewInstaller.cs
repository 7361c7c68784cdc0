/*
 * Registers the shell and every other type in its namespace with Windsor as views.
 */
using System;
using System.Linq;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using PeltaNo.Sky.Presentation.Services;
using PeltaNo.Sky.Presentation.Views;

namespace PeltaNo.Sky.Installers
{
    public class ViewInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // A single Shell component serves both IShell and Shell under the name "shell", with
            // Windsor's default singleton lifestyle.
            container.Register(
                Component
                    .For<IShell, Shell>()
                    .ImplementedBy<Shell>()
                    .Named("shell"));

            // Shell is excluded from the namespace scan so that it is not registered a second time
            // as transient.
            Type[] excluded = new Type[] { typeof(Shell) };

            container.Register(
                Classes.FromAssemblyContaining<Shell>()
                    .InSameNamespaceAs<Shell>()
                    .Unless(x => Enumerable.Contains(excluded, x))
                    .LifestyleTransient());
        }
    }
}
