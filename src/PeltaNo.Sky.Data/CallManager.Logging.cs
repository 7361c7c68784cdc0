/*
 * Supplies CallManager with one static NLog logger, shared by every instance.
 */
using System;
using NLog;
using PeltaNo.Sky.Data.Serialization.Dto;
using PeltaNo.Sky.Domain.Services;
using Newtonsoft.Json;

namespace PeltaNo.Sky.Data
{	
	public partial class CallManager : ICallManager, IDisposable
	{
		/// <summary>
		/// The logger is named by the bare class name "CallManager", without its namespace.
		/// </summary>
		private static readonly Logger _logger = LogManager.GetLogger(typeof(CallManager).Name);
	}
}
