/*
 * Window position and size as doubles; DebuggerDisplay shows them as Left, Top and WidthxHeight.
 */
using System.Diagnostics;

namespace PeltaNo.Sky.Domain.ValueTypes
{
	[DebuggerDisplay("Left={Left}, Top={Top}, size={Width}x{Height}")]
	public struct WindowRect
	{
		public double Left;
		public double Top;
		public double Width;
		public double Height;
	}
}
