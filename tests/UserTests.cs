/*
 * Drives the fixture's AddUser and RemoveUser for each partner type and then inspects what they
 * changed on disk: OrderProductionConfiguration.xml below 4.4, the SidexisInfo option and
 * sifiledb.ini from 4.4, and sifiledb.ini and sidexis.ini for XG. Every test that changes the
 * version or the database restores it before returning. This keeps the shared fixture in its 4.2
 * state for the other tests in the collection.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Common.NET;
using Interop.NGOptMan;
using SIDEXIS_iX_Server;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Adding and removing users through the window's handlers, with the communication partner of
    /// the imaging program: version 4 below 4.4 (the fixture's 4.2), 4.4 and XG.
    /// </summary>
    [Collection("server")]
    public class UserTests
    {
        private readonly ServerFixture _server;

        public UserTests(ServerFixture server) { _server = server; }

        private string OrderProductionConfiguration
        {
            // Single requires exactly one such file anywhere below StationSpecific and throws if
            // there are none or several.
            get { return Directory.GetFiles(Path.Combine(_server.Run, "pdata/Configuration/StationSpecific"), "OrderProductionConfiguration.xml", SearchOption.AllDirectories).Single(); }
        }

        /// <summary>
        /// Read afresh on each access so that it reflects the latest save.
        /// </summary>
        private string SavedUsers { get { return File.ReadAllText(Path.Combine(_server.Run, "config/Users.xml")); } }

        /// <summary>
        /// The ToStation section of a partner: OffManName&lt;n&gt; in OfficeManagement goes with
        /// ToStation&lt;n&gt;, a bare OffManName with ToStation1.
        /// </summary>
        private static string Station(IniFile sifiledb, string partner, out string key)
        {
            // Matches on the "=partner" suffix, so "tab" does not match "tablet". Single throws if
            // the partner appears under two keys. Example: "OffManName3=tablet" gives key
            // OffManName3 and section ToStation3.
            key = sifiledb.iniGetKeysAndValues("OfficeManagement").Single(l => l.EndsWith("=" + partner)).Split('=')[0];
            return "ToStation" + (key == "OffManName" ? "1" : key.Replace("OffManName", ""));
        }

        [Fact]
        public void AddAndRemoveBelow44UseOrderProductionConfiguration()
        {
            _server.AddUser("nurse", "n1", "");
            string mailslot = Path.Combine(_server.UserFolder("nurse"), "SLIDA/FromSidexis.sdx");
            // The user's mailbox file is created empty.
            Assert.Equal(0, new FileInfo(mailslot).Length);
            var partner = XElement.Load(OrderProductionConfiguration).Descendants("OrderProductionConfigurationItem").Single(e => (string)e.Element("PartnerName") == "nurse");
            // The configuration stores the path with backslashes, so they are normalised before
            // comparing.
            Assert.Equal(mailslot, ((string)partner.Element("MailboxFilename")).Replace('\\', '/'));
            Assert.Contains("<Name>nurse</Name>", SavedUsers);
            Assert.Contains("nurse", _server.Form.listUsers.Items.Cast<string>());
            // The new credentials are accepted at once.
            Assert.Equal(HttpStatusCode.OK, Client.Call("GET", "/Version", out _, "nurse", "n1"));

            // Removal must undo each step: the folder, the partner entry, the saved user and the
            // login.
            _server.RemoveUser("nurse");
            Assert.False(Directory.Exists(_server.UserFolder("nurse")));
            Assert.DoesNotContain(XElement.Load(OrderProductionConfiguration).Descendants("PartnerName"), e => e.Value == "nurse");
            Assert.DoesNotContain("<Name>nurse</Name>", SavedUsers);
            Assert.Equal(HttpStatusCode.Unauthorized, Client.Call("GET", "/Version", out _, "nurse", "n1"));
        }

        [Fact]
        public void AddFrom44SetsThePartnerThroughTheOptions()
        {
            var options = new OptionsManager();
            Users users = MainForm._Users;
            try
            {
                // A version that cannot be read counts as below 4.4: the station's mailbox file is used.
                options.SetOption("SidexisInfo", "<SidexisInfo/>");
                // The version is read when Users is constructed, so MainForm._Users is rebuilt
                // below after the option changes.
                Assert.EndsWith("pdata/mailslot/ToSidexis.sdx", new Users().m_strToSidexisMailslot);

                options.SetOption("SidexisInfo", "<SidexisInfo prettyversion=\"4.4\"/>");
                MainForm._Users = new Users();
                _server.AddUser("tablet", "t1", "");
                _server.AddUser("tab", "t2", "");
                var sifiledb = new IniFile(Path.Combine(_server.Run, "sidexis/sifiledb.ini"));
                // Each partner gets its own station section.
                Assert.NotEqual(Station(sifiledb, "tablet", out _), Station(sifiledb, "tab", out _));
                string station = Station(sifiledb, "tablet", out _);
                Assert.Equal(Path.Combine(_server.UserFolder("tablet"), "SLIDA/FromSidexis.sdx"), sifiledb.IniReadValue(station, "File").Replace('\\', '/'));
                // AutoMailNew is written in a section named after the user.
                Assert.Equal("1", sifiledb.IniReadValue("tablet", "AutoMailNew"));
                Assert.Equal("SyncSLIDASettingsToSidexis4", options.GetOption("{4F7310B1-1C46-4A7E-95C8-32FCECE48034}", ""));
            }
            finally
            {
                // Restores the 4.2 version and the original Users even when an assertion fails.
                options.SetOption("SidexisInfo", "<SidexisInfo prettyversion=\"4.2\"/>");
                MainForm._Users = users;
            }
        }

        [Fact]
        public void AddAndRemoveForXGChangeSifiledbIni()
        {
            // The body runs through WithDatabase with "XG".
            ServerFixture.WithDatabase("XG", () =>
            {
                // A free bare OffManName after a numbered partner is taken, with ToStation1.
                var sifiledb = new IniFile(Path.Combine(_server.Run, "sidexis/sifiledb.ini"));
                sifiledb.IniWriteValue("OfficeManagement", null, null);
                sifiledb.IniWriteValue("OfficeManagement", "OffManName2", "other");
                sifiledb.IniWriteValue("OfficeManagement", "OffManName", "");
                _server.AddUser("xguser", "x1", "");
                // Adding the user leaves the existing numbered partner unchanged.
                Assert.Equal("other", sifiledb.IniReadValue("OfficeManagement", "OffManName2"));
                string station = Station(sifiledb, "xguser", out string key);
                // The bare key maps to ToStation1 through Station.
                Assert.Equal("ToStation1", station);
                Assert.Equal(Path.Combine(_server.UserFolder("xguser"), "SLIDA/FromSidexis.sdx"), sifiledb.IniReadValue(station, "File").Replace('\\', '/'));
                Assert.Equal("jpg", sifiledb.IniReadValue("xguser", "SuffixXP"));
                // Adding an XG user also sets AutoGetReqXRay to 1 in sidexis.ini.
                Assert.Equal("1", new IniFile(Path.Combine(_server.Run, "sidexis/sidexis.ini")).IniReadValue("Config", "AutoGetReqXRay"));

                _server.RemoveUser("xguser");
                // The user's key in OfficeManagement reads empty after removal.
                Assert.Equal("", sifiledb.IniReadValue("OfficeManagement", key));
                // Both the station section and the user's own section are left without keys.
                Assert.Empty(sifiledb.IniGetKeys(station));
                Assert.Empty(sifiledb.IniGetKeys("xguser"));
                Assert.False(Directory.Exists(_server.UserFolder("xguser")));
            });
        }
    }
}
