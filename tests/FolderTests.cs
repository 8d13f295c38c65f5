/*
 * Checks files the server keeps outside the database. These are a user's server folder with
 * listing and thumbnails, backups under config/storage, and templates under config/templates. It
 * also checks that names reaching outside those folders are refused, and that field tracing logs
 * bodies. The server folder is driven through ServerFolder directly. Backup and templates go over
 * HTTPS with multipart uploads through Post. Field tracing starts a second WebService on its own
 * port so the fixture's server is left untouched.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using SIDEXIS_iX_Server;
using SIDEXIS_iX_Server.Templates;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Server folder, backup and templates: files kept beside the configuration.
    /// </summary>
    [Collection("server")]
    public class FolderTests
    {
        private readonly ServerFixture _server;

        public FolderTests(ServerFixture server) { _server = server; }

        [Fact]
        public void ServerFolderListsImagesAndServesFilesAndThumbnails()
        {
            // Mono's UriTemplate binds {*path} with the segment before it, so the routes are not
            // used here: ServerFolder is called as SidexisService calls it.
            string folder = Path.Combine(_server.Run, "serverfolder");
            // Run/serverfolder is the server folder the fixture gave user "doc". The name "a &
            // b.jpg" checks that spaces and an ampersand survive the XML listing and the file
            // lookup.
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            using (var bitmap = new Bitmap(200, 100))
            {
                bitmap.Save(Path.Combine(folder, "a & b.jpg"), ImageFormat.Jpeg);
                bitmap.Save(Path.Combine(folder, "scan.tif"), ImageFormat.Tiff);
            }
            // A non-image file, which must not appear among the listed files.
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "not an image");
            string temp = _server.UserFolder(ServerFixture.User);
            // Temp is the user folder; thumbnails are written to its "temp" subfolder, as the
            // check below the delete shows.
            var serverFolder = new ServerFolder { Path = MainForm._Users.Find(ServerFixture.User).ServerFolder, Temp = temp };

            // "root" stands for the server folder itself and comes back in the folder attribute.
            // The reader is closed only after the element has been loaded from it.
            XmlReader reader = serverFolder.GetContent("root");
            XElement files = XElement.Load(reader);
            reader.Close();
            Assert.Equal("root", (string)files.Attribute("folder"));
            Assert.Equal("sub", (string)files.Elements("FILE").Single(f => (string)f.Attribute("type") == "folder").Element("Name"));
            // Sorted, because the order of a directory listing is not fixed.
            Assert.Equal(new[] { "a & b.jpg", "scan.tif" }, files.Elements("FILE").Where(f => (string)f.Attribute("type") == "file").Select(f => (string)f.Element("Name")).OrderBy(n => n));

            using (Stream file = serverFolder.GetServerFile("a & b.jpg"))
                Assert.Equal(new FileInfo(Path.Combine(folder, "a & b.jpg")).Length, file.Length);
            // 200 x 100 fitted into 64 x 64 keeps its aspect ratio: 64 x 32.
            using (Stream thumbnail = serverFolder.GetServerFileThumbnail("a & b.jpg", 64, 64))
            using (var image = new Bitmap(thumbnail))
                Assert.Equal(new Size(64, 32), image.Size);
            serverFolder.DeleteServerFileThumbnail("a & b.jpg");
            Assert.False(File.Exists(Path.Combine(temp, "temp", "a & b.jpg")));

            // Paths that lead out of the server folder are not served.
            File.Copy(Path.Combine(folder, "a & b.jpg"), Path.Combine(_server.Run, "outside.jpg"), true);
            Assert.Null(serverFolder.GetContent(".."));
            Assert.Null(serverFolder.GetServerFile("../outside.jpg"));
            Assert.Null(serverFolder.GetServerFileThumbnail(Path.Combine(_server.Run, "outside.jpg"), 64, 64));
        }

        /// <summary>
        /// Multipart with only the file part. The port parameter lets the tracing test reach its
        /// own service.
        /// </summary>
        private static HttpStatusCode Post(string path, string fileName, byte[] file, int port = ServerFixture.Port)
        {
            byte[] body = Client.Multipart("BoUnD", new Dictionary<string, string>(), fileName, file);
            return Client.Call("POST", path, out _, content: body, contentType: "multipart/form-data; boundary=BoUnD", port: port);
        }

        [Fact]
        public void BackupIsKeptInStorageAndRestored()
        {
            // The "--not a boundary" line inside the content checks that the body is split only on
            // the real boundary.
            byte[] settings = Encoding.UTF8.GetBytes("<settings>\r\n--not a boundary\r\n</settings>");
            // The percent-encoded name is stored decoded, as "device 1.xml".
            Assert.Equal(HttpStatusCode.OK, Post("/Backup", "device%201.xml", settings));
            Assert.Equal(settings, File.ReadAllBytes(Path.Combine(_server.Run, "config/storage/device 1.xml")));
            Assert.Equal(HttpStatusCode.OK, Client.Call("GET", "/Restore/device%201.xml", out byte[] restored));
            Assert.Equal(settings, restored);
        }

        [Fact]
        public void TemplatesAreUploadedListedFetchedAndDeleted()
        {
            // Includes bytes 0 and 255, so the round trip must keep the body binary.
            byte[] template = { 37, 80, 68, 70, 0, 255 };
            Assert.Equal(HttpStatusCode.OK, Post("/Template", "R&D.pdf", template));
            var files = XElement.Parse(Client.Text("GET", "/Template", out HttpStatusCode status));
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Contains("R&D.pdf", files.Elements("FILE").Select(f => (string)f.Element("Name")));
            // The ampersand in the name must be sent as %26 in the path.
            Assert.Equal(HttpStatusCode.OK, Client.Call("GET", "/Template/R%26D.pdf", out byte[] body));
            Assert.Equal(template, body);
            Assert.Equal(HttpStatusCode.OK, Client.Call("DELETE", "/Template/R%26D.pdf", out _));
            Assert.False(File.Exists(Path.Combine(_server.Run, "config/templates/R&D.pdf")));
        }

        [Fact]
        public void NamesOutsideStorageAndTemplatesAreRefused()
        {
            // Each call is made directly with a name that climbs out of its folder. Restore and
            // Get must return null, and Backup and Add must return false.
            Assert.Null(new BackupFolder().Restore("../Users.xml"));
            Assert.False(new BackupFolder().Backup("../Users.xml", new byte[] { 1 }));
            Assert.Null(new TemplateManager().Get("../Users.xml"));
            Assert.False(new TemplateManager().Add("../Users.xml", new byte[] { 1 }));
            // Users.xml must still be there and intact after the refused writes.
            Assert.Contains("<Users", File.ReadAllText(Path.Combine(_server.Run, "config/Users.xml")));
        }

        [Fact]
        public void FieldTracingWritesRequestsAndRepliesToTheLog()
        {
            // A second port with its own certificate binding, so tracing stays off for the
            // fixture's server.
            const int port = ServerFixture.Port + 1;
            ServerFixture.BindCertificate(port);
            ServerFixture.Setting("FieldTracing", "true");
            // Console output is captured in a StringWriter, and the original writer is kept so it
            // can be put back.
            TextWriter console = Console.Out;
            var log = new StringWriter();
            var service = new WebService();
            try
            {
                Console.SetOut(log);
                service.Start(port.ToString());
                // Raw bodies (Stream parameters and replies) are traced without being read as XML.
                byte[] settings = Encoding.UTF8.GetBytes("settings\r\n--traced");
                Assert.Equal(HttpStatusCode.OK, Post("/Backup", "traced.cfg", settings, port));
                Assert.Equal(HttpStatusCode.OK, Client.Call("GET", "/Restore/traced.cfg", out byte[] restored, port: port));
                Assert.Equal(settings, restored);
                Assert.Equal(HttpStatusCode.OK, Client.Call("GET", "/Version", out _, port: port));
            }
            finally
            {
                // The console is restored before the service stops and tracing is turned off, so a
                // failed call cannot leave output redirected for later tests. The log assertions
                // come after this block.
                Console.SetOut(console);
                service.Stop();
                ServerFixture.Setting("FieldTracing", "false");
            }
            Assert.Contains("Request https://localhost:" + port + "/Version", log.ToString());
            Assert.Contains("Reply: <Server>", log.ToString());
            // Stream bodies are logged as "raw data" rather than written out, while XML replies
            // are logged as their text.
            Assert.Contains("Request https://localhost:" + port + "/Backup: raw data", log.ToString());
            Assert.Contains("Reply: raw data", log.ToString());
        }
    }
}
