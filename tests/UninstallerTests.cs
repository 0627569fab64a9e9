/*
 * Runs the uninstaller under Mono with the repository's stubs folder first on PATH, so msiexec is
 * looked up there. MSI_PRODUCTS is set to the test folder, where an empty file named after the
 * product code marks the product as installed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace WebStimulus.Tests
{
    public class UninstallerTests : DesktopTest
    {
        const string Name = "Web Stimulus Client";
        const string Code = "{0C6B2A51-3F2E-4B7D-9A11-5D2E8C4F7A90}";

        string Product => Path.Combine(Folder, Code);

        Process StartUninstaller(params string[] arguments)
        {
            File.WriteAllText(Product, "");
            var environment = new Dictionary<string, string>
            {
                ["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"),
                ["MSI_PRODUCTS"] = Folder
            };
            var exe = Path.Combine(Root, "src/UninstallProduct/bin/Debug/net48/UninstallProduct.exe");
            return Start(environment, false, "mono", arguments.Prepend(exe).ToArray());
        }

        [Fact]
        public void OkRunsMsiexecThenReportsAndEndsWithZero()
        {
            var uninstaller = StartUninstaller(Name, Code);
            Answer(Name, "Return");
            // The first Return confirms; the product file going away shows msiexec ran, and the
            // second Return closes the success message.
            WaitFor(() => !File.Exists(Product));
            Answer(Name, "Return");

            Assert.Equal(0, ExitCode(uninstaller));
        }

        [Fact]
        public void CancelKeepsTheProduct()
        {
            var uninstaller = StartUninstaller(Name, Code);
            Answer(Name, "Escape");

            Assert.Equal(0, ExitCode(uninstaller));
            Assert.True(File.Exists(Product));
        }

        [Fact]
        public void OneArgumentEndsAtOnceWithNoWindow()
        {
            // With no product code, Main returns before any dialog, so no key is sent.
            var uninstaller = StartUninstaller(Name);

            Assert.Equal(0, ExitCode(uninstaller));
            Assert.True(File.Exists(Product));
        }
    }
}
