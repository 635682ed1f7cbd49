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
            ChildUpdater updater = new ChildUpdater("NoSuchApp");
            string trace = Path.Combine(updater.Folder, "setup-trace.txt");
            TestEnvironment.Manifest("Package", "1.0.0.0", TestEnvironment.Url("Package.xml")).SaveToXML2(updater.Components + "//Package.xml");
            TestEnvironment.Manifest("Package", "1.1.0.0", TestEnvironment.Url("Package.xml")).SaveToXML2(updater.Downloading + "//Package.xml");
            File.WriteAllBytes(updater.Downloading + "//Package.zip", TestEnvironment.SetupZip(trace));

            Assert.True(updater.Run("-JustInstall", 60), updater.Output);
            Assert.True(TestEnvironment.WaitFor(() => File.Exists(trace) && File.ReadAllText(trace) == "/S /D=test", 30));
        }
    }
}
