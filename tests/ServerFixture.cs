/*
 * Builds one running server per test run for the "server" collection. It makes a fresh working
 * folder with layout.sh and points the working directory and NGOPTMAN_DIR there. It then copies
 * App.config over this AppDomain's configuration file, writes the ports and binds the certificate.
 * Next it starts the Python database process and saves the "preset" user. All of this must happen
 * before the program starts, because the program reads configuration and users when it starts. The
 * program runs in this same AppDomain, so tests reach Program.theMainForm and MainForm._Users
 * directly. Dispose closes the window and kills the database process.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Xml.Linq;
using System.Text;
using System.Windows.Forms;
using SIDEXIS_iX_Server;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the server as scripts/start.sh does, in a fresh working folder: the layout, the
    /// database server stand-in and the HTTPS certificate, then MainForm on a test port. The user
    /// "doc" is added through the window; "preset" is saved before the start.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public const int Port = 19443;
        public const int DbPort = 19080;
        public const string User = "doc";
        public const string Password = "pw:1";
        /// <summary>
        /// Found by walking up from the test binaries to the folder that contains "stubs".
        /// </summary>
        public static readonly string Root = FindRoot();
        /// <summary>
        /// "sxtest-" plus 8 hex digits of a new GUID, so separate runs do not share a folder.
        /// </summary>
        public readonly string Run = Path.Combine(Path.GetTempPath(), "sxtest-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public readonly MainForm Form;
        private readonly Process _db;

        public ServerFixture()
        {
            Exec("bash", Quote(Path.Combine(Root, "scripts/layout.sh")) + " " + Quote(Run));
            // Paths the server resolves against the working directory, such as config and pdata,
            // therefore land in Run.
            Environment.CurrentDirectory = Run;
            Environment.SetEnvironmentVariable("NGOPTMAN_DIR", Path.Combine(Run, "sidexis"));
            // Overwrites the test host's own configuration file, which is also the file the
            // in-process program will read.
            File.Copy(Path.Combine(Root, "001_SIDEXISiXServer/src/SIDEXIS_iX_Server/App.config"), AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, true);
            Setting("Port", Port.ToString());
            Setting("DBPort", DbPort.ToString());
            BindCertificate(Port);
            // Both output streams are redirected and read asynchronously, so the child process
            // never blocks on a full pipe.
            _db = Process.Start(new ProcessStartInfo("/usr/bin/python3", Quote(Path.Combine(Root, "stubs/sidexis4-db/server.py")) + " --port " + DbPort) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            _db.BeginOutputReadLine();
            _db.BeginErrorReadLine();
            WaitForPort(DbPort);

            var saved = new Users();
            saved.Add(new SIDEXIS_iX_Server.User("preset", "secret"));
            // Saved before the program starts, so "preset" is among the users it loads.
            saved.Save(true);

            // The program itself: Program.Main on a thread of its own, as the runtime starts it.
            var program = new System.Threading.Thread(() => AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SIDEXIS_iX_Server.exe")));
            program.SetApartmentState(System.Threading.ApartmentState.STA);
            program.IsBackground = true;
            program.Start();
            // Waits up to 600 * 100 ms, one minute, for the window handle that Invoke needs. If
            // the handle never appears, Form stays null and AddUser throws.
            for (int i = 0; i < 600 && (Program.theMainForm == null || !Program.theMainForm.IsHandleCreated); i++)
                System.Threading.Thread.Sleep(100);
            Form = Program.theMainForm;
            AddUser(User, Password, Path.Combine(Run, "serverfolder"));
        }

        /// <summary>
        /// Types the user into the window and clicks add, on the window's thread.
        /// </summary>
        public void AddUser(string name, string password, string serverFolder)
        {
            // Invoke runs on the window's thread and waits for it, so the user exists when AddUser
            // returns.
            Form.Invoke((MethodInvoker)delegate
            {
                Form.textName.Text = name;
                Form.textPassword.Text = password;
                Form.textServerFolder.Text = serverFolder;
                Form.buttonAdd_Click(null, EventArgs.Empty);
            });
        }

        public void RemoveUser(string name)
        {
            Form.Invoke((MethodInvoker)delegate
            {
                Form.listUsers.SelectedItem = name;
                Form.buttonRemove_Click(null, EventArgs.Empty);
            });
        }

        public string UserFolder(string name)
        {
            // The per-user folder under pdata, which also holds the SLIDA folder and files fetched
            // from the mailbox.
            return Path.Combine(Run, "pdata/SIDEXISIX/USERS", name);
        }

        public void Dispose()
        {
            // The database process is killed even if closing the window throws. An
            // InvalidOperationException from Kill is ignored.
            try { Form.Invoke((MethodInvoker)Form.Close); }
            finally { try { _db.Kill(); } catch (InvalidOperationException) { } }
        }

        /// <summary>
        /// Changes an appSettings value in this test run's configuration file and reloads it.
        /// </summary>
        public static void Setting(string key, string value)
        {
            string file = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            var config = XDocument.Load(file);
            // First throws if the key is not in appSettings, so only keys already present in
            // App.config can be set.
            config.Root.Element("appSettings").Elements("add").First(e => (string)e.Attribute("key") == key).SetAttributeValue("value", value);
            config.Save(file);
            // Mono's RefreshSection keeps the loaded configuration: it is dropped so the file is read again.
            object system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            system.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(system, null);
        }

        /// <summary>
        /// Runs body with the DB setting and the users made anew for it, as the program starts with
        /// that setting; then SIDEXIS4 and the fixture's users again.
        /// </summary>
        public static void WithDatabase(string db, Action body)
        {
            Users users = MainForm._Users;
            try
            {
                // The users are made after the setting is changed, so they are created under the
                // new DB value. The previous list is put back afterwards.
                Setting("DB", db);
                MainForm._Users = new Users();
                body();
            }
            finally
            {
                Setting("DB", "SIDEXIS4");
                MainForm._Users = users;
            }
        }

        public static void BindCertificate(int port)
        {
            // The old binding is deleted without checking, since there may be none yet. The add
            // that follows must succeed.
            Exec("httpcfg", "-del -port " + port, false);
            Exec("httpcfg", "-add -port " + port + " -p12 " + Quote(Path.Combine(Root, "002_SetupUtil/src/Resources/SidexisiX_SSL.pfx")) + " -pwd PFX_PASSWORD_PLACEHOLDER");
        }

        public static string Exec(string file, string arguments, bool check = true, Dictionary<string, string> environment = null)
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // Given variables are added on top of the inherited environment.
            foreach (var pair in environment ?? new Dictionary<string, string>())
                info.EnvironmentVariables[pair.Key] = pair.Value;
            using (var process = Process.Start(info))
            {
                // Standard output is read to its end before standard error, and both are joined
                // into one string. On a non-zero exit with check set, that string becomes the
                // exception message.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (check && process.ExitCode != 0)
                    throw new Exception(file + " " + arguments + " failed: " + output);
                return output;
            }
        }

        /// <summary>
        /// Wraps in double quotes without escaping any quotes inside.
        /// </summary>
        public static string Quote(string s) { return "\"" + s + "\""; }

        private static void WaitForPort(int port)
        {
            // Tries up to 100 times at 100 ms, about ten seconds, until a TCP connection succeeds.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("localhost", port)) return; }
                catch (SocketException) { System.Threading.Thread.Sleep(100); }
            }
            throw new Exception("port " + port + " does not answer");
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // If no folder up to the file system root contains "stubs", Parent becomes null and
            // the loop throws.
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                dir = dir.Parent;
            return dir.FullName;
        }
    }

    /// <summary>
    /// xUnit creates one ServerFixture for every class marked [Collection("server")] and runs those
    /// classes one after another, not in parallel.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }

    /// <summary>
    /// HTTPS calls to the running server with Basic credentials.
    /// </summary>
    public static class Client
    {
        static Client()
        {
            // Set once, before the first request, to a callback that returns true for every
            // certificate, so requests to the test server's certificate go through.
            ServicePointManager.ServerCertificateValidationCallback = delegate { return true; };
        }

        public static HttpStatusCode Call(string method, string path, out byte[] body, string user = ServerFixture.User, string password = ServerFixture.Password,
                                          byte[] content = null, string contentType = null, int port = ServerFixture.Port, Dictionary<string, string> headers = null)
        {
            var request = (HttpWebRequest)WebRequest.Create("https://localhost:" + port + path);
            request.Method = method;
            // Basic credentials built from the UTF-8 bytes of "user:password" in base64. By
            // default they are the fixture user's.
            request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            foreach (var pair in headers ?? new Dictionary<string, string>())
                request.Headers[pair.Key] = pair.Value;
            // A request body and content type are sent only when content is given.
            if (content != null)
            {
                request.ContentType = contentType;
                using (var stream = request.GetRequestStream())
                    stream.Write(content, 0, content.Length);
            }
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
            using (response)
            using (var memory = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(memory);
                body = memory.ToArray();
                return response.StatusCode;
            }
        }

        public static string Text(string method, string path, out HttpStatusCode status, string user = ServerFixture.User, string password = ServerFixture.Password)
        {
            // The body is decoded as UTF-8 whatever content type the reply carries.
            status = Call(method, path, out byte[] body, user, password);
            return Encoding.UTF8.GetString(body);
        }

        public static byte[] Multipart(string boundary, Dictionary<string, string> fields, string fileName, byte[] file)
        {
            var memory = new MemoryStream();
            void Write(string s) { var b = Encoding.UTF8.GetBytes(s); memory.Write(b, 0, b.Length); }
            // Each field becomes its own form-data part before the file part.
            foreach (var field in fields)
                Write("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + field.Key + "\"\r\n\r\n" + field.Value + "\r\n");
            // The file part is always named "file", and its bytes follow unchanged.
            Write("--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + fileName + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
            memory.Write(file, 0, file.Length);
            // The leading CR LF ends the file bytes. The boundary with the trailing "--" closes
            // the body.
            Write("\r\n--" + boundary + "--\r\n");
            return memory.ToArray();
        }
    }
}
