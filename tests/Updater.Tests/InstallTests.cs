/*
 * Install tests. One runs a copied updater with -JustInstall and checks that the downloaded
 * package's setup.exe was started with InstallerRunArguments. The other holds a process that
 * ignores SIGTERM and expects InstallInstaller to give up before setup starts.
 */
using System;
using System.Diagnostics;
using System.IO;
using Update.Classes;
using Xunit;

namespace Updater.Tests
{
    public class InstallTests
    {
        [Fact]
        public void JustInstallStartsTheDownloadedPackagesSetupWithTheInstallerArguments()
        {
            ChildUpdater updater = new ChildUpdater();
            string trace = Path.Combine(updater.Folder, "setup-trace.txt");
            TestEnvironment.Manifest("Package", "1.0.0.0", TestEnvironment.Url("Package.xml")).SaveToXML2(updater.Components + "//Package.xml");
            TestEnvironment.Manifest("Package", "1.1.0.0", TestEnvironment.Url("Package.xml")).SaveToXML2(updater.Downloading + "//Package.xml");
            File.WriteAllBytes(updater.Downloading + "//Package.zip", TestEnvironment.SetupZip(trace));

            Assert.True(updater.Run("-JustInstall", 60), updater.Output);
            // The setup program writes its arguments to the trace file, so the text must match the
            // InstallerRunArguments in updater.xml.
            Assert.True(TestEnvironment.WaitFor(() => File.Exists(trace) && File.ReadAllText(trace) == "/S /D=test", 30));
        }
    }

    // InstallInstaller reads Components/ beside the test host, which the window tests rewrite.
    [Collection("window")]
    public class CantCloseTests
    {
        // Mono asks a process to close with SIGTERM; this one ignores it. The updater asks 20 times,
        // 10 seconds apart.
        [Fact]
        public void ApplicationThatWillNotCloseStopsTheInstallBeforeSetup()
        {
            string folder = Directory.CreateDirectory(Path.Combine(TestEnvironment.Temp, "cant-close")).FullName;
            string trace = Path.Combine(folder, "setup-trace.txt");
            TestEnvironment.Manifest("Stuck", "1.1.0.0", TestEnvironment.Url("Stuck.xml")).SaveToXML2(folder + "//Stuck.xml");
            File.WriteAllBytes(folder + "//Stuck.zip", TestEnvironment.SetupZip(trace));
            string application = Path.Combine(folder, "StuckApp");
            // A copy of sleep under this name gives a process that GetProcessesByName("StuckApp")
            // can find.
            File.Copy("/bin/sleep", application, true);
            Directory.CreateDirectory(TestEnvironment.ComponentsDirectory);
            // SIGTERM is ignored in bash, and a signal that is ignored stays ignored across exec.
            // The trailing true keeps bash from replacing itself with the last command. Run does
            // not wait, so the sleeper keeps going in the background.
            TestEnvironment.Run("bash", "-c \"trap '' TERM; " + application + " 600; true\"");
            try
            {
                Assert.True(TestEnvironment.WaitFor(() => Process.GetProcessesByName("StuckApp").Length > 0, 10));
                // InstallInstaller gets the folder holding Stuck.xml and Stuck.zip and the process
                // name it has to close first.
                Exception error = Assert.ThrowsAny<Exception>(() => new ExodusUpdater().InstallInstaller(folder, "StuckApp", null));
                Assert.Equal(UpdateConsts.ErrorMessageCantClose, error.Message);
                // The package has been unpacked into a Stuck folder, yet the missing trace file
                // shows setup never ran.
                Assert.True(Directory.Exists(folder + "//Stuck"));
                Assert.False(File.Exists(trace));
            }
            finally
            {
                // The sleeper would otherwise outlive the test for up to 600 seconds and hold the
                // name for later runs.
                foreach (Process running in Process.GetProcessesByName("StuckApp"))
                {
                    running.Kill();
                }
            }
        }
    }
}
