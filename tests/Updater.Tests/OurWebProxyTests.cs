/*
 * Tests for OurWebProxy. Settings are saved and loaded in both file layouts, turned into a
 * WebProxy, and a load is rejected when a boolean element holds something other than true or
 * false.
 */
using System;
using System.IO;
using System.Net;
using SyteVan.ExodusControls;
using Xunit;

namespace Updater.Tests
{
    public class OurWebProxyTests
    {
        static OurWebProxy Proxy()
        {
            OurWebProxy proxy = new OurWebProxy();
            proxy.UseProxy = true;
            proxy.UseDefaultProxySettings = false;
            proxy.UseDefaultCredentials = false;
            proxy.Host = "proxy.local";
            proxy.Port = 3128;
            // Cyrillic login and password check that non-ASCII text survives both file layouts.
            proxy.Login = "пользователь";
            proxy.Password = "пароль";
            return proxy;
        }

        static void AssertSame(OurWebProxy expected, OurWebProxy actual)
        {
            Assert.NotNull(actual);
            Assert.Equal(expected.UseProxy, actual.UseProxy);
            Assert.Equal(expected.UseDefaultProxySettings, actual.UseDefaultProxySettings);
            Assert.Equal(expected.UseDefaultCredentials, actual.UseDefaultCredentials);
            Assert.Equal(expected.Host, actual.Host);
            Assert.Equal(expected.Port, actual.Port);
            Assert.Equal(expected.Login, actual.Login);
            Assert.Equal(expected.Password, actual.Password);
        }

        [Fact]
        public void BothFileLayoutsReadBackWhatWasSaved()
        {
            string file = Path.Combine(TestEnvironment.Temp, "proxy-settings.xml");
            Assert.True(Proxy().SaveProxy(file));
            AssertSame(Proxy(), OurWebProxy.LoadProxy(file));
            string serialized = Path.Combine(TestEnvironment.Temp, "proxy-serialized.xml");
            // The underscore-prefixed pair uses the second layout; its file is kept separate so
            // the two cannot read each other's output.
            Assert.True(Proxy()._SaveProxy(serialized));
            AssertSame(Proxy(), OurWebProxy._LoadProxy(serialized));
        }

        [Fact]
        public void SetWebProxyToSetsTheCallersProxy()
        {
            IWebProxy webProxy = null;
            Proxy().SetWebProxyTo(ref webProxy);
            // The proxy address is built from Host and Port as an http URI with a trailing slash.
            Assert.Equal(new Uri("http://proxy.local:3128/"), Assert.IsType<WebProxy>(webProxy).Address);
        }

        [Fact]
        public void LoadProxyGivesNullForAFlagThatIsNeitherTrueNorFalse()
        {
            string file = Path.Combine(TestEnvironment.Temp, "proxy-bad.xml");
            // "yes" is neither true nor false, and LoadProxy then returns null rather than a proxy
            // with a default flag.
            File.WriteAllText(file, "<OurProxySettings><UseProxy>yes</UseProxy><Host>proxy.local</Host></OurProxySettings>");
            Assert.Null(OurWebProxy.LoadProxy(file));
        }
    }
}
