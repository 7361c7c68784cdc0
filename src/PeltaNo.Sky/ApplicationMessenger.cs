/*
 * Passes one line of text between instances over a named pipe. The running instance listens on a
 * background thread and hands each line to App.ActOnMessage. A later instance calls Send once,
 * with its dial string or the activate command, before shutting down.
 */
namespace PeltaNo.Sky
{
    using System;
    using System.IO;
    using System.IO.Pipes;
    using System.Threading;

    internal class ApplicationMessenger
    {
        private readonly App app;

        internal ApplicationMessenger(App app)
        {
            this.app = app;
        }

        private const string pipeName = "__PeltanoDesktopPipe__";
        private Thread thread;

        internal void StartListening()
        {
            // The thread is marked as background so it does not keep the process alive after the
            // UI exits.
            thread = new Thread(Listen)
            {
                Name = "nplistener",
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal
            };
            thread.Start();
        }

        private void Listen()
        {
            try
            {
                while (true)
                {
                    // A server stream serves one client. A new one is created for each connection,
                    // and disposed after it, so the next sender can connect.
                    using (var pipeServer = new NamedPipeServerStream(pipeName))
                    {
                        try
                        {
                            pipeServer.WaitForConnection();
                            string message = null;
                            using (StreamReader sr = new StreamReader(pipeServer))
                            {
                                // Only the first line is read. Send writes exactly one line per
                                // connection.
                                message = sr.ReadLine();
                            }

                            app.ActOnMessage(message);
                        }
                        // A failed connection or message drops only that message; the loop goes on.
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception) { }
        }

        internal void Send(string message)
        {
            try
            {
                using (var pipeClient = new NamedPipeClientStream(pipeName))
                {
                    // Waits up to 5000 ms for the server. A timeout throws and is swallowed by the
                    // catch below.
                    pipeClient.Connect(5000);
                    using (StreamWriter sw = new StreamWriter(pipeClient))
                    {
                        sw.WriteLine(message);
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
