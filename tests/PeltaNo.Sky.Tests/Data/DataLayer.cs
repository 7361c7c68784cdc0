using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using PeltaNo.Sky.Data;
using PeltaNo.Sky.Data.Seldetix;
using Newtonsoft.Json.Linq;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Domain.ValueTypes;
using Xunit;

namespace PeltaNo.Sky.Tests.Data
{
	/// <summary>
	/// The data layer joined as the program's ServiceInstaller joins it: CloudService over the real
	/// SeldetixAdapter over the engine stand-in, and the services that listen to it.
	/// </summary>
	internal sealed class DataLayer : IDisposable
	{
		public readonly RecordingEvents Events = new RecordingEvents();
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "sky-data-" + Guid.NewGuid().ToString("N"));
		public readonly SettingsRepository SettingsRepository;
		public readonly CloudService Cloud;
		public readonly CallableRepository Repository;
		public readonly CallManager Calls;
		public readonly ChatService Chat;
		public readonly DiagnosticService Diagnostics;
		public readonly SoftwareUpdate Update;
		public readonly DeviceRepository Devices;
		private readonly List<KeyValuePair<string, string>> responses = new List<KeyValuePair<string, string>>();

		public DataLayer()
		{
			Directory.CreateDirectory(Folder);
			var text = new KeyText();
			SettingsRepository = new SettingsRepository(Folder);
			Cloud = new CloudService(Events, text);
			Cloud.ResponseReceived += (sender, e) => { lock (responses) { responses.Add(new KeyValuePair<string, string>(e.Name, e.Data)); } };
			Devices = new DeviceRepository(Cloud, Events, SettingsRepository);
			Repository = new CallableRepository(Cloud, Events, SettingsRepository, Cloud, text);
			Chat = new ChatService(Cloud, Repository, Events, text);
			Calls = new CallManager(Cloud, Events, Repository, text);
			Update = new SoftwareUpdate(Cloud, Events);
			Diagnostics = new DiagnosticService(Cloud, Events);
			SettingsRepository.Load();
			// The engine answers at once: its licence never loads, so the client stays behind the check.
			Cloud.Start();
		}

		/// <summary>
		/// The engine stand-in never loads its licence, and the client's check stays in force. The
		/// signed-in jobs are tested behind it: this test-only call leaves CloudService in the state a
		/// licensed start leaves (NotAuthenticated), through its own private setter.
		/// </summary>
		public DataLayer BehindTheLicenceCheck()
		{
			typeof(CloudService).GetMethod("SetAuthenticationState", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(Cloud, new object[] { AuthenticationState.NotAuthenticated });
			Events.Clear();
			return this;
		}

		/// <summary>
		/// Signs in behind the licence check and waits until the lists have been synchronized.
		/// </summary>
		public DataLayer SignIn(string userName)
		{
			BehindTheLicenceCheck();
			Cloud.Login(Settings(userName, "secret"));
			WaitFor(() => Cloud.CurrentState == AuthenticationState.Authenticated && Events.Has(DomainEventType.CallablesLoaded), "sign-in");
			return this;
		}

		/// <summary>
		/// Places a video call and waits until it is connected.
		/// </summary>
		public void Call(string name, string dialString)
		{
			Calls.MakeCall(CallType.Video, name, dialString);
			WaitFor(() => Calls.InCall, "the call to " + name);
		}

		public Settings Settings(string userName, string password)
		{
			var settings = SettingsRepository.Settings;
			settings.UserName = userName;
			settings.Password = password;
			return settings;
		}

		/// <summary>
		/// The "result" of the engine's last answer to the named command.
		/// </summary>
		public JToken Result(string command)
		{
			lock (responses)
			{
				return JObject.Parse(responses.Last(x => x.Key == command).Value)["result"];
			}
		}

		public bool Answered(string command)
		{
			lock (responses)
			{
				return responses.Any(x => x.Key == command);
			}
		}

		/// <summary>
		/// Hands CallManager an engine event as the cloud service passes it on.
		/// </summary>
		public void Feed(string name, string details)
		{
			Calls.SeldetixEventReceived(Cloud, new SeldetixEventArgs(name, "{\"event\":\"" + name + "\",\"details\":" + details + "}"));
		}

		public static void WaitFor(Func<bool> condition, string what)
		{
			var watch = Stopwatch.StartNew();
			while (!condition())
			{
				if (watch.Elapsed > TimeSpan.FromSeconds(30))
				{
					Assert.Fail("Timed out waiting for " + what);
				}
				Thread.Sleep(20);
			}
		}

		public void Dispose()
		{
			Chat.Dispose();
			Calls.Dispose();
			Repository.Dispose();
			Diagnostics.Dispose();
			Devices.Dispose();
			Cloud.Dispose();
			Directory.Delete(Folder, true);
		}
	}

	internal sealed class RecordingEvents : IDomainEventManager
	{
		private readonly List<DomainEventArgs> published = new List<DomainEventArgs>();

		public event EventHandler<DomainEventArgs> EventPublished = delegate { };

		public void Publish(DomainEventType type, object data = null)
		{
			var args = new DomainEventArgs(type, data);
			lock (published)
			{
				published.Add(args);
			}
			EventPublished(this, args);
		}

		public bool Has(DomainEventType type)
		{
			return All(type).Any();
		}

		public List<object> All(DomainEventType type)
		{
			lock (published)
			{
				return published.Where(x => x.Type == type).Select(x => x.Data).ToList();
			}
		}

		public object Last(DomainEventType type)
		{
			return All(type).Last();
		}

		public void Clear()
		{
			lock (published)
			{
				published.Clear();
			}
		}
	}

	/// <summary>
	/// Hands back the resource key itself, so tests see which text the code chose.
	/// </summary>
	internal sealed class KeyText : ITextResolverService
	{
		public string Get(string key, params object[] args)
		{
			return key;
		}

		public string AppName
		{
			get { return "PeltaNo Sky"; }
		}
	}
}
