namespace PeltaNo.Sky.Domain.ValueTypes
{
	/// <summary>
	/// A capture or playback device; DeviceId is what the IDeviceRepository Set methods take.
	/// </summary>
	public class Device
	{
		public Device(string deviceId, string deviceName)
		{
			DeviceId = deviceId;
			DeviceName = deviceName;
		}

		public string DeviceId { get; private set; }

		public string DeviceName { get; private set; }
	}
}
