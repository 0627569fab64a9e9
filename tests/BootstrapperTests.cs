using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace WebStimulus.Tests
{
    public class BootstrapperTests : DesktopTest
    {
        const string Title = "Web Stimulus Installer";

        Process StartBootstrapper(int proxyPort)
        {
            var environment = new Dictionary<string, string> { ["http_proxy"] = "http://127.0.0.1:" + proxyPort, ["TMPDIR"] = Folder };
            return Start(environment, false, "mono", Path.Combine(Root, "001_ZALROZA/src/ZALROZA/bin/Debug/net48/ZALROZA.exe"));
        }

        [Fact]
        public void CorruptDownloadIsFetchedAgainOnRetryAndCancelEndsWithOne()
        {
            string site = Path.Combine(Folder, "site");
            Directory.CreateDirectory(Path.Combine(site, "ws_client"));
            File.WriteAllText(Path.Combine(site, "ws_client/vs_piaredist.exe"), "not the installer");
            int port = FreePort(), requests = 0;
            var server = Start(new Dictionary<string, string>(), true, "python3", Path.Combine(Root, "stubs/update_server.py"), site, port.ToString());
            server.ErrorDataReceived += (sender, e) => {
                if (e.Data != null && e.Data.Contains("\"GET http://update.example/ws_client/vs_piaredist.exe"))
                    Interlocked.Increment(ref requests);
            };
            server.BeginErrorReadLine();
            WaitFor(() => Listens(port));

            var bootstrapper = StartBootstrapper(port);
            Answer(Title, "Return");
            WaitFor(() => requests == 2);
            Answer(Title, "Escape");

            Assert.Equal(1, ExitCode(bootstrapper));
            Assert.Equal("not the installer", File.ReadAllText(Path.Combine(Folder, "vs_piaredist.exe")));
        }

        [Fact]
        public void StatusOtherThanOkAsksOnEveryRetry()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int responses = 0;
            Task.Run(() => {
                while (true)
                    using (var client = listener.AcceptTcpClient())
                    {
                        client.GetStream().Read(new byte[4096], 0, 4096);
                        Thread.Sleep(1000);
                        client.GetStream().Write(Encoding.ASCII.GetBytes("HTTP/1.1 203 Non-Authoritative Information\r\nContent-Length: 0\r\n\r\n"));
                        Interlocked.Increment(ref responses);
                    }
            });

            var bootstrapper = StartBootstrapper(((IPEndPoint)listener.LocalEndpoint).Port);
            WaitFor(() => responses == 1);
            Answer(Title, "Return");
            WaitFor(() => responses == 2);
            Answer(Title, "Return");
            WaitFor(() => responses == 3);
            Answer(Title, "Escape");

            Assert.Equal(1, ExitCode(bootstrapper));
            listener.Stop();
        }

        [Fact]
        public void UnreachableServerAsksAndCancelEndsWithOne()
        {
            var bootstrapper = StartBootstrapper(FreePort());
            Answer(Title, "Escape");

            Assert.Equal(1, ExitCode(bootstrapper));
        }
    }
}
