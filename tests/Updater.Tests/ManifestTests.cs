/*
 * Manifest round trips. GlobalManifest and LocalManifest are saved with SaveToXML2 and read back
 * with LoadFromXML2, including empty connection blocks and loading into an object that already
 * holds data. The older LoadFromXML layout with repeated URL elements is read separately.
 */
using System;
using System.IO;
using Update.Classes;
using Xunit;

namespace Updater.Tests
{
    public class ManifestTests
    {
        [Fact]
        public void GlobalManifestReadsBackBothConnectionBlocks()
        {
            GlobalManifest saved = TestEnvironment.Manifest("Карта", "2.3.4.5", "http://mirror.local/Карта.xml");
            // A second mirror with a real login checks that the list keeps its order and per-entry
            // credentials.
            saved.ConnectionInfosToGlobalManifest.Add(new ConnectionInfo { URL = "http://second.local/Карта.xml", Login = "user", Password = "secret" });
            string file = Path.Combine(TestEnvironment.Temp, "Карта.xml");
            saved.SaveToXML2(file);

            GlobalManifest loaded = new GlobalManifest();
            Assert.True(loaded.LoadFromXML2(file));
            Assert.Equal("Карта", loaded.Name);
            Assert.Equal(saved.DescName, loaded.DescName);
            Assert.Equal(saved.Description, loaded.Description);
            Assert.Equal(new Version("2.3.4.5"), loaded.Version);
            // The file name read back is the component name plus .xml.
            Assert.Equal("Карта.xml", loaded.FileName);
            Assert.Equal(new[] { "http://mirror.local/Карта.xml", "http://second.local/Карта.xml" }, loaded.ConnectionInfosToGlobalManifest.ConvertAll(c => c.URL));
            // Manifest built by TestEnvironment uses "NULL" as the login of its first connection.
            Assert.Equal(new[] { "NULL", "user" }, loaded.ConnectionInfosToGlobalManifest.ConvertAll(c => c.Login));
            Assert.Equal("secret", loaded.ConnectionInfosToGlobalManifest[1].Password);
            Assert.Equal(saved.ConnectionInfosToFile[0].URL, Assert.Single(loaded.ConnectionInfosToFile).URL);
        }

        // SaveToXML2 writes an empty list as a block with no end tag.
        [Fact]
        public void EmptyConnectionBlocksReadBackAsEmptyLists()
        {
            string file = Path.Combine(TestEnvironment.Temp, "empty-blocks.xml");
            LocalManifest local = new LocalManifest();
            local.Name = "Локальный";
            local.SaveToXML2(file);
            LocalManifest localLoaded = new LocalManifest();
            localLoaded.LoadFromXML2(file);
            Assert.Empty(localLoaded.ConnectionInfosToGlobalManifest);

            GlobalManifest noMirrors = TestEnvironment.Manifest("Пустой", "1.0.0.0", "http://mirror.local/Пустой.xml");
            noMirrors.ConnectionInfosToGlobalManifest.Clear();
            noMirrors.SaveToXML2(file);
            // The target already holds one entry in each list, so the empty result below shows
            // that loading replaces the lists rather than appending to them.
            GlobalManifest loaded = TestEnvironment.Manifest("Старый", "0.1.0.0", "http://old.local/Старый.xml");
            loaded.LoadFromXML2(file);
            Assert.Empty(loaded.ConnectionInfosToGlobalManifest);
            Assert.Equal(noMirrors.ConnectionInfosToFile[0].URL, Assert.Single(loaded.ConnectionInfosToFile).URL);

            GlobalManifest noFiles = TestEnvironment.Manifest("Пустой", "1.0.0.0", "http://mirror.local/Пустой.xml");
            noFiles.ConnectionInfosToFile.Clear();
            noFiles.SaveToXML2(file);
            // The same object is loaded again, checking the opposite block this time.
            loaded.LoadFromXML2(file);
            Assert.Equal("http://mirror.local/Пустой.xml", Assert.Single(loaded.ConnectionInfosToGlobalManifest).URL);
            Assert.Empty(loaded.ConnectionInfosToFile);
        }

        [Fact]
        public void LoadFromXmlReadsThePlainLayout()
        {
            string file = Path.Combine(TestEnvironment.Temp, "plain.xml");
            // Two URLToGlobalManifest elements are split by a URLToFile element, to check that the
            // plain layout collects each kind in document order.
            File.WriteAllText(file, "<?xml version=\"1.0\"?>\n<Manifest>\n  <Version>1.5.0.0</Version>\n"
                + "  <URLToGlobalManifest>http://a.local/m.xml</URLToGlobalManifest>\n  <URLToFile>http://a.local/m.zip</URLToFile>\n"
                + "  <URLToGlobalManifest>http://b.local/m.xml</URLToGlobalManifest>\n</Manifest>\n");
            GlobalManifest manifest = new GlobalManifest();
            Assert.True(manifest.LoadFromXML(file));
            Assert.Equal(new Version("1.5.0.0"), manifest.Version);
            Assert.Equal(new[] { "http://a.local/m.xml", "http://b.local/m.xml" }, manifest.URLsToGlobalManifest);
            Assert.Equal(new[] { "http://a.local/m.zip" }, manifest.URLsToFile);
        }
    }
}
