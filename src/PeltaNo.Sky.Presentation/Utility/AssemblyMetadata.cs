namespace PeltaNo.Sky.Presentation.Utility
{
    using System.Reflection;

    /// <summary>
    /// The product version: the running program's assembly version, or this assembly's when there
    /// is no entry assembly.
    /// </summary>
    public static class AssemblyMetadata
    {
        public static string Version
        {
            get
            {
                Assembly assembly = Assembly.GetEntryAssembly() ?? typeof(AssemblyMetadata).Assembly;
                return assembly.GetName().Version.ToString();
            }
        }
    }
}
