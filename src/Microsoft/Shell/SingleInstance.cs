using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Windows;

namespace Microsoft.Shell
{
    /// <summary>
    /// Keeps one running instance per user session. A later launch passes its command line
    /// arguments to the first instance through a named pipe and then ends.
    /// </summary>
    public static class SingleInstance<TApplication>
        where TApplication : Application, ISingleInstanceApp
    {
        /// <summary>
        /// How long a later launch waits for the first instance to accept its arguments.
        /// </summary>
        private const int ConnectTimeoutMilliseconds = 5000;

        private static Mutex singleInstanceMutex;
        private static NamedPipeServerStream channel;

        /// <summary>
        /// True for the first instance of this user's session, which then listens for later
        /// launches. A later launch sends its arguments to the first instance and gets false. The
        /// session id is part of the name because pipe names are machine-wide.
        /// </summary>
        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            string name = uniqueName + "_" + Environment.UserName + "_" + Process.GetCurrentProcess().SessionId;
            bool firstInstance;
            var mutex = new Mutex(true, name, out firstInstance);
            if (!firstInstance)
            {
                mutex.Dispose();
                SendArguments(name, NativeMethods.CommandLineToArgvW(Environment.CommandLine));
                return false;
            }
            singleInstanceMutex = mutex;
            channel = new NamedPipeServerStream(name, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                                                PipeOptions.Asynchronous);
            channel.BeginWaitForConnection(OnConnection, channel);
            return true;
        }

        /// <summary>
        /// Stops listening and releases the mutex. Must run on the thread that created the first
        /// instance.
        /// </summary>
        public static void Cleanup()
        {
            if (channel != null)
            {
                channel.Dispose();
                channel = null;
            }
            if (singleInstanceMutex != null)
            {
                singleInstanceMutex.ReleaseMutex();
                singleInstanceMutex.Dispose();
                singleInstanceMutex = null;
            }
        }

        /// <summary>
        /// One argument per line. A timeout throws, so the caller decides what to do when the first
        /// instance does not answer.
        /// </summary>
        private static void SendArguments(string name, string[] args)
        {
            using (var client = new NamedPipeClientStream(".", name, PipeDirection.Out))
            {
                client.Connect(ConnectTimeoutMilliseconds);
                using (var writer = new StreamWriter(client, Encoding.UTF8))
                {
                    foreach (string arg in args)
                    {
                        writer.WriteLine(arg);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on a pool thread for each later launch: reads its arguments, hands them to the app on
        /// the UI dispatcher and waits for the next launch. Once Cleanup has disposed the pipe, the
        /// pipe calls throw ObjectDisposedException and listening ends.
        /// </summary>
        private static void OnConnection(IAsyncResult result)
        {
            var server = (NamedPipeServerStream)result.AsyncState;
            try
            {
                server.EndWaitForConnection(result);
                var args = new List<string>();
                using (var reader = new StreamReader(server, Encoding.UTF8, false, 1024, true))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        args.Add(line);
                    }
                }
                Application.Current.Dispatcher.BeginInvoke(new Action(
                    () => ((TApplication)Application.Current).SignalExternalCommandLineArgs(args)));
                server.Disconnect();
                server.BeginWaitForConnection(OnConnection, server);
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
