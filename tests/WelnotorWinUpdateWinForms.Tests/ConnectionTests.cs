using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

namespace Welnotor.WinUpdate.Tests
{
    public class ConnectionTests
    {
        public ConnectionTests()
        {
            // A log writer set earlier by another test class is kept; otherwise StreamWriter.Null
            // takes the writes and drops them.
            Program.LogFile = Program.LogFile ?? StreamWriter.Null;
        }

        [Fact]
        public void GetManifestReadsTheServedManifest()
        {
            using (TestServer server = new TestServer(Path.Combine(TestServer.Stubs, "server")))
            {
                // Settings() gives Location "updates", so the request reaches
                // stubs/server/updates/Manifest.xml.
                Settings.Manifest manifest = Program.GetManifest(server.Settings());

                Assert.Equal(new[] { "GWCORE", "GWREPORTS" }, System.Array.ConvertAll(manifest.Components, c => c.ModuleCode));
                Assert.Equal(Settings.PackageType.msi, manifest.Components[0].package);
                // GWREPORTSFR is nested under the second top-level component, not listed beside
                // it.
                Assert.Equal("GWREPORTSFR", manifest.Components[1].Components[0].ModuleCode);
                Assert.Equal("2027-12-31", manifest.Components[1].Components[0].AbsoluteExpirationDate);
                Assert.Equal(2, manifest.StringTable.Title.Length);
                Assert.Single(manifest.LegacyInfo);
            }
        }

        [Fact]
        public void GetManifestReturnsNullWithoutServer()
        {
            // FreePort hands back a port it has just released, so the connection is refused;
            // GetManifest must return null rather than throw.
            ConnectionSettings settings = new ConnectionSettings { Server = "127.0.0.1", Port = TestServer.FreePort(), Location = "updates", Manifest = "Manifest.xml" };

            Assert.Null(Program.GetManifest(settings));
        }

        [Fact]
        public void GetLocalizedStringPrefersCultureThenLanguageThenFirst()
        {
            Settings.LocalizedString[] strings =
            {
                new Settings.LocalizedString { culture = "en", Value = "English" },
                new Settings.LocalizedString { culture = "fr", Value = "French" },
                new Settings.LocalizedString { culture = "fr-CA", Value = "Canadian French" },
            };
            // CurrentUICulture belongs to this thread; it is restored in finally so later tests on
            // the thread keep their culture even when an assert fails.
            CultureInfo previous = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-CA");
                // fr-CA matches an entry exactly.
                Assert.Equal("Canadian French", Program.GetLocalizedString(strings));
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
                // fr-FR has no exact entry, so its language "fr" is used.
                Assert.Equal("French", Program.GetLocalizedString(strings));
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
                // de-DE matches neither culture nor language, so the first entry, "English", is
                // returned.
                Assert.Equal("English", Program.GetLocalizedString(strings));
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = previous;
            }
        }
    }
}
