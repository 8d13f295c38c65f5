/*
 * Checks the mailbox exchange with the imaging program. Orders posted to /doc/Mailbox are appended
 * as records to ToSidexis.sdx under pdata/mailslot in the run folder. Each start of the program
 * shows up as a new line in sidexis/started.log, which Starts counts and WaitForStart polls. For
 * the other direction, the tests write the program's answers with Record into FromSidexis.sdx in
 * the user's SLIDA folder. They then read them back as PATIENTS XML, over HTTPS or through the
 * users' SLIDAMailbox. Records parses the outgoing mailslot so each order's fields can be
 * compared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using SIDEXIS_iX_Server;
using Xunit;

namespace Tests
{
    /// <summary>
    /// SLIDA orders to the imaging program and its answers read back from the user's mailslot.
    /// </summary>
    [Collection("server")]
    public class MailboxTests
    {
        private readonly ServerFixture _server;

        public MailboxTests(ServerFixture server) { _server = server; }

        private string ToSidexis { get { return Path.Combine(_server.Run, "pdata/mailslot/ToSidexis.sdx"); } }

        private string SlidaFolder { get { return Path.Combine(_server.UserFolder(ServerFixture.User), "SLIDA"); } }

        /// <summary>
        /// Splits a mailslot into records: each starts with its 16-bit size, which counts the whole
        /// record, and ends with CR LF.
        /// </summary>
        private static List<string[]> Records(byte[] data)
        {
            var records = new List<string[]>();
            int position = 0;
            while (position < data.Length)
            {
                int size = BitConverter.ToUInt16(data, position);
                // A size that runs past the end or does not end in CR LF fails the test instead of
                // being read as a shorter record.
                Assert.True(position + size <= data.Length, "record size past the end");
                Assert.Equal("\r\n", Encoding.ASCII.GetString(data, position + size - 2, 2));
                records.Add(Encoding.ASCII.GetString(data, position + 2, size - 4).Split('\0'));
                position += size;
            }
            return records;
        }

        /// <summary>
        /// One record as the imaging program writes it into a FromSidexis.sdx mailslot.
        /// </summary>
        private static byte[] Record(char type, params string[] fields)
        {
            byte[] body = Encoding.ASCII.GetBytes(type + "\0" + string.Join("\0", fields) + "\0\r\n");
            return BitConverter.GetBytes((ushort)(body.Length + 2)).Concat(body).ToArray();
        }

        private int Starts()
        {
            string log = Path.Combine(_server.Run, "sidexis/started.log");
            // Zero when the log does not exist yet.
            return File.Exists(log) ? File.ReadAllLines(log).Length : 0;
        }

        private void WaitForStart(int before)
        {
            // Polls up to 50 times at 100 ms, about five seconds, then asserts exactly one new
            // start.
            for (int i = 0; i < 50 && Starts() == before; i++)
                System.Threading.Thread.Sleep(100);
            Assert.Equal(before + 1, Starts());
        }

        [Theory]
        [InlineData("SIDEXIS4")]
        [InlineData("XG")]
        public void NewPatientAppendsAnNRecordAndStartsTheImagingProgram(string db)
        {
            // WithDatabase replaces the users with a fresh list, so "doc" is added again before
            // the request can authenticate.
            ServerFixture.WithDatabase(db, () =>
            {
                MainForm._Users.Add(new User(ServerFixture.User, ServerFixture.Password));
                // The mailslot is emptied, so the new record must be its only one.
                File.WriteAllBytes(ToSidexis, new byte[0]);
                int starts = Starts();
                string patient = "<PATIENT><NAME>Muster</NAME><FIRSTNAME>Max</FIRSTNAME><DATEOFBIRTH>19700101</DATEOFBIRTH>" +
                                 "<EXTCARDINDEX>42</EXTCARDINDEX><SEX>M</SEX><PERMANENTDENTIST>Dr. Kraus</PERMANENTDENTIST></PATIENT>";
                Assert.Equal(HttpStatusCode.OK, Client.Call("POST", "/doc/Mailbox/Patient", out _, content: Encoding.UTF8.GetBytes(patient), contentType: "application/xml"));

                var record = Records(File.ReadAllBytes(ToSidexis)).Single();
                Assert.Equal(new[] { "N", "Muster", "Max", "19700101", "42", "M", "Dr. Kraus", "" }, record);
                WaitForStart(starts);
            });
        }

        [Fact]
        public void TakeNewImageAppendsNAXRecordsWhoseSizesMatchTheirLength()
        {
            File.WriteAllBytes(ToSidexis, new byte[0]);
            int starts = Starts();
            string order = "<TAKENEWIMAGE><NAME>Muster</NAME><FIRSTNAME>Max</FIRSTNAME><DATEOFBIRTH>19700101</DATEOFBIRTH><EXTCARDINDEX>42</EXTCARDINDEX>" +
                           "<SEX>M</SEX><PREGNACY>0</PREGNACY><ORDERNO>1234</ORDERNO><TYPE>XP</TYPE><REASON>Pain</REASON></TAKENEWIMAGE>";
            Assert.Equal(HttpStatusCode.OK, Client.Call("POST", "/doc/Mailbox/TakeNewImage", out _, content: Encoding.UTF8.GetBytes(order), contentType: "application/xml"));

            var records = Records(File.ReadAllBytes(ToSidexis));
            Assert.Equal(new[] { "N", "A", "X" }, records.Select(r => r[0]));
            // Only the first 11 fields of the X record are compared. The type arrives padded to
            // four characters, and field 11 is the machine name.
            Assert.Equal(new[] { "X", "1234", "Muster", "Max", "19700101", "42", "M", "0", "  XP", "Pain", Environment.MachineName }, records[2].Take(11));
            WaitForStart(starts);
        }

        [Fact]
        public void AnswersBecomePatientsXmlAndTheImageFileIsFetchedAndDeleted()
        {
            byte[] image = { 0xFF, 0xD8, 0xFF, 0xD9 };
            // The image is placed in the SLIDA folder. Reading the answers brings it into the user
            // folder, from which the File route serves and deletes it.
            File.WriteAllBytes(Path.Combine(SlidaFolder, "img7.jpg"), image);
            File.WriteAllBytes(Path.Combine(SlidaFolder, "FromSidexis.sdx"),
                Record('N', "Muster", "Max", "19700101", "42", "M", "Dr. Kraus")
                .Concat(Record('I', "Muster", "Max", "19700101", "42", "7", "XP", "01.03.2024", "10:00:00", "Meier & Sohn", "Pain", "", "10", "60", "8"))
                .Concat(Record('M', "Muster", "Max", "19700101", "42", "XP", "01.03.2024", "10:00:00", "Meier & Sohn", "img7.jpg", "", "", "7")).ToArray());

            var patients = XElement.Parse(Client.Text("GET", "/doc/Mailbox/*", out HttpStatusCode status));
            Assert.Equal(HttpStatusCode.OK, status);
            var patient = patients.Elements("PATIENT").Single();
            Assert.Equal("Dr. Kraus", (string)patient.Element("PERMANENTDENTIST"));
            var imageElement = patient.Element("IMAGES").Elements("IMAGE").Single();
            Assert.Equal("img7.jpg", (string)imageElement.Attribute("file"));
            // The ampersand survives the trip into XML.
            Assert.Equal("Meier & Sohn", (string)imageElement.Element("RESPONSIBLEPERSON"));

            Assert.Equal(HttpStatusCode.OK, Client.Call("GET", "/doc/Mailbox/File/img7.jpg", out byte[] body));
            Assert.Equal(image, body);
            Assert.Equal(HttpStatusCode.OK, Client.Call("DELETE", "/doc/Mailbox/File/img7.jpg", out _));
            Assert.False(File.Exists(Path.Combine(_server.UserFolder(ServerFixture.User), "img7.jpg")));
            // After the delete the same file is no longer found.
            Assert.Equal(HttpStatusCode.NotFound, Client.Call("GET", "/doc/Mailbox/File/img7.jpg", out _));
        }

        [Fact]
        public void OrderNumberFilterTakesOnlyThatOrder()
        {
            // A T record for order 1234 with no N record, followed by an M record for img9.jpg.
            byte[] answers = Record('T', "1234", "Muster", "Max", "19700101", "42", "9", "M", "", "XP", "01.03.2024", "10:00:00", "Meier & Sohn", "Pain", "", "", "", "")
                .Concat(Record('M', "Muster", "Max", "19700101", "42", "XP", "01.03.2024", "10:00:00", "Meier & Sohn", "img9.jpg", "", "", "9")).ToArray();
            string mailslot = Path.Combine(SlidaFolder, "FromSidexis.sdx");
            string userFolder = _server.UserFolder(ServerFixture.User);

            File.WriteAllBytes(Path.Combine(SlidaFolder, "img9.jpg"), new byte[] { 1 });
            File.WriteAllBytes(mailslot, answers);
            // Filter "5" matches no order, so Read returns null.
            Assert.Null(MainForm._Users.Mailbox.Read(ServerFixture.User, "5", userFolder, mailslot));

            // The image and the mailslot are written again, so the second read starts from the
            // same input as the first.
            File.WriteAllBytes(Path.Combine(SlidaFolder, "img9.jpg"), new byte[] { 1 });
            File.WriteAllBytes(mailslot, answers);
            XmlReader reader = MainForm._Users.Mailbox.Read(ServerFixture.User, "1234", userFolder, mailslot);
            var patient = XElement.Load(reader).Element("PATIENT");
            reader.Close();
            // The asserted dentist is the person field of the T record.
            Assert.Equal("Meier & Sohn", (string)patient.Element("PERMANENTDENTIST"));
            Assert.Equal("1234", (string)patient.Element("IMAGES").Element("IMAGE").Element("ORDERNO"));
            Assert.True(File.Exists(Path.Combine(userFolder, "img9.jpg")));
        }

        [Fact]
        public void SimulationModeAnswersWithTheTestPatientsBesideTheProgram()
        {
            ServerFixture.Setting("Simulation", "true");
            try
            {
                // An empty mailslot path: in simulation mode the answer holds a patient named
                // "Simulation".
                XmlReader reader = new SLIDAMailbox().Read(ServerFixture.User, "*", _server.UserFolder(ServerFixture.User), "");
                Assert.Equal("Simulation", (string)XElement.Load(reader).Element("PATIENT").Element("NAME"));
                reader.Close();
            }
            finally
            {
                ServerFixture.Setting("Simulation", "false");
            }
        }

        [Fact]
        public void FilesOutsideTheUserFolderAreRefused()
        {
            string userFolder = _server.UserFolder(ServerFixture.User);
            // Four levels up from Run/pdata/SIDEXISIX/USERS/doc is Run, so the path names the real
            // Users.xml. GetFile must return null, DeleteFile must return false, and the file must
            // remain.
            Assert.Null(MainForm._Users.Mailbox.GetFile(userFolder, "../../../../config/Users.xml"));
            Assert.False(MainForm._Users.Mailbox.DeleteFile(userFolder, "../../../../config/Users.xml"));
            Assert.True(File.Exists(Path.Combine(_server.Run, "config/Users.xml")));
        }
    }
}
