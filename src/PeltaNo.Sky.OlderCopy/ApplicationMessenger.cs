/*
 * Carries one line of text from a later launch to the running copy over a local named pipe. The
 * running copy calls StartListening, whose background thread serves one client at a time and
 * passes each line to App.ActOnMessage; a later launch calls Send, which gives up silently if no
 * server accepts within five seconds.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace PeltaNo.Sky
{
	class ApplicationMessenger
	{
		const string pipeName = "__PeltanoDesktopPipe__";

		readonly App app;
		Thread thread;

		internal ApplicationMessenger(App app)
		{
			this.app = app;
		}

		internal void StartListening()
		{
			thread = new Thread(Listen);
			thread.Name = "nplistener";
			thread.IsBackground = true;
			thread.Priority = ThreadPriority.BelowNormal;
			thread.Start();
		}

		void Listen()
		{
			try
			{
				while (true)
				{
					// A fresh single-instance server is created for every connection, each with
					// the access rules from CreatePipeSecurity.
					using (var server = new NamedPipeServerStream(ApplicationMessenger.pipeName, PipeDirection.InOut, 1,
						PipeTransmissionMode.Byte, PipeOptions.None, 0, 0, CreatePipeSecurity()))
					{
						try
						{
							server.WaitForConnection();

							string message = null;
							using (var reader = new StreamReader(server))
							{
								// Only the first line is read; an empty stream yields null, which
								// reaches ActOnMessage as is.
								message = reader.ReadLine();
							}

							app.ActOnMessage(message);
						}
						catch (Exception)
						{
							// A failed connection or message drops only that message; the loop goes on
						}
					}
				}
			}
			catch (Exception)
			{
				// Swallow it
			}
		}

		/// <summary>
		/// Grants the current user full control and denies the network SID, so clients connecting
		/// over the network are refused.
		/// </summary>
		static PipeSecurity CreatePipeSecurity()
		{
			var security = new PipeSecurity();
			var user = WindowsIdentity.GetCurrent().User;
			security.AddAccessRule(new PipeAccessRule(user, PipeAccessRights.FullControl, AccessControlType.Allow));
			security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
				PipeAccessRights.FullControl, AccessControlType.Deny));
			return security;
		}

		internal void Send(string message)
		{
			try
			{
				using (var client = new NamedPipeClientStream(ApplicationMessenger.pipeName))
				{
					client.Connect(5000);
					using (var writer = new StreamWriter(client))
					{
						writer.WriteLine(message);
					}
				}
			}
			catch (Exception)
			{
				// Swallow it
			}
		}
	}
}
