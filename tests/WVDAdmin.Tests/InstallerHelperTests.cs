using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace WVDAdmin.Tests
{
    // Runs the installer helper the way an installer runs it: Mono's installutil in a folder of its own.
    public class InstallerHelperTests
    {
        private static string RunInstallUtil(bool withNewComputeDll)
        {
            var dir = Path.Combine(Path.GetTempPath(), "wvdadmin-install-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WVDAdminInstallHelper.dll"), Path.Combine(dir, "WVDAdminInstallHelper.dll"));
            File.WriteAllText(Path.Combine(dir, "Azure.ResourceManager.Compute.dll"), "old");
            if (withNewComputeDll)
                File.WriteAllText(Path.Combine(dir, "Azure.ResourceManager.Compute.X.dll"), "new");

            var psi = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe WVDAdminInstallHelper.dll")
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["temp"] = dir;
            using (var p = Process.Start(psi))
            {
                var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, output);
            }
            return dir;
        }

        [Fact]
        public void InstallCopiesNewComputeDllAndLogsStart()
        {
            var dir = RunInstallUtil(true);

            Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "Azure.ResourceManager.Compute.dll")));
            var log = File.ReadAllText(Path.Combine(dir, "WVDAdmin - Install.log"));
            Assert.Contains("Installation or update started - 1.0.0.0", log);
            Assert.Contains("Overwritting file", log);
            Assert.DoesNotContain("Failed", log);
        }

        [Fact]
        public void InstallWithoutNewComputeDllLogsFailureAndCompletes()
        {
            var dir = RunInstallUtil(false);

            Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "Azure.ResourceManager.Compute.dll")));
            Assert.Contains("Failed: System.IO.FileNotFoundException", File.ReadAllText(Path.Combine(dir, "WVDAdmin - Install.log")));
        }
    }
}
