/*
 * Holds the server's window, and also starts the server. The constructor builds a user list with
 * name, password and folder boxes. It then reads the application settings into static fields that
 * other code uses: page sizes, users, database manager, version and download URL. Only after that
 * does it start the web service on the configured port, and the service stops when the form
 * closes. Add and remove change the shared Users object, save it and redraw the list.
 */
using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using Common.NET;
using SIDEXIS_iX_Server.Profiles;
using SIDEXIS_iX_Server.Properties;

namespace SIDEXIS_iX_Server
{
    /// <summary>
    /// The server's window: starts the web service and lets the administrator add and remove users.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// These are static so the service code can reach them. All are set in the constructor
        /// before the web service starts, and they stay unset until a MainForm exists.
        /// </summary>
        public static Users _Users;
        public static ISidexisDatabaseManager _SidexisDBMan;
        public static string _serverVersion;
        public static string _serverDownloadURL;
        public static AppProfile _appProfile;

        private readonly Reporter _Reporter = Reporter.getInstance();
        private readonly WebService _webService;

        internal ListBox listUsers = new ListBox { Dock = DockStyle.Fill };
        internal TextBox textName = new TextBox { Width = 120 };
        internal TextBox textPassword = new TextBox { Width = 120, UseSystemPasswordChar = true };
        internal TextBox textServerFolder = new TextBox { Width = 200 };

        public MainForm()
        {
            Text = Resources.IDS_TRAY_TOOLTIP;
            Icon = Resources.LogoIcon;
            Width = 640;
            Height = 400;

            var buttonAdd = new Button { Image = Resources.list_add, Width = 32, Height = 28 };
            var buttonRemove = new Button { Image = Resources.list_remove, Width = 32, Height = 28 };
            buttonAdd.Click += buttonAdd_Click;
            buttonRemove.Click += buttonRemove_Click;
            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36 };
            bar.Controls.AddRange(new Control[] { textName, textPassword, textServerFolder, buttonAdd, buttonRemove });
            Controls.Add(listUsers);
            Controls.Add(bar);

            // A missing page size setting converts to 0, while a non-numeric one throws
            // FormatException and the form is not created.
            _appProfile = new AppProfile(Convert.ToInt32(ConfigurationManager.AppSettings.Get("PatientsPageSize")),
                                         Convert.ToInt32(ConfigurationManager.AppSettings.Get("ThumbnailsPageSize")));
            _Users = LoadUsers();
            _Reporter.Information(_Users.Dump());
            // Only the exact value SIDEXIS4 creates a database manager; any other or missing value
            // leaves _SidexisDBMan null.
            if (ConfigurationManager.AppSettings.Get("DB") == "SIDEXIS4")
            {
                _SidexisDBMan = new Sidexis4DatabaseManager();
                _SidexisDBMan.Init();
            }
            else
            {
                _SidexisDBMan = null;
            }
            _serverVersion = Helper.Helper.SidexisIxServerVersion();
            _serverDownloadURL = ConfigurationManager.AppSettings.Get("DownloadURL");
            ShowUsers();

            // The service is started last, so every static field above is filled before a request
            // can arrive.
            _webService = new WebService();
            _webService.Start(ConfigurationManager.AppSettings.Get("Port"));
            FormClosed += (sender, e) => _webService.Stop();
        }

        /// <summary>
        /// Called before SIDEXIS is started, so that it can take the foreground.
        /// </summary>
        public void PreSlidaActivation()
        {
            // BeginInvoke needs a window handle and would throw without one. It queues SendToBack
            // on the UI thread, so this method may be called from another thread.
            if (IsHandleCreated)
            {
                BeginInvoke((MethodInvoker)delegate { SendToBack(); });
            }
        }

        internal void buttonAdd_Click(object sender, EventArgs e)
        {
            // A blank or whitespace-only name is ignored. The name is trimmed, but the password is
            // kept as typed.
            if (textName.Text.Trim().Length == 0)
                return;
            _Users.Add(new User(textName.Text.Trim(), textPassword.Text) { ServerFolder = textServerFolder.Text });
            _Users.Save(true);
            ShowUsers();
        }

        internal void buttonRemove_Click(object sender, EventArgs e)
        {
            // The list shows only names, so the selected entry is mapped back to its User by name;
            // a null result changes nothing.
            User user = _Users.Find(listUsers.SelectedItem as string);
            if (user == null)
                return;
            _Users.Remove(user);
            _Users.Save(true);
            ShowUsers();
        }

        private void ShowUsers()
        {
            listUsers.Items.Clear();
            foreach (User user in _Users.m_arrayUsers)
                listUsers.Items.Add(user.Name);
        }

        private Users LoadUsers()
        {
            string configFile = ConfigurationManager.AppSettings.Get("ConfigurationFile");
            // A missing setting or file starts with an empty user list. A file that cannot be read
            // is logged and also gives an empty list.
            if (configFile == null || !File.Exists(configFile))
                return new Users();
            try
            {
                // User and ArrayList are passed as extra types so the serializer can read the
                // untyped collection and its User elements.
                var serializer = new XmlSerializer(typeof(Users), new[] { typeof(User), typeof(ArrayList) });
                using (var reader = new StreamReader(configFile))
                    return (Users)serializer.Deserialize(reader);
            }
            catch (Exception ex)
            {
                _Reporter.Exception("Cannot load " + configFile, ex);
                return new Users();
            }
        }
    }
}
