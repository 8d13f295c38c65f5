/*
 * Runs the server's database jobs end to end and checks them against the known seed records. Most
 * tests call the running server over HTTPS through Client. The patient list and the image paging
 * call SidexisService or Sidexis4DatabaseManager directly instead. All classes in the "server"
 * collection share one ServerFixture, so uploads into patient Alt pile up from test to test. For
 * that reason the upload tests compare counts before and after, and look only at the newest image.
 * Tests that change a setting put the default back in finally, so later tests see it unchanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using SIDEXIS_iX_Server;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Jobs that go through Sidexis4DatabaseManager to the database server stand-in (seed.json).
    /// </summary>
    [Collection("server")]
    public class DatabaseTests
    {
        /// <summary>
        /// Patient IDs and image IDs from the seed data. An image ID is a GUID, "_" and a number,
        /// in the same form as the media list's file attribute without its extension.
        /// </summary>
        private const string Berger = "6f1c2a10-0000-4000-8000-000000000001";
        private const string Alt = "6f1c2a10-0000-4000-8000-000000000003";
        private const string Volume = "a0000000-0000-4000-8000-000000000015_15";
        private const string LargeVolume = "a0000000-0000-4000-8000-000000000016_16";
        /// <summary>
        /// Used only for its Run folder, where the cache files of served volumes are looked for.
        /// </summary>
        private readonly ServerFixture _server;

        public DatabaseTests(ServerFixture server) { _server = server; }

        /// <summary>
        /// Asks for the first 50 media entries with 100 x 100 thumbnails and asserts OK, so callers
        /// can parse the reply directly. NewestImage relies on every entry of a patient fitting
        /// into this one page of 50.
        /// </summary>
        private static XElement Images(string patient)
        {
            var images = XElement.Parse(Client.Text("GET", "/doc/DB/" + patient + "/Images?start=0&count=50&thumbnails=true&width=100&height=100", out HttpStatusCode status));
            Assert.Equal(HttpStatusCode.OK, status);
            return images;
        }

        /// <summary>
        /// The status is asserted before decoding, so a failed request fails here rather than as an
        /// invalid image. The MemoryStream is left open because a GDI+ bitmap reads from its stream
        /// for as long as it lives.
        /// </summary>
        private static Bitmap Picture(string path)
        {
            Assert.Equal(HttpStatusCode.OK, Client.Call("GET", path, out byte[] body));
            return new Bitmap(new MemoryStream(body));
        }

        /// <summary>
        /// The volume data is zlib: a two byte header, then deflate.
        /// </summary>
        private static byte[] Inflate(byte[] data)
        {
            // Skips the two header bytes by starting the stream at offset 2. DeflateStream stops
            // at the final deflate block, so the zlib checksum after it is never read. Data
            // shorter than two bytes makes the length negative and throws.
            using (var inflater = new DeflateStream(new MemoryStream(data, 2, data.Length - 2), CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                inflater.CopyTo(output);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Arguments are passed as strings, as the route would bind them. The first two are the
        /// start index and the count.
        /// </summary>
        [Fact]
        public void PatientsArePagedAndFilteredByLastName()
        {
            // Mono's UriTemplate cannot route "Patients&start=...": the service method is called as the route would.
            var service = new SidexisService();
            XElement all = service.GetDBPatients("doc", "0", "100", "name", "1");
            // maxitems counts every patient in the seed, and the list comes back sorted by last
            // name.
            Assert.Equal("3", (string)all.Attribute("maxitems"));
            Assert.Equal(new[] { "Albers", "Alt", "Berger" }, all.Elements("PATIENT").Select(p => (string)p.Attribute("Lastname")));
            // Berger is last only because of that sort order.
            XElement berger = all.Elements("PATIENT").Last();
            Assert.Equal("19800203", (string)berger.Attribute("DateOfBirth"));
            Assert.Equal("Eva Kraus", (string)berger.Attribute("PermanentDentist"));

            // "Al*" matches by prefix. maxitems then counts only the two matches, not all three
            // patients.
            XElement filtered = service.GetDBPatientsFiltered("doc", "0", "100", "name", "1", "Al*");
            Assert.Equal("2", (string)filtered.Attribute("maxitems"));
            Assert.Equal(new[] { "Albers", "Alt" }, filtered.Elements("PATIENT").Select(p => (string)p.Attribute("Lastname")));
        }

        /// <summary>
        /// Berger has more media rows than the four listed. The viewset and CAD/CAM rows are
        /// dropped, and maxitems counts only the entries that are kept.
        /// </summary>
        [Fact]
        public void MediaListLeavesOutViewsetsAndCadcamAndReducesMaxitems()
        {
            XElement images = Images(Berger);
            Assert.Equal("4", (string)images.Attribute("maxitems"));
            Assert.Equal(new[] { "Panoramic", "Intraoral", "Volume", "Large volume" }, images.Elements("IMAGE").Select(i => (string)i.Attribute("Name")));
            XElement pano = images.Elements("IMAGE").First();
            // The file attribute is the image ID plus ".jpg". The diagnosis is region text that
            // ends with a trailing comma.
            Assert.Equal("a0000000-0000-4000-8000-000000000011_11.jpg", (string)pano.Attribute("file"));
            Assert.Equal("Caries Region: 36,37,", (string)pano.Attribute("Diagnosis"));
            Assert.Equal("Volume", (string)images.Elements("IMAGE").ElementAt(2).Attribute("Subtype"));
        }

        [Fact]
        public void ImagePagesFollowEachOtherWithoutOverlap()
        {
            // With a page size of 2, the three calls below ask for two entries each, starting at
            // 0, 2 and 4. The four kept entries must arrive in order with no repeats or gaps, and
            // the third page must be empty.
            ServerFixture.Setting("ThumbnailsPageSize", "2");
            try
            {
                // The manager is created and initialized only after the setting is changed.
                var manager = new Sidexis4DatabaseManager();
                manager.Init();
                var seen = new List<string>();
                foreach (int start in new[] { 0, 2, 4 })
                {
                    var page = new XElement("IMAGES");
                    Assert.Equal(HttpStatusCode.OK, manager.GetImages("doc", Berger, start, 2, ref page, false, 0, 0));
                    seen.AddRange(page.Elements("IMAGE").Select(i => (string)i.Attribute("Name")));
                }
                Assert.Equal(new[] { "Panoramic", "Intraoral", "Volume", "Large volume" }, seen);
            }
            finally
            {
                // 50 is the value the other tests run with.
                ServerFixture.Setting("ThumbnailsPageSize", "50");
            }
        }

        [Fact]
        public void ImageAndPreviewAreComputedByTheDatabaseServer()
        {
            // The width and height in the query do not shrink this image: the database server
            // returns it at 320 x 160. The red top-right corner and green bottom-left corner show
            // it is not flipped or mirrored.
            using (Bitmap image = Picture("/doc/DB/" + Berger + "/a0000000-0000-4000-8000-000000000011_11/Image?width=100&height=100&quality=80"))
            {
                Assert.Equal(new Size(320, 160), image.Size);
                Assert.True(image.GetPixel(319, 0).R > 200 && image.GetPixel(0, 159).G > 200);
            }
            // The preview asked for by file name comes back at half the image's size.
            using (Bitmap preview = Picture("/doc/DB/" + Berger + "/Image?file=a0000000-0000-4000-8000-000000000011_11.jpg"))
                Assert.Equal(new Size(160, 80), preview.Size);
        }

        /// <summary>
        /// Builds a multipart body with a PatientID field and one file part. The boundary "XyZ"
        /// must match the one in the content type.
        /// </summary>
        private static HttpStatusCode Upload(string patient, string fileName, byte[] file)
        {
            byte[] body = Client.Multipart("XyZ", new Dictionary<string, string> { ["PatientID"] = patient }, fileName, file);
            return Client.Call("POST", "/Upload", out _, content: body, contentType: "multipart/form-data; boundary=XyZ");
        }

        private static string NewestImage(string patient)
        {
            // Takes the last entry of the list, which the upload tests treat as the image they
            // just uploaded.
            return ((string)Images(patient).Elements("IMAGE").Last().Attribute("IntID"));
        }

        [Fact]
        public void UploadedJpgBecomesARasterImageOfThePatient()
        {
            // A 30 x 20 all-red JPEG. Because JPEG is lossy, the center pixel is checked with
            // thresholds rather than for exact equality.
            var jpg = new MemoryStream();
            using (var bitmap = new Bitmap(30, 20))
            {
                using (var g = Graphics.FromImage(bitmap))
                    g.Clear(Color.Red);
                bitmap.Save(jpg, ImageFormat.Jpeg);
            }
            // Counted before the upload, since earlier tests may already have added images to Alt.
            int before = Images(Alt).Elements("IMAGE").Count();
            Assert.Equal(HttpStatusCode.OK, Upload(Alt, "photo.jpg", jpg.ToArray()));
            Assert.Equal(before + 1, Images(Alt).Elements("IMAGE").Count());
            // Width and height 0 ask for the stored size, so the upload must keep its 30 x 20
            // pixels.
            using (Bitmap stored = Picture("/doc/DB/" + Alt + "/" + NewestImage(Alt) + "/Image?width=0&height=0&quality=90"))
            {
                Assert.Equal(new Size(30, 20), stored.Size);
                Color center = stored.GetPixel(15, 10);
                Assert.True(center.R > 200 && center.G < 60 && center.B < 60);
            }
        }

        /// <summary>
        /// A PDF of two pages of 200 x 100 points.
        /// </summary>
        private static byte[] TwoPagePdf()
        {
            // Four objects, numbered 1 to 4 in array order: the catalog, the page tree and two 200
            // x 100 pages that refer to it as object 2.
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 100] >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 100] >>",
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                // The offset is taken before the object is appended, so it points at "n 0 obj".
                // The text is ASCII, so StringBuilder length equals byte offset; the first object
                // starts at 9, the length of "%PDF-1.4\n".
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            // Byte offset of the "xref" keyword, written after startxref so a reader can find the
            // table.
            int xref = pdf.Length;
            // The table has one entry more than there are objects: entry 0 is the free head with
            // generation 65535. Every entry is a 10-digit offset, a 5-digit generation, a type
            // letter and space-LF, so each line is 20 bytes as the table layout requires.
            pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets)
                pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        [Fact]
        public void UploadedPdfIsRenderedWithItsPagesStackedIntoOneImage()
        {
            Assert.Equal(HttpStatusCode.OK, Upload(Alt, "report.pdf", TwoPagePdf()));
            // Two 200 x 100 point pages come back as one 400-pixel-wide image: each page is 200
            // rows high, plus 3 rows from the stacking.
            using (Bitmap stored = Picture("/doc/DB/" + Alt + "/" + NewestImage(Alt) + "/Image?width=0&height=0&quality=90"))
                Assert.Equal(new Size(400, 2 * 200 + 3), stored.Size);
        }

        [Fact]
        public void VolumeHeaderAndCompressedDataAreServedAndCached()
        {
            // The header is MetaImage text: three axes of one unsigned byte per voxel.
            string header = Client.Text("GET", "/doc/DB/" + Berger + "/" + Volume + "/VolumeHeader", out HttpStatusCode status);
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Contains("DimSize = 48 40 32", header);
            Assert.Contains("ElementType = MET_UCHAR", header);

            Assert.Equal(HttpStatusCode.OK, Client.Call("GET", "/doc/DB/" + Berger + "/" + Volume + "/VolumeData", out byte[] data));
            // With one byte per voxel, the inflated data is 48 * 40 * 32 = 61440 bytes.
            Assert.Equal(48 * 40 * 32, Inflate(data).Length);
            // The first request leaves a cache file under temp in the run folder, in a folder
            // named after the image GUID. The second request must return exactly the same bytes.
            Assert.True(File.Exists(Path.Combine(_server.Run, "temp/a0000000-0000-4000-8000-000000000015/a0000000-0000-4000-8000-000000000015.m4v")));
            Assert.Equal(HttpStatusCode.OK, Client.Call("GET", "/doc/DB/" + Berger + "/" + Volume + "/VolumeData", out byte[] cached));
            Assert.Equal(data, cached);
        }

        [Theory]
        [InlineData("RAM=2")]
        [InlineData("RAM=3")]
        public void SmallClientsGetASubsampledVolumeWhenAnAxisIsOver512(string client)
        {
            // The RAM=2 and RAM=3 suffixes pick a client class. For both, the large volume's
            // header reports an axis cut down to 512.
            string header = Client.Text("GET", "/doc/DB/" + Berger + "/" + LargeVolume + "/VolumeHeader/" + client, out HttpStatusCode status);
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Contains("DimSize = 512 15 7", header);
            Assert.Equal(HttpStatusCode.OK, Client.Call("GET", "/doc/DB/" + Berger + "/" + LargeVolume + "/VolumeData/" + client, out byte[] data));
            // The data must match the reduced header: 512 * 15 * 7 = 53760 bytes.
            Assert.Equal(512 * 15 * 7, Inflate(data).Length);
        }
    }
}
