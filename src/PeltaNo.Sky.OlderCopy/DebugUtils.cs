/*
 * Registers a native crash filter that writes a minidump file when the process crashes, through
 * functions imported from clrdump.dll. RegisterCrashHandler builds a file name in a dmp folder
 * under the given base path and passes it with the dump type flags, throwing when the native call
 * reports failure.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using PeltaNo.Sky.Presentation.Utility;

namespace PeltaNo.Sky
{
	internal static class DebugUtils
	{
		/// <summary>
		/// Bit flags passed to the native functions as an Int32; values are combined with bitwise
		/// OR.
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
			ValidTypeFlags = 0x001fffff
		}

		[DllImport("clrdump.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern int CreateDump(Int32 ProcessId, string FileName, Int32 DumpType, Int32 ExcThreadId, IntPtr ExtPtrs);

		[DllImport("clrdump.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern int RegisterFilter(string FileName, Int32 DumpType);

		[DllImport("clrdump.dll", SetLastError = true)]
		static extern int UnregisterFilter();

		[DllImport("clrdump.dll")]
		static extern int SetFilterOptions(Int32 Options);

		public static void RegisterCrashHandler(string basePath)
		{
			var path = Path.Combine(basePath, "dmp");
			if (!Directory.Exists(path))
			{
				Directory.CreateDirectory(path);
			}

			var assemblyName = Assembly.GetExecutingAssembly().GetName();
			// Dots become underscores: version 1.2.3 of an assembly named A gives
			// A_1_2_3-<timestamp>.dmp.
			var fileVersion = AssemblyMetadata.Version.Replace('.', '_');
			var appName = assemblyName.Name;

			// The timestamp is taken at registration, so one file name serves the whole run.
			path = Path.Combine(path, string.Format(
				CultureInfo.InvariantCulture,
				"{0}_{1}-{2}.dmp",
				appName,
				fileVersion,
				DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)));

			var dumpFlags = MINIDUMP_TYPE.WithHandleData | MINIDUMP_TYPE.WithThreadInfo;

			// A zero return counts as failure; App logs the exception and starts without a dump
			// handler.
			if (RegisterFilter(path, (int)dumpFlags) == 0)
			{
				throw new Exception(string.Format("RegisterFilter() returned false, arguments: path={0}, flags={1}", path, dumpFlags));
			}
		}
	}
}
