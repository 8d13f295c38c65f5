/*
 * Holds one web user's name, password, the mailslot SIDEXIS writes that user's responses into, and
 * a server folder. Users.Add fills FromSidexisMailslot, and Users.Save writes the public
 * properties, password included, to the configuration file.
 */
using Kaliko.ImageLibrary;

namespace SIDEXIS_iX_Server
{
    public class User
    {
        #region Member Variables
        
        private string _strName;
        private string _strPassword;
        private string _strFromSidexisMailslot;
        private string _strBaseUserDir;
        private string _strServerFolder;

        #endregion

        #region Properties

        public string Name
        {
            get { return _strName; }
            set { _strName = value; }
        }

        public string Password
        {
            get { return _strPassword; }
            set { _strPassword = value; }
        }

        /// <summary>
        /// Null until Users.Add registers the user and sets it to the user's FromSidexis.sdx path.
        /// </summary>
        public string FromSidexisMailslot
        {
            get { return _strFromSidexisMailslot; }
            set { _strFromSidexisMailslot = value; }
        }

        public string ServerFolder
        {
            get { return _strServerFolder; }
            set { _strServerFolder = value; }
        }

        #endregion

        #region Construction

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to rebuild users.
        /// </summary>
        public User()
        {            
        }

        /// <summary>
        /// Leaves the mailslot and server folder null until the user is added.
        /// </summary>
        public User(string strName, string strPassword)
        {
            Name = strName;
            Password = strPassword;
        }

        #endregion
    }
}
