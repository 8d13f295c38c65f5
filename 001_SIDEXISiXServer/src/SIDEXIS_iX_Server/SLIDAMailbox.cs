/*
 * Passes web requests to SIDEXIS through file-based mailslots. The constructor reads the DB and
 * Simulation app settings, picks a SidexisXG or Sidexis4 backend and creates one SLIDAFile that
 * every call shares. AddPatient and TakeNewImage point that SLIDAFile at the outgoing mailslot,
 * write an order and bring the backend window forward. Read converts the incoming mailslot into a
 * per-user patients.xml for one order number. GetFile and DeleteFile work only on files that
 * resolve beneath the given folder. Because the shared SLIDAFile's FileName is reassigned on each
 * call, concurrent calls on one instance touch the same state.
 */
using System;
using System.Linq;
using System.Xml;
using System.IO;
using System.Reflection;
using System.Configuration;

using Common.NET;

namespace SIDEXIS_iX_Server
{
    public class SLIDAMailbox
    {
        /// <summary>
        /// Set only when DB is XG or SIDEXIS4; any other value leaves it null, so Init and the
        /// order methods need one of those two settings.
        /// </summary>
        ISidexisApplication _Sidexis;

        /// <summary>
        /// Filled from the Simulation setting; Convert.ToBoolean turns a missing key (null) into
        /// false.
        /// </summary>
        bool m_fSimulationMode;
        Reporter m_Reporter;
        /// <summary>
        /// Always computed, even outside simulation, but only read when simulation mode is on.
        /// </summary>
        string m_strSimulationFolder;

        /// <summary>
        /// One instance for all calls; each public method sets FileName before using it.
        /// </summary>
        SLIDAFile m_SLIDAFile;
        String m_strDBType;

        public ISidexisApplication Sidexis
        {
            get
            {
                return _Sidexis;
            }
        }

        #region Construction and further initialisation

        // Construction and initialisation //

        public SLIDAMailbox()
        {
            // Default that stays in effect if ReadConfiguration throws before reaching the
            // Simulation key.
            m_fSimulationMode = false;
            m_Reporter = Reporter.getInstance();

            // Must run before the DB comparison below, because it is what fills m_strDBType.
            ReadConfiguration();

            // In simulation mode set the simulation folder

            m_strSimulationFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The Test subfolder next to the running assembly, e.g. an assembly in folder Svc
            // gives Svc\Test.
            m_strSimulationFolder = Path.Combine(m_strSimulationFolder, "Test");

            m_SLIDAFile = new SLIDAFile();

            // Exact, case-sensitive comparison: "xg" or "Sidexis4" match neither branch.
            if (m_strDBType == "XG")
            {
                _Sidexis = new SidexisXG();
            }
            else
            {
                if (m_strDBType == "SIDEXIS4")
                {
                    _Sidexis = new Sidexis4();
                }
            }
        }


        /// <summary>
        /// Always returns true; a failure inside the backend's Init arrives as an exception
        /// instead.
        /// </summary>
        public bool Init()
        {
            _Sidexis.Init();

            return true;
        }

        /// <summary>
        /// Stops only the reporter; the backend is left as it is.
        /// </summary>
        public void Exit()
        {
            m_Reporter.Stop();
        }

        #endregion

        #region Externally available SLIDA communication

        /// <summary>
        /// Starts the workflow with a new patient 
        /// </summary>
        /// <param name="strToSidexisMailslot"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool AddPatient(string strToSidexisMailslot, PatientData data)
        {
            m_Reporter.Information(":mailbox: addpatient: " + data.FirstName + " " + data.Name);

            // Pick the user data path

            m_SLIDAFile.FileName = strToSidexisMailslot;

            // Construct SlidaStart

            m_SLIDAFile.NewPatientOrder(data);
           
            //Activate SIDEXIS for this user

            _Sidexis.ActivateWindow();

            // Always true; failures writing the order surface as exceptions from SLIDAFile or the
            // backend.
            return true;
        }

        /// <summary>
        /// Starts the workflow with an already known patient
        /// </summary>
        /// <param name="strUser"></param>
        /// <param name="strToSidexisMailslot"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool TakeNewImage(string strUser, string strToSidexisMailslot, TakeNewImageData data)
        {
            // Logs the patient name from the request; strUser is not used here.
            m_Reporter.Information("mailbox: takenewimage: user=" + data.Name + " " + data.FirstName +  " order no:" + data.OrderNo);

            // Pick the user data path

            m_SLIDAFile.FileName = strToSidexisMailslot;

            // Construct SlidaStart

            m_SLIDAFile.NewImageOrder(data);

            // Activate SIDEXIS for this user

            _Sidexis.ActivateWindow();

            // Always true, like AddPatient.
            return true;
        }

        /// <summary>
        /// Reads the responses from SIDEXIS
        /// </summary>
        /// <param name="strUser"></param>
        /// <param name="strOrderNo"></param>
        /// <param name="strUserFolder"></param>
        /// <param name="strFromSidexisMailslot"></param>
        /// <returns></returns>
        public XmlReader Read(string strUser, string strOrderNo,
            string strUserFolder, string strFromSidexisMailslot)
        {
            // In simulation mode the user, order number and folders are ignored and a fixed
            // Patients.xml from the Test folder is returned.
            m_Reporter.Diagnose("mailbox: read: user=" + strUser + " orderno=" + strOrderNo);
            if (m_fSimulationMode)
            {
                return ReadSimulationFile("Patients.xml");
            }
            else
            {
                // Pick the user path

                if (! Directory.Exists(strUserFolder))
                {
                    // Makes sure the folder exists before patients.xml is written into it.
                    Directory.CreateDirectory(strUserFolder);
                }

                // The same file name is used for every order, so two reads for one user write the
                // same patients.xml.
                string strUserFile = Path.Combine(strUserFolder, "patients.xml");

                // Switches the shared SLIDAFile from the outgoing to the incoming mailslot.
                m_SLIDAFile.FileName = strFromSidexisMailslot;

                // Convert the mailslot to an XML file

                if (m_SLIDAFile.ConvertMailslotToXml(strUserFile, strOrderNo))
                {
                    // The reader holds the file open; the caller must dispose it before the next
                    // Read for that user rewrites the file.
                    return XmlReader.Create(strUserFile);
                }
                else
                {
                    // Invalid orderno or no slida messages
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns an image file as a stream
        /// </summary>
        /// <param name="strUserFolder"></param>
        /// <param name="strFileName"></param>
        /// <returns></returns>
        public Stream GetFile(string strUserFolder, string strFileName)
        {
            // Simulation mode serves files from the Test folder and ignores strUserFolder.
            m_Reporter.Information("mailbox: getfile: folder=" + strUserFolder + " file=" + strFileName);

            string strPathname;
            string strBaseFolder;

            if (m_fSimulationMode)
            {
                strBaseFolder = m_strSimulationFolder;
                strPathname = Path.Combine(m_strSimulationFolder, strFileName);
            }
            else
            {
                // Pick the user path

                strBaseFolder = strUserFolder;
                strPathname = Path.Combine(strUserFolder, strFileName);
            }

            // Checked before existence so names like "..\x.jpg" or a rooted path, which
            // Path.Combine returns unchanged, are refused even if the file exists.
            if (!IsInsideFolder(strBaseFolder, strPathname))
            {
                m_Reporter.Warning("File outside folder:" + strPathname);
                return null;
            }

            // On success the caller owns the returned stream and must close it.
            if (!File.Exists(strPathname))
            {
                m_Reporter.Warning("File not found:" + strPathname);
                return null;
            }
            else
            {
                // Open the file to allow the stream to be read

                return File.OpenRead(strPathname);
            }
        }

        /// <summary>
        /// Deletes an image file
        /// </summary>
        /// <param name="strFolder"></param>
        /// <param name="strFileName"></param>
        /// <returns></returns>
        public bool DeleteFile(string strFolder, string strFileName)
        {
            m_Reporter.Information("mailbox: deletefile: folder=" + strFolder + " file=" + strFileName);
            
            // Simulation mode reports success without touching any file.
            if (m_fSimulationMode)
            {
                return true;
            }
            else
            {
                string strPathname = Path.Combine(strFolder, strFileName);

                // Same containment rule as GetFile, so only files under strFolder can be deleted.
                if (!IsInsideFolder(strFolder, strPathname))
                {
                    m_Reporter.Warning("File outside folder:" + strPathname);
                    return false;
                }

                if (!File.Exists(strPathname))
                {
                    m_Reporter.Warning("File not found:" + strPathname);
                    return false;
                }
                else
                {
                    // Deletes the file outright; there is no undo.
                    File.Delete(strPathname);
                    return true;
                }
            }
        }

        #endregion

        #region Internals

        /// <summary>
        /// Checks whether a path lies inside the given folder
        /// </summary>
        /// <param name="strFolder"></param>
        /// <param name="strPathname"></param>
        /// <returns></returns>
        private static bool IsInsideFolder(string strFolder, string strPathname)
        {
            // An empty or null folder is treated as the current directory.
            string strBase = Path.GetFullPath(string.IsNullOrEmpty(strFolder) ? "." : strFolder);
            // The trailing separator stops a sibling from matching, e.g. base "Users\" does not
            // prefix "Users2\a.jpg", while "Users" would.
            if (!strBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                strBase += Path.DirectorySeparatorChar;
            }
            string strFull = Path.GetFullPath(strPathname);
            // Case-insensitive, matching Windows paths where "A\b" and "a\B" name the same file.
            return strFull.StartsWith(strBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the patient file from a disk file
        /// </summary>
        /// <param name="strFilename"></param>
        /// <returns></returns>
        private XmlReader ReadSimulationFile(string strFilename)
        {
            // Looks only in the Test folder next to the assembly.
            string strPathname = Path.Combine(m_strSimulationFolder, strFilename);

            if (!File.Exists(strPathname))
            {
                m_Reporter.Warning("File not found:" + strPathname);
                return null;
            }
            else
            {
                // Caller must dispose the reader to release the file.
                return XmlReader.Create(strPathname);
            }
        }

        /// <summary>
        /// Reads the configuration options from the services configuration file
        /// </summary>
        private void ReadConfiguration()
        {
            // If parsing Simulation throws, m_strDBType has already been set and simulation stays
            // off.
            try
            {
                m_strDBType = ConfigurationManager.AppSettings.Get("DB");
                // A value that is not "True" or "False" throws FormatException, which is logged
                // below.
                m_fSimulationMode = Convert.ToBoolean(ConfigurationManager.AppSettings.Get("Simulation"));
            }
            catch(Exception e)
            {
                m_Reporter.Exception("SLIDA Mailbox Configuration", e);
            }
        }

        #endregion
    }
}
