// Plain stand-in for the vendor's native Seldetix engine: the engine's allocator. The wrapper reads
// native addresses as 32-bit ints, so everything it reads is mapped below 2 GB (anonymous mmap on
// Linux, VirtualAlloc on Windows, each with a low address hint that is checked).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PeltaNo.Seldetix
{
	internal static class LowMemory
	{
		private const long Start = 0x10000000, Limit = 0x80000000;
		private static readonly long Step = Math.Max(0x10000, Environment.SystemPageSize);
		private static readonly object sync = new object();
		private static readonly Dictionary<long, long> sizes = new Dictionary<long, long>();
		private static long next = Start;

		internal static unsafe byte* Alloc(long size)
		{
			long length = (Math.Max(size, 1) + Environment.SystemPageSize - 1) / Environment.SystemPageSize * Environment.SystemPageSize;
			lock (sync)
			{
				for (long tried = 0; tried < Limit - Start; tried += Step)
				{
					long hint = next;
					next += (length + Step - 1) / Step * Step;
					if (next + length > Limit)
					{
						next = Start;
					}
					if (hint + length > Limit)
					{
						continue;
					}
					long address = Map(hint, length);
					if (address == 0)
					{
						continue;
					}
					if (address + length <= Limit)
					{
						sizes[address] = length;
						return (byte*)address;
					}
					Unmap(address, length);
				}
			}
			throw new OutOfMemoryException("No free memory below 2 GB");
		}

		internal static unsafe void Free(void* p)
		{
			lock (sync)
			{
				long length;
				if (p != null && sizes.Remove((long)p, out length))
				{
					Unmap((long)p, length);
				}
			}
		}

		private static long Map(long hint, long length)
		{
			if (OperatingSystem.IsWindows())
			{
				return (long)VirtualAlloc((IntPtr)hint, (UIntPtr)(ulong)length, 0x3000 /* MEM_COMMIT | MEM_RESERVE */, 0x04 /* PAGE_READWRITE */);
			}
			// PROT_READ | PROT_WRITE; MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE (older kernels take it as a hint).
			long address = (long)mmap((IntPtr)hint, (UIntPtr)(ulong)length, 3, 0x02 | 0x20 | 0x100000, -1, IntPtr.Zero);
			return address == -1 ? 0 : address;
		}

		private static void Unmap(long address, long length)
		{
			if (OperatingSystem.IsWindows())
			{
				VirtualFree((IntPtr)address, UIntPtr.Zero, 0x8000 /* MEM_RELEASE */);
			}
			else
			{
				munmap((IntPtr)address, (UIntPtr)(ulong)length);
			}
		}

		[DllImport("libc", SetLastError = true)]
		private static extern IntPtr mmap(IntPtr addr, UIntPtr length, int prot, int flags, int fd, IntPtr offset);

		[DllImport("libc", SetLastError = true)]
		private static extern int munmap(IntPtr addr, UIntPtr length);

		[DllImport("kernel32", SetLastError = true)]
		private static extern IntPtr VirtualAlloc(IntPtr address, UIntPtr size, uint type, uint protect);

		[DllImport("kernel32", SetLastError = true)]
		private static extern bool VirtualFree(IntPtr address, UIntPtr size, uint type);
	}
}
