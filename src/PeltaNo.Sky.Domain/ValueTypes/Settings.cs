namespace PeltaNo.Sky.Domain.ValueTypes
{
	/// <summary>
	/// The user's saved settings; ISettingsRepository stores them as JSON.
	/// </summary>
	public class Settings
	{
		public string UserName { get; set; }

		public string Password { get; set; }

		public string Server { get; set; }

		public string GuestName { get; set; }

		public string GuestDialString { get; set; }

		public bool LoginAutomatically { get; set; }

		public bool RegisteredUserSelected { get; set; }

		public bool GuestUserSelected { get; set; }

		public string VideoCaptureDeviceId { get; set; }

		public string AudioCaptureDeviceId { get; set; }

		public string AudioPlaybackDeviceId { get; set; }

		public int AudioCaptureDeviceVolume { get; set; }

		public bool SuppressVideoDriverWarning { get; set; }

		public ProxySettings ProxySettings { get; set; }

		/// <summary>
		/// Read from settings files of older versions only.
		/// </summary>
		public bool UseWebProxySettings { get; set; }

		public string WebProxyUserName { get; set; }

		public string WebProxyPassword { get; set; }

		public string WebProxyHost { get; set; }

		public int WebProxyPort { get; set; }

		public bool StartupOnLogin { get; set; }

		public bool CollectUsageData { get; set; }

		public bool FirstLogin { get; set; }

		public bool RemotePresentationInSeparateWindow { get; set; }

		public WindowRect RemotePresentationWindowRect { get; set; }

		public bool ClosingMinimizesInstead { get; set; }

		/// <summary>
		/// The first close to the tray tells the user so once; the Shell then clears it.
		/// </summary>
		public bool TooltipOnMinimizedInsteadOfClosed { get; set; } = true;

		public bool CameraOn { get; set; }
	}
}
