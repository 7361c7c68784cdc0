using System;

namespace PeltaNo.Sky.Domain.ValueTypes
{
	/// <summary>
	/// One published domain event; what Data holds depends on Type.
	/// </summary>
	public class DomainEventArgs : EventArgs
	{
		public DomainEventArgs(DomainEventType type, object data)
		{
			Type = type;
			Data = data;
		}

		public DomainEventType Type { get; private set; }

		public object Data { get; private set; }
	}
}
