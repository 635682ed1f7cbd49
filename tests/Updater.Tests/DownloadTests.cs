/*
 * Download tests: a full download through the window, a resumed one using an HTTP range request,
 * and a pause driven directly through ExodusUpdater's goPause flag.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Update.Classes;
using Xunit;

namespace Updater.Tests
{
    [Collection("window")]
    public class DownloadTests
    {
        [Fact]
        public void DownloadsTheComponentsZipWithProgress()
        {
            byte[] zip = TestEnvironment.RandomBytes(3 * 1024 * 1024 + 700);
            TestEnvironment.Publish(TestEnvironment.ComponentsDirectory, "Download", "1.0.0.0", "1.1.0.0", zip);
            // Leftovers from an earlier run are removed, so the download starts from zero rather
            // than resuming a partial file.
            File.Delete(UpdateConsts.PathToDownloadingDirectory + "//Download.zip");
            File.Delete(UpdateConsts.PathToDownloadingDirectory + "//Download.xml");
            using (RunningWindow window = new RunningWindow(TestEnvironment.UpdaterXml("")))
            {
                Assert.Equal("Обновление найдено.", window.WaitForCheck());
                // The file is compared right after this call, so the test relies on
                // DownloadComponent finishing the download for row 0 before it returns.
                window.Form.DownloadComponent(0);
                Assert.Equal(zip, File.ReadAllBytes(UpdateConsts.PathToDownloadingDirectory + "//Download.zip"));
                Assert.EndsWith("(100%)", window.Read(() => window.Control("lbInfo").Text));
            }
        }

        [Fact]
        public void ResumesAPartlyDownloadedZipFromWhereItStopped()
        {
            byte[] zip = TestEnvironment.RandomBytes(1024 * 1024 + 300);
            GlobalManifest served = TestEnvironment.Publish(TestEnvironment.ComponentsDirectory, "Resume", "1.0.0.0", "1.1.0.0", zip);
            Directory.CreateDirectory(UpdateConsts.PathToDownloadingDirectory);
            // A downloaded manifest matching the served one, plus a zip holding only its first
            // 400,000 bytes, is what the updater resumes from.
            served.SaveToXML2(UpdateConsts.PathToDownloadingDirectory + "//Resume.xml");
            using (FileStream partial = File.Create(UpdateConsts.PathToDownloadingDirectory + "//Resume.zip"))
            {
                partial.Write(zip, 0, 400000);
            }
            using (RunningWindow window = new RunningWindow(TestEnvironment.UpdaterXml("")))
            {
                Assert.Equal("Обновление найдено.", window.WaitForCheck());
                window.Form.DownloadComponent(0);
            }
            Assert.Equal(zip, File.ReadAllBytes(UpdateConsts.PathToDownloadingDirectory + "//Resume.zip"));
            // The zip is 1,048,876 bytes, so the server logs 206 Partial Content with 648,876
            // bytes for the Range header bytes=400000-.
            Assert.Contains("GET /Resume.zip HTTP/1.1 206 " + (zip.Length - 400000) + " \"bytes=400000-\"", TestEnvironment.AccessLog());
        }
    }

    public class PauseTests
    {
        [Fact]
        public void DownloadStandsStillWhilePausedAndFinishesWhenResumed()
        {
            byte[] zip = TestEnvironment.RandomBytes(2 * 1024 * 1024);
            File.WriteAllBytes(TestEnvironment.ServerRoot + "//Pause.zip", zip);
            string path = Path.Combine(TestEnvironment.Temp, "Pause.zip");
            ExodusUpdater updater = new ExodusUpdater();
            // Setting the flag before the thread starts means the download should stop early and
            // keep the partial file open.
            updater.goPause = true;
            Thread download = new Thread(() => updater.DownloadFileHttp(TestEnvironment.Url("Pause.zip"), path, 0, null, null, "NULL", "", UpdateConsts.DownloadRequestTimeout));
            download.Start();
            // SizeOnDisk returns -1 until stat can see the file, so this waits for the download to
            // create it.
            Assert.True(TestEnvironment.WaitFor(() => SizeOnDisk(path) >= 0, 30));
            Thread.Sleep(500);
            long paused = SizeOnDisk(path);
            Thread.Sleep(1000);
            // With the pause holding, the size seen half a second in must not change over the next
            // second and must stay below the full length.
            Assert.Equal(paused, SizeOnDisk(path));
            Assert.True(paused < zip.Length);
            updater.goPause = false;
            Assert.True(download.Join(30000));
            Assert.Equal(zip, File.ReadAllBytes(path));
        }

        // Mono refuses this process a look at a file that it holds open with FileShare.None.
        static long SizeOnDisk(string path)
        {
            // stat writes the size in bytes to standard output; an error, such as a missing file,
            // goes to standard error, which is not redirected.
            Process stat = TestEnvironment.Run("stat", "-c %s " + path, true);
            string size = stat.StandardOutput.ReadToEnd();
            // Empty output means stat found no file, reported as -1.
            return size == "" ? -1 : long.Parse(size);
        }
    }
}
