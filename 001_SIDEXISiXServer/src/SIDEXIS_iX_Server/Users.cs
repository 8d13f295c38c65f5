/*
 * Keeps the list of web users and their per-user SIDEXIS mailboxes. The constructor creates and
 * initialises an SLIDAMailbox, takes the backend's FromStation as the outgoing mailslot, and reads
 * the configuration file path, the user data root and the serial number. Add creates a user's
 * SLIDA folder and empty FromSidexis.sdx and registers them with SIDEXIS as a communication
 * partner. Remove deletes that folder and unregisters the user. Save writes the public fields to
 * the configuration file through XmlSerializer.
 */
using System;
using System.Collections;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using System.Windows.Forms;

using Common.NET;
using Interop.NGOptMan;

namespace SIDEXIS_iX_Server
{
    public class Users
    {
        /// <summary>
        /// Public so XmlSerializer writes it; Save passes User as an extra type so the untyped
        /// ArrayList entries serialize as users.
        /// </summary>
        [XmlArray("USERS")]
        public ArrayList m_arrayUsers;

        /// <summary>
        /// Also written by Save; set from the backend's FromStation in the constructor.
        /// </summary>
        [XmlElement("ToSidexisMailslot")]
        public string m_strToSidexisMailslot;

        Reporter m_Reporter;
        SLIDAMailbox m_Mailbox;

        string m_strConfigFile;
        /// <summary>
        /// Stays null when DBDataPath is empty or the options lookup throws, and Add's Path.Combine
        /// then throws ArgumentNullException.
        /// </summary>
        string m_strUserDataFolder;
        /// <summary>
        /// Serial numebr of the Sidexis installations
        /// </summary>
        string m_strSidexisSerial;


        /// <summary>
        /// Returns the SLIDA mailbox of SIDEXIS
        /// </summary>
        public SLIDAMailbox Mailbox
        {
            get
            {
                return m_Mailbox;
            }
        }

        /// <summary>
        /// Returns the path to the SIDEXIS user data files
        /// </summary>
        public string UserDataFolder
        {
            get
            {
                return m_strUserDataFolder;
            }
        }

        /// <summary>
        /// Returns the serial number of the SIDEXIS installation
        /// </summary>
        public string SidexisSerial
        {
            get
            {
                return m_strSidexisSerial;
            }
        }

        /// <summary>
        /// Class constructor
        /// </summary>
        public Users()
        {
            m_Reporter = Reporter.getInstance();

            m_Mailbox = new SLIDAMailbox();
            // Init must come first so the backend is ready before FromStation is read.
            m_Mailbox.Init();
            m_strToSidexisMailslot = m_Mailbox.Sidexis.FromStation;

            // Starts empty; nothing here loads users from the configuration file.
            m_arrayUsers = new ArrayList();
            
            try
            {
                m_strConfigFile = System.Configuration.ConfigurationManager.AppSettings.Get("ConfigurationFile");

                IOptionsManager pOptMan = new OptionsManager();
                // Get the user data path
                string strPDataPath = pOptMan.GetOption("DBDataPath", "");

                // For a data path P the user root becomes P\SIDEXISIX\USERS.
                if (strPDataPath.Length > 0)
                {
                    // Base user path
                    m_strUserDataFolder = 
                        Path.Combine(strPDataPath, "SIDEXISIX\\USERS");
                }
                else
                {
                    // Shows a modal message box, so construction waits until it is dismissed.
                    MessageBox.Show(SIDEXIS_iX_Server.Properties.Resources.IDS_ERR_SIDEXIS_CONFIG);
                    m_Reporter.Error("Could not determine PDATA path!");
                }

                // Get the Sidexis serial number
                m_strSidexisSerial = pOptMan.GetOption("Sidexis.ini/Install/Reg", "");
            }
            catch(Exception e)
            {
                m_Reporter.Exception(e);
                // Any exception in this block leaves the serial at this fixed string, and the
                // folder and config path may stay unset.
                m_strSidexisSerial ="NoSidexis12345";
            }
        }

        /// <summary>
        /// Saves the configuration in the local file
        /// </summary>
        public void Save(bool fDeleteOldConfig)
        {
            // Errors are only logged; callers cannot tell whether the save worked.
            try
            {
                // File.Delete does not throw when the file is missing.
                if (fDeleteOldConfig && m_strConfigFile != null)
                {
                    File.Delete(m_strConfigFile);
                }

                Type[] extraTypes = { typeof(User), typeof(ArrayList) };

                XmlSerializer serializer = 
                    new XmlSerializer(typeof(Users), extraTypes);

                TextWriter streamWriter = 
                    new StreamWriter(m_strConfigFile);

                // Only public fields and read/write properties are written, so the user list and
                // ToSidexis mailslot are saved while the private fields and read-only properties
                // are not.
                serializer.Serialize(streamWriter, this);
                streamWriter.Close();
            }
            catch(Exception e)
            {
                m_Reporter.Exception(e);
            }
        }

        /// <summary>
        /// Adds a new user to the user file
        /// </summary>
        /// <param name="user"></param>
        public void Add(User user)
        {
            // A user whose name already exists is ignored without creating anything.
            if (Find(user.Name) == null)
            {
                // A user named dr1 gets the folder UserDataFolder\dr1\SLIDA; CreateDirectory also
                // creates missing parents.
                string strMbxPath = Path.Combine(Path.Combine(m_strUserDataFolder, user.Name), "SLIDA");
                Directory.CreateDirectory(strMbxPath);

                // Create the in mailslot for SIDEXIS responses to this user and add it to SIDEXIS's comm partner list
                string strFromSidexis = Path.Combine(strMbxPath, "FromSidexis.sdx");
                // Replaces any old mailslot so the user starts with an empty one.
                if (File.Exists(strFromSidexis))
                {
                    File.Delete(strFromSidexis);
                }
                // File.Create returns an open stream; closing it releases the file for SIDEXIS.
                File.Create(strFromSidexis).Close();

                // Removing first means a user added again ends with exactly the new entry.
                m_Mailbox.Sidexis.RemoveCommunicationPartner(user.Name, false);
                m_Mailbox.Sidexis.AddCommunicationPartner(user.Name, strFromSidexis);

                // Add the stuff to our local user
                user.FromSidexisMailslot = strFromSidexis;

                m_arrayUsers.Add(user);
            }
        }

        /// <summary>
        /// Removes the given user from the user list
        /// </summary>
        /// <param name="user"></param>
        public void Remove(User user)
        {
            // ArrayList.Remove compares with Equals, which User does not override, so the exact
            // instance from Find must be passed.
            m_arrayUsers.Remove(user);

            // Construct SIDEXIS user mailboxes path
            string strMbxPath = 
                Path.Combine(m_strUserDataFolder, user.Name);

            // Delete all existing files
            if (Directory.Exists(strMbxPath))
            {
                    // Recursive delete removes the SLIDA mailslot and any files kept for the user.
                    Directory.Delete(strMbxPath, true);
            }

            m_Mailbox.Sidexis.RemoveCommunicationPartner(user.Name, true);
        }

        /// <summary>
        /// Tries to find a user by name. 
        /// </summary>
        /// <param name="strName"></param>
        /// <returns></returns>
        public User Find(string strName)
        {
            foreach (User user in m_arrayUsers)
            {
                // Culture-sensitive, case-sensitive comparison; a stored user with a null Name
                // throws here.
                if (user.Name.CompareTo(strName) == 0)
                    return user;
            }
            return null;
        }

        /// <summary>
        /// Dumps the current user list as a string
        /// </summary>
        /// <returns></returns>
        public string Dump()
        {
            // Lists one user name per line after a "Users:" heading.
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("Users:");
            foreach (User user in m_arrayUsers)
            {
                builder.AppendLine(user.Name);
            }
            return builder.ToString();
        }

    }
}
