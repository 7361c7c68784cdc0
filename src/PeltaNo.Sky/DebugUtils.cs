/*
 * Registers a crash-dump filter from the native clrdump.dll. Dumps are written to a "dmp"
 * subfolder of the given path, under a file name built from the assembly name, version and start
 * time. The dump contents are chosen with the Windows MINIDUMP_TYPE flags.
 */
namespace PeltaNo.Sky
{
    using System;
    using System.Runtime.InteropServices;
    using System.Reflection;
    using Presentation.Utility;
    using System.IO;
    using System.Globalization;

    internal static class DebugUtils
    {
        /// <summary>
        /// Bit flags matching the Windows MINIDUMP_TYPE values. They are combined with | and passed
        /// as an int.
        /// </summary>
        [Flags]
        enum MINIDUMP_TYPE
        {
            Normal = 0x00000000,
            WithDataSegs = 0x00000001,
            WithFullMemory = 0x00000002,
            WithHandleData = 0x00000004,
            FilterMemory = 0x00000008,
            ScanMemory = 0x00000010,
            WithUnloadedModules = 0x00000020,
            WithIndirectlyReferencedMemory = 0x00000040,
            FilterModulePaths = 0x00000080,
            WithProcessThreadData = 0x00000100,
            WithPrivateReadWriteMemory = 0x00000200,
            WithoutOptionalData = 0x00000400,
            WithFullMemoryInfo = 0x00000800,
            WithThreadInfo = 0x00001000,
            WithCodeSegs = 0x00002000,
            WithoutAuxiliaryState = 0x00004000,
            WithFullAuxiliaryState = 0x00008000,
            WithPrivateWriteCopyMemory = 0x00010000,
            IgnoreInaccessibleMemory = 0x00020000,
            WithTokenInformation = 0x00040000,
            WithModuleHeaders = 0x00080000,
            FilterTriage = 0x00100000,
            ValidTypeFlags = 0x001fffff,
        }

        /// <summary>
        /// The native entry points take Unicode strings and return zero on failure.
        /// </summary>
        [DllImport("clrdump.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern int CreateDump(int ProcessId, string FileName, int DumpType, int ExcThreadId, IntPtr ExtPtrs);
        [DllImport("clrdump.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern int RegisterFilter(string FileName, int DumpType);
        [DllImport("clrdump.dll", SetLastError = true)]
        static extern int UnregisterFilter();
        [DllImport("clrdump.dll")]
        static extern int SetFilterOptions(int Options);       // Set before RegisterFilter!

        public static void RegisterCrashHandler(string basePath)
        {
            // Write dump files to subfolder so they can easily be zipped up for bug reporting
            string dumpPath = Path.Combine(basePath, @"dmp");
            if (!Directory.Exists(dumpPath))
            {
                Directory.CreateDirectory(dumpPath);
            }
            AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();
            // Dots would split the file name oddly, so version 1.2.3 becomes 1_2_3 in the dump
            // name.
            string versionStr = AssemblyMetadata.Version.Replace('.', '_');
            string appName = assemblyName.Name;

            // Append date and time to dump filename
            dumpPath = Path.Combine(dumpPath, string.Format(CultureInfo.InvariantCulture, "{0}_{1}-{2}.dmp", appName, versionStr, DateTime.Now.ToString(@"yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)));

            // Adds thread information and handle data to a basic dump.
            MINIDUMP_TYPE type = MINIDUMP_TYPE.WithThreadInfo | MINIDUMP_TYPE.WithHandleData;
            // A zero return means registration failed. The exception carries the path and flags
            // for diagnosis.
            if (RegisterFilter(dumpPath, (int)type) == 0)
            {
                throw new Exception(string.Format("RegisterFilter() returned false, arguments: path={0}, flags={1}", dumpPath, type));
            }

        }
    }
}
