/*
 * Tests that the updater ends. Closing the window ends its message loop, and a silent check run as
 * a child process with nothing newer exits by itself.
 */
using System.Windows.Forms;
using Xunit;

namespace Updater.Tests
{
    [Collection("window")]
    public class CloseTests
    {
        [Fact]
        public void CloseButtonEndsTheMessageLoop()
        {
            TestEnvironment.Publish(TestEnvironment.ComponentsDirectory, "Closing", "1.2.0.0", "1.2.0.0", TestEnvironment.RandomBytes(1000));
            using (RunningWindow window = new RunningWindow(TestEnvironment.UpdaterXml("")))
            {
                Assert.Equal("Обновление не требуется.", window.WaitForCheck());
                // The click is posted to the window's own thread with BeginInvoke, because the
                // control belongs to the UI thread and not to the test thread.
                window.Form.BeginInvoke(new MethodInvoker(((Button)window.Control("btClose")).PerformClick));
                // Ended is set by RunningWindow once Application.Run returns, so this waits up to
                // 10 seconds for the message loop to stop.
                Assert.True(window.Ended.WaitOne(10000));
            }
        }
    }

    public class SilentCheckTests
    {
        [Fact]
        public void SilentCheckWithNothingNewEndsByItself()
        {
            ChildUpdater updater = new ChildUpdater();
            TestEnvironment.Publish(updater.Components, "Silent", "1.2.0.0", "1.2.0.0", TestEnvironment.RandomBytes(1000));
            // Run returns false if the child is still alive after 60 seconds; its collected output
            // becomes the failure message.
            Assert.True(updater.Run("-SilentCheck", 60), updater.Output);
            Assert.DoesNotContain("Exception", updater.Output);
        }
    }
}
