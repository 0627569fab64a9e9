/*
 * Runs the downloader under Mono against a local server and answers its error box by key.
 * StartBootstrapper points http_proxy at the given port, so requests for the update host reach
 * that server. It points TMPDIR at the test folder, so the download lands there.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace WebStimulus.Tests
{
    public class BootstrapperTests : DesktopTest
    {
        const string Title = "Web Stimulus Installer";

        Process StartBootstrapper(int proxyPort)
        {
            var environment = new Dictionary<string, string> { ["http_proxy"] = "http://127.0.0.1:" + proxyPort, ["TMPDIR"] = Folder };
            return Start(environment, false, "mono", Path.Combine(Root, "src/DownloadMSHTML/bin/Debug/net48/DownloadMSHTML.exe"));
        }

        [Fact]
        public void CorruptDownloadIsFetchedAgainOnRetryAndCancelEndsWithOne()
        {
            string site = Path.Combine(Folder, "site");
            Directory.CreateDirectory(Path.Combine(site, "ws_client"));
            File.WriteAllText(Path.Combine(site, "ws_client/vs_piaredist.exe"), "not the installer");
            int port = FreePort(), requests = 0;
            // The server's stderr log lines are counted for GETs of the installer URL; Interlocked
            // is used because the handler runs on another thread.
            var server = Start(new Dictionary<string, string>(), true, "python3", Path.Combine(Root, "stubs/update_server.py"), site, port.ToString());
            server.ErrorDataReceived += (sender, e) => {
                if (e.Data != null && e.Data.Contains("\"GET http://update.example/ws_client/vs_piaredist.exe"))
                    Interlocked.Increment(ref requests);
            };
            server.BeginErrorReadLine();
            WaitFor(() => Listens(port));

            var bootstrapper = StartBootstrapper(port);
            // Return picks Retry on the corrupt-file box, which must trigger a second download
            // before Escape picks Cancel.
            Answer(Title, "Return");
            WaitFor(() => requests == 2);
            Answer(Title, "Escape");

            Assert.Equal(1, ExitCode(bootstrapper));
            // After Cancel, the bad download is left in place.
            Assert.Equal("not the installer", File.ReadAllText(Path.Combine(Folder, "vs_piaredist.exe")));
        }

        [Fact]
        public void UnreachableServerAsksAndCancelEndsWithOne()
        {
            // Nothing listens on a fresh free port, so the request fails and the connection error
            // box appears.
            var bootstrapper = StartBootstrapper(FreePort());
            Answer(Title, "Escape");

            Assert.Equal(1, ExitCode(bootstrapper));
        }
    }
}
