/*
 * Base class for tests that start desktop programs and press keys in their dialogs with xdotool.
 * Each test instance gets its own temp Folder. Processes begun through Start are recorded and
 * killed, along with their child processes, in Dispose before the folder is deleted. Tests run one
 * at a time, since dialogs are found by window title.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebStimulus.Tests
{
    public abstract class DesktopTest : IDisposable
    {
        /// <summary>
        /// Four levels up from the test binaries' folder, taken as the repository root.
        /// </summary>
        protected static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        protected readonly string Folder = Directory.CreateTempSubdirectory().FullName;
        private readonly List<Process> started = new List<Process>();

        protected Process Start(IDictionary<string, string> environment, bool readErrors, string file, params string[] arguments)
        {
            var info = new ProcessStartInfo(file, arguments) { RedirectStandardError = readErrors };
            foreach (var pair in environment)
                info.Environment[pair.Key] = pair.Value;
            var process = Process.Start(info)!;
            started.Add(process);
            return process;
        }

        protected static void Answer(string title, string key)
        {
            // --sync waits for a visible window whose whole title matches, then focuses it and
            // sends the key; after 30 s, timeout ends xdotool with a nonzero code.
            using var xdotool = Process.Start("timeout", new[] { "30", "xdotool", "search", "--sync", "--onlyvisible", "--name", "^" + title + "$", "windowfocus", "key", key });
            Assert.True(xdotool.WaitForExit(35000));
            Assert.Equal(0, xdotool.ExitCode);
        }

        protected static void WaitFor(Func<bool> condition)
        {
            // Polls every 100 ms for at most 300 tries, about 30 s, then asserts the condition one
            // last time.
            for (int i = 0; i < 300 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        protected static int ExitCode(Process process)
        {
            Assert.True(process.WaitForExit(30000));
            return process.ExitCode;
        }

        protected static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is released again before it is
            // returned.
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        protected static bool Listens(int port)
        {
            try
            {
                new TcpClient("127.0.0.1", port).Dispose();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            foreach (var process in started)
                if (!process.HasExited)
                    process.Kill(true);
            Directory.Delete(Folder, true);
        }
    }
}
