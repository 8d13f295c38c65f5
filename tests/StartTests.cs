/*
 * Checks the server as the shared fixture started it: the saved user list is loaded, the database
 * manager matches the configured database, and HTTP requests are answered on the fixture's port.
 * The Version test reads the XML that /Version returns without credentials.
 */
using System.Linq;
using System.Net;
using System.Xml.Linq;
using SIDEXIS_iX_Server;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests in the "server" collection share one ServerFixture and are not run in parallel with
    /// each other.
    /// </summary>
    [Collection("server")]
    public class StartTests
    {
        private readonly ServerFixture _server;

        public StartTests(ServerFixture server) { _server = server; }

        [Fact]
        public void StartLoadsSavedUsersCreatesDatabaseManagerAndListens()
        {
            Assert.Contains("preset", _server.Form.listUsers.Items.Cast<string>());
            Assert.IsType<Sidexis4DatabaseManager>(MainForm._SidexisDBMan);
            // The credentials are those of the user loaded from the saved list at start.
            string text = Client.Text("GET", "/", out HttpStatusCode status, "preset", "secret");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Contains("This is a SIDEXIS iX server.", text);
            // A second service cannot open on the port the program listens on, and says so.
            Assert.False(new WebService().Start(ServerFixture.Port.ToString()));
        }

        [Fact]
        public void VersionReportsServerSerialDatabaseStateAndPageSizes()
        {
            // The request sends no credentials and is still answered with OK.
            var server = XElement.Parse(Client.Text("GET", "/Version", out HttpStatusCode status));
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("Sidexis iX 1.0.0.0", (string)server.Element("Version"));
            Assert.Equal("https://localhost:9443/", (string)server.Element("DownloadURL"));
            Assert.Equal("SX-4711-0815", (string)server.Element("SidexisSerial"));
            Assert.Equal("3G", (string)server.Element("OnlineDatabase"));
            Assert.Equal("100", (string)server.Element("PatientPageSize"));
            Assert.Equal("50", (string)server.Element("ThumbnailPageSize"));
        }
    }
}
