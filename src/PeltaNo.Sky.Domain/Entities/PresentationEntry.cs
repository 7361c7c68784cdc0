using System;

namespace PeltaNo.Sky.Domain.Entities
{
	/// <summary>
	/// Something that can be presented: a whole monitor (IsDesktopWindow) or an application window.
	/// Bounds are in device pixels.
	/// </summary>
	public class PresentationEntry
	{
		public PresentationEntry(PresentationEntry parent, string name)
		{
			Parent = parent;
			Name = name;
		}

		public PresentationEntry Parent { get; private set; }

		public string PresentationEntryId { get; set; }

		public string Name { get; set; }

		public IntPtr Hwnd { get; set; }

		public bool IsDesktopWindow { get; set; }

		public int Left { get; set; }

		public int Top { get; set; }

		public int Right { get; set; }

		public int Bottom { get; set; }

		public int Width { get; set; }

		public int Height { get; set; }
	}
}
