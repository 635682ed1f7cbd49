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
            saved.ConnectionInfosToGlobalManifest.Add(new ConnectionInfo { URL = "http://second.local/Карта.xml", Login = "user", Password = "secret" });
            string file = Path.Combine(TestEnvironment.Temp, "Карта.xml");
            saved.SaveToXML2(file);

            GlobalManifest loaded = new GlobalManifest();
            Assert.True(loaded.LoadFromXML2(file));
            Assert.Equal("Карта", loaded.Name);
            Assert.Equal(saved.DescName, loaded.DescName);
            Assert.Equal(saved.Description, loaded.Description);
            Assert.Equal(new Version("2.3.4.5"), loaded.Version);
            Assert.Equal("Карта.xml", loaded.FileName);
            Assert.Equal(new[] { "http://mirror.local/Карта.xml", "http://second.local/Карта.xml" }, loaded.ConnectionInfosToGlobalManifest.ConvertAll(c => c.URL));
            Assert.Equal(new[] { "NULL", "user" }, loaded.ConnectionInfosToGlobalManifest.ConvertAll(c => c.Login));
            Assert.Equal("secret", loaded.ConnectionInfosToGlobalManifest[1].Password);
            Assert.Equal(saved.ConnectionInfosToFile[0].URL, Assert.Single(loaded.ConnectionInfosToFile).URL);
        }

        [Fact]
        public void LoadFromXmlReadsThePlainLayout()
        {
            string file = Path.Combine(TestEnvironment.Temp, "plain.xml");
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
