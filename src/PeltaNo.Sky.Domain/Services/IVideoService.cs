using System;
using System.Windows.Controls;

namespace PeltaNo.Sky.Domain.Services
{
	/// <summary>
	/// Renders the local, remote and presentation video streams into WPF images.
	/// </summary>
	public interface IVideoService
	{
		/// <summary>
		/// Must be called once, with the main window's handle, before the other members.
		/// </summary>
		void Initialize(IntPtr hWnd, Image localImage, Image remoteImage, Image presentationImage);

		bool Initialized { get; }

		/// <summary>
		/// Shows the channel in one more image, e.g. a second window.
		/// </summary>
		void AddImageToChannel(Image newImage, VideoSource source);

		void RemoveImageFromChannel(Image image, VideoSource source);

		void StartRendering(VideoSource source);

		void StopRendering(VideoSource source);

		void ReconnectVideo();

		void ShowDebugConsole();

		void RequestVideoFormat(RemoteStream rs, int width, int height, int fps);
	}
}
