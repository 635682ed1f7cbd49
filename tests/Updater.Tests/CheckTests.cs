/*
 * Window tests for the check that MainForm starts with. Each publishes one component, with an
 * installed and a served version, through TestEnvironment. It then opens a RunningWindow and reads
 * the top label once the check ends. The results covered are a newer version found, no update
 * needed, a server that cannot be reached, and a manifest reached only through the proxy that
 * updater.xml names.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SyteVan.ExodusControls;
using Update.Classes;
using Xunit;

namespace Updater.Tests
{
    [Collection("window")]
    public class CheckTests
    {
        [Fact]
        public void NewerVersionOnTheServerIsOffered()
        {
            // The zip is 3,145,728 + 300,000 = 3,445,728 bytes, which is the size the FileSize
            // column is checked against below.
            GlobalManifest served = TestEnvironment.Publish(TestEnvironment.ComponentsDirectory, "Newer", "1.0.0.0", "1.2.0.0", TestEnvironment.RandomBytes(3 * 1024 * 1024 + 300000));
            using (RunningWindow window = new RunningWindow(TestEnvironment.UpdaterXml("")))
            {
                Assert.Equal("Обновление найдено.", window.WaitForCheck());
                Assert.True(window.Read(() => window.Control("btUpdate").Enabled));

                DataGridView grid = (DataGridView)window.Control("dgvComponents");
                DataGridViewRow row = window.Read(() => Assert.Single(grid.Rows.Cast<DataGridViewRow>()));
                Assert.Equal(served.DescName, row.Cells["DName"].Value);
                Assert.Equal(served.Description, row.Cells["Description"].Value);
                Assert.Equal("1.2.0.0", row.Cells["Version"].Value);
                // 3,445,728 / 1,048,576 ≈ 3.286, so the column holds the size in mebibytes rounded
                // to two places.
                Assert.Equal(3.29, row.Cells["FileSize"].Value);
                Assert.Equal("Newer", ((GlobalManifest)row.Tag).Name);
            }
        }

        [Fact]
        public void SameVersionIsNotOffered()
        {
            TestEnvironment.Publish(TestEnvironment.ComponentsDirectory, "Same", "1.2.0.0", "1.2.0.0", TestEnvironment.RandomBytes(1000));
            using (RunningWindow window = new RunningWindow(TestEnvironment.UpdaterXml("")))
            {
                Assert.Equal("Обновление не требуется.", window.WaitForCheck());
                Assert.False(window.Read(() => window.Control("btUpdate").Enabled));
            }
        }

        [Fact]
        public void UnreachableServerIsAFailedCheck()
        {
            TestEnvironment.Publish(TestEnvironment.ComponentsDirectory, "Unreachable", "1.0.0.0", "1.2.0.0", TestEnvironment.RandomBytes(1000));
            // FreePort returns a port that was unbound a moment ago, so nothing is listening there
            // and the connection is refused.
            string url = "http://127.0.0.1:" + TestEnvironment.FreePort() + "/Unreachable.xml";
            // This overwrites the installed manifest that Publish just wrote, so its manifest URL
            // points at the dead port instead of the update server.
            TestEnvironment.Manifest("Unreachable", "1.0.0.0", url).SaveToXML2(TestEnvironment.ComponentsDirectory + "//Unreachable.xml");
            using (RunningWindow window = new RunningWindow(TestEnvironment.UpdaterXml("")))
            {
                Assert.Equal("Ошибка обновления.", window.WaitForCheck());
            }
        }

        // The manifest names a host that only the proxy (the update server, which answers absolute-URI
        // requests) can reach.
        [Fact]
        public void CheckGoesThroughTheProxyThatUpdaterXmlNames()
        {
            TestEnvironment.Publish(TestEnvironment.ComponentsDirectory, "Proxied", "1.0.0.0", "1.2.0.0", TestEnvironment.RandomBytes(1000));
            // The .invalid top-level domain never resolves, so a direct request would fail and
            // only the proxy can answer it.
            TestEnvironment.Manifest("Proxied", "1.0.0.0", "http://updates.invalid/Proxied.xml").SaveToXML2(TestEnvironment.ComponentsDirectory + "//Proxied.xml");
            OurWebProxy proxy = new OurWebProxy();
            proxy.UseProxy = true;
            proxy.Host = "127.0.0.1";
            proxy.Port = TestEnvironment.Port;
            string proxyFile = Path.Combine(TestEnvironment.Temp, "proxy.xml");
            // The window finds this file through the ProxyFilePath element that UpdaterXml writes
            // into updater.xml.
            Assert.True(proxy.SaveProxy(proxyFile));
            using (RunningWindow window = new RunningWindow(TestEnvironment.UpdaterXml(proxyFile)))
            {
                Assert.Equal("Обновление найдено.", window.WaitForCheck());
            }
            // A request sent through a proxy carries the absolute URI, so this log line shows the
            // check went through the update server acting as proxy.
            Assert.Contains("GET http://updates.invalid/Proxied.xml", TestEnvironment.AccessLog());
        }
    }
}
