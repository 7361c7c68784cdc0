/*
 * Declares access to media devices: list devices by DeviceType, read the selected video capture,
 * audio capture and playback devices, and select them by device id. Setters take ids, which come
 * from the returned Device list or AutoDeviceId. Local video capture and microphone level
 * notifications each have a Start and Stop method.
 */
using System.Collections.Generic;
using PeltaNo.Sky.Domain.ValueTypes;

namespace PeltaNo.Sky.Domain.Services
{
	public interface IDeviceRepository
	{
		#region Available Devices

		/// <summary>
		/// Enumerate all available devices of the specified type
		/// </summary>
		List<Device> GetAvailableDevices(DeviceType type);

		string AutoDeviceId { get; }

		#endregion

		#region Selected Devices

		Device VideoCaptureDevice { get; }

		Device AudioCaptureDevice { get; }

		Device AudioPlaybackDevice { get; }

		string VideoCaptureDeviceFormat { get; }

		int AudioCaptureVolume { get; set; }

		/// <summary>
		/// does the video capture device support PTZ
		/// </summary>
		bool LocalPtzEnabled { get; }

		void SetVideoCaptureDevice(string deviceId);

		void SetAudioCaptureDevice(string deviceId);

		void SetAudioPlaybackDevice(string deviceId);

		void StartCapturingLocalVideo();

		void StopCapturingLocalVideo();

		void StartMicLevelNotifications();

		void StopMicLevelNotifications();

		bool NoCameraAvailable { get; }

		void SendLocalCameraCommand(CameraCommand command);

		#endregion
	}
}
