/*
 * Links this server to an installed SIDEXIS 4. Init reads its configuration through the options
 * manager, decides which mailbox file this side reads from (FromStation), and records the version.
 * That version then steers AddCommunicationPartner and RemoveCommunicationPartner. From 4.4 on,
 * partners are written as sifiledb.ini options through the options manager; for older versions, an
 * OrderProductionConfiguration.xml in the station-specific folder is edited directly. Init must
 * therefore run before either method, since both read the version and the folder path it sets. One
 * options manager instance is created lazily and shared by all calls.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.Linq;
using Common.NET;
using Interop.NGOptMan;
using SIDEXIS_iX_Server.Properties;

namespace SIDEXIS_iX_Server
{
    public class Sidexis4 : ISidexisApplication
    {
        private readonly Reporter reporter;

        /// <summary>
        /// Executable path from the Sidexis app setting; ActivateWindow starts it.
        /// </summary>
        private readonly string strSidexisFullPath;

        /// <summary>
        /// Set by Init only when the version is below 4.4, to
        /// PDATA\Configuration\StationSpecific\&lt;machine name&gt;. The pre-4.4 branches of Add
        /// and Remove combine it with the XML file name, and Path.Combine throws if it is still
        /// null.
        /// </summary>
        private string stationSpecificConfigurationPath;

        /// <summary>
        /// Parsed SIDEXIS version, 0 until Init runs or when it cannot be read. The value 4.4 is
        /// the switch point between the options-manager path and the XML path.
        /// </summary>
        private double _sidexisVersion;

        private IOptionsManager _manager;

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(int hwnd);

        [DllImport("user32.dll", EntryPoint = "GetDesktopWindow")]
        private static extern int GetDesktopWindow();

        /// <summary>
        /// Mailbox file this server reads from, empty until Init finds it. It comes first from the
        /// FromStation0 option and, below 4.4, from SlidaConfiguration.xml, which then overrides
        /// it.
        /// </summary>
        public string FromStation { get; private set; }

        public Sidexis4()
        {
            reporter = Reporter.getInstance();
            strSidexisFullPath = ConfigurationManager.AppSettings.Get("Sidexis");
            FromStation = string.Empty;
        }

        public void Init()
        {
            IOptionsManager optionsManager = GetOptionsManager();

            string sidexisPdataPath = optionsManager.GetOption("DBDataPath", string.Empty);
            // Each missing setting shows a message and logs an error, but Init carries on with the
            // empty value rather than stopping.
            if (sidexisPdataPath.Length == 0)
            {
                MessageBox.Show(Resources.IDS_ERR_SIDEXIS_CONFIG);
                reporter.Error("Could not determine SIDEXIS4 PDATA path!");
            }

            string mailboxFile = optionsManager.GetOption("sifiledb.ini/FromStation0", string.Empty);
            // The option holds key=value text, and only the part after the first '=' is kept.
            // "A=B" gives "B", "A=B=C" also gives "B", and text with no '=' leaves FromStation
            // unchanged.
            var mailboxFileParts = mailboxFile.Split('=');
            if (string.IsNullOrEmpty(mailboxFile) || mailboxFileParts.Length < 2)
            {
                MessageBox.Show(Resources.IDS_ERR_SIDEXIS_CONFIG);
                reporter.Error("Could not determine SIDEXIS4 mailbox file");
            }
            else
            {
                FromStation = mailboxFileParts[1];
            }

            string strSidexisInfo = optionsManager.GetOption("SidexisInfo", string.Empty);
            if (strSidexisInfo.Length == 0)
            {
                MessageBox.Show(Resources.IDS_ERR_SIDEXIS_CONFIG);
                reporter.Error("Could not determine SIDEXIS4 Infos!");
            }

            string strSidexisVersion = string.Empty;
            try
            {
                // An empty or malformed SidexisInfo, or a root without prettyversion, throws here.
                // The exception is reported and the version stays empty.
                var rootXElement = XDocument.Parse(strSidexisInfo).Root;
                if (rootXElement != null)
                {
                    strSidexisVersion = rootXElement.Attribute("prettyversion").Value;
                }
            }
            catch (Exception ex)
            {
                reporter.Exception(ex);
            }

            // InvariantCulture makes "4.4" parse with a dot whatever the machine's locale; a version
            // that cannot be read counts as 0, below 4.4.
            double.TryParse(strSidexisVersion, NumberStyles.Float, CultureInfo.InvariantCulture, out _sidexisVersion);

            // Compared as a decimal number: 4.3 takes this branch and reads the multistation XML,
            // while 4.4 and 4.5 skip it.
            if (_sidexisVersion < 4.4)
            {
                string strComputerName = Environment.MachineName;
                string strSlidaConfigFilePath = Path.Combine(sidexisPdataPath, "Configuration");
                strSlidaConfigFilePath = Path.Combine(strSlidaConfigFilePath, "StationSpecific");
                strSlidaConfigFilePath = Path.Combine(strSlidaConfigFilePath, strComputerName);
                // The folder is stored before the file check, so the XML partner methods have it
                // even when SlidaConfiguration.xml is missing and Init returns early.
                stationSpecificConfigurationPath = strSlidaConfigFilePath;
                strSlidaConfigFilePath = Path.Combine(strSlidaConfigFilePath, "SlidaConfiguration.xml");
                if (!File.Exists(strSlidaConfigFilePath))
                {
                    MessageBox.Show(Resources.IDS_ERR_SLIDACONFIG_MISSING);
                    reporter.Error("Could not determine SIDEXIS4 multistation configuration file");
                    return;
                }

                // Reads the MailboxFile child of the root; its text replaces the FromStation0
                // value taken above.
                var element = XElement.Load(strSlidaConfigFilePath).Element("MailboxFile");
                if (element != null)
                {
                    FromStation = element.Value;
                }
                else
                {
                    MessageBox.Show(Resources.IDS_ERR_SIDEXIS_CONFIG);
                    reporter.Error("Could not determine SIDEXIS4 mailbox file");
                }
            }
        }

        public bool ActivateWindow()
        {
            try
            {
                // The main form is told before the external program starts. An exception from
                // either step is logged and reported as false.
                Program.theMainForm.PreSlidaActivation();

                Process.Start(strSidexisFullPath);
                return true;
            }
            catch (Exception ex)
            {
                reporter.Exception("Cannot activate SIDEXIS4", ex);
                return false;
            }
        }

        public void AddCommunicationPartner(string strName, string strMailslot)
        {
            if (_sidexisVersion >= 4.4)
            {
                // Only this path trims the name; the XML path below stores and matches it as
                // given.
                AddCommunicationPartnerViaOptMan(strName.Trim(), strMailslot);
                return;
            }

            string configFile = Path.Combine(stationSpecificConfigurationPath, "OrderProductionConfiguration.xml");
            XElement orderProductionXmlFile;
            XElement orderProductionConfigurationItems;
            // Without an existing file, a fresh root with an empty items container is built, and
            // the Save at the end writes it out.
            if (!File.Exists(configFile))
            {
                reporter.Diagnose("Creating OrderProductionConfiguration");

                orderProductionXmlFile = new XElement("OrderProductionConfiguration");
                orderProductionConfigurationItems = new XElement("OrderProductionConfigurationItems");
                orderProductionXmlFile.Add(orderProductionConfigurationItems);
            }
            else
            {
                orderProductionXmlFile = XElement.Load(configFile);
                orderProductionConfigurationItems = orderProductionXmlFile.Element("OrderProductionConfigurationItems");
            }

            // Every field is written with fixed values, so an existing entry for the same partner
            // loses any earlier settings when it is replaced.
            XElement newOrderProductionConfigurationItem = new XElement("OrderProductionConfigurationItem");
            newOrderProductionConfigurationItem.Add(new XElement("MailboxValidationError"));
            newOrderProductionConfigurationItem.Add(new XElement("PartnerNameValidationError"));
            newOrderProductionConfigurationItem.Add(new XElement("IsNew", "false"));
            newOrderProductionConfigurationItem.Add(new XElement("PartnerName", strName));
            newOrderProductionConfigurationItem.Add(new XElement("MailboxFilename", strMailslot));
            newOrderProductionConfigurationItem.Add(new XElement("IsAccounting", "true"));
            newOrderProductionConfigurationItem.Add(new XElement("ReportInternalIdIfExternalIsMissing", "false"));
            newOrderProductionConfigurationItem.Add(new XElement("IsPatientDatabase", "true"));
            newOrderProductionConfigurationItem.Add(new XElement("IsImageExchange", "true"));
            newOrderProductionConfigurationItem.Add(new XElement("AutomaticallyReceivesCopy", "true"));
            newOrderProductionConfigurationItem.Add(new XElement("IntegratePatientNameInImageFileName", "false"));
            newOrderProductionConfigurationItem.Add(new XElement("CanBeAccessedByProgramChange", "false"));

            // Matching is an exact, case-sensitive comparison of PartnerName. Only the first match
            // is replaced, and later duplicates stay in the file.
            var matchingItems = orderProductionConfigurationItems.Elements("OrderProductionConfigurationItem").
                                                        Where(el => (string) el.Element("PartnerName") == strName);

            if (matchingItems.Any())
            {
                matchingItems.First().ReplaceWith(newOrderProductionConfigurationItem);
            }
            else
            {
                orderProductionConfigurationItems.Add(newOrderProductionConfigurationItem);
            }

            orderProductionXmlFile.Save(configFile);
        }

        public void RemoveCommunicationPartner(string strName, bool showUI)
        {
            if (_sidexisVersion >= 4.4)
            {
                // From 4.4 on, nothing is removed automatically. With showUI the user is told to
                // remove the partner by hand; without it the call does nothing.
                if (showUI)
                {
                    RemoveCommunicationPartnerViaOptMan(strName);
                }

                return;
            }

            string configFile = Path.Combine(stationSpecificConfigurationPath, "OrderProductionConfiguration.xml");

            // No file means there are no partners to remove, so nothing is created.
            if (!File.Exists(configFile))
            {
                return;
            }

            var orderProductionXmlFile = XElement.Load(configFile);
            var orderProductionConfigurationItems = orderProductionXmlFile.Element("OrderProductionConfigurationItems");

            var matchingItems = orderProductionConfigurationItems.Elements("OrderProductionConfigurationItem").
                                                        Where(el => (string) el.Element("PartnerName") == strName);
            
            // Only the first entry with this exact name is removed, and the file is saved only
            // when something changed.
            if (matchingItems.Any())
            {
                matchingItems.First().Remove();
                orderProductionXmlFile.Save(configFile);
            }
        }

        private void AddCommunicationPartnerViaOptMan(string strName, string strMailslot)
        {
            IOptionsManager optionManager = GetOptionsManager();
            var officeManagement = optionManager.GetOption("sifiledb.ini/OfficeManagement", string.Empty);
            // OfficeManagement comes back as newline-separated lines. Only those starting with
            // OffManName are counted, and each is checked against the new name using the text
            // after its first '='.
            var items = officeManagement.Split('\n').Where(item => item.StartsWith("OffManName")).ToList();
            int intNewIdx;
            if (items.Count > 0)
            {
                foreach (var item in items)
                {
                    if (item.Substring(item.IndexOf('=') + 1) == strName)
                    {
                        reporter.Information("Communication partner " + strName + " already exists in Sidexis 4. No action.");
                        return;
                    }
                }
            }

            // The new slot number is one past the count. With OffManName1 and OffManName2 present,
            // the partner becomes OffManName3 and its mailbox goes to ToStation3/File. The number
            // follows on only if existing names are numbered from 1 without gaps.
            intNewIdx = items.Count + 1;

            optionManager.SetOption(string.Format("sifiledb.ini/OfficeManagement/OffManName{0}", intNewIdx), strName);
            // Per-partner options live under a section named after the partner itself.
            optionManager.SetOption("sifiledb.ini/" + strName + "/AutoMailNew", "1");
            optionManager.SetOption("sifiledb.ini/" + strName + "/HasPatient", "1");
            optionManager.SetOption("sifiledb.ini/" + strName + "/Analyst", "1");
            optionManager.SetOption("sifiledb.ini/" + strName + "/UseAlsoManualID", "0");
            optionManager.SetOption("sifiledb.ini/" + strName + "/PatientInFilename", "0");
            optionManager.SetOption("sifiledb.ini/" + strName + "/TaskSwitch", "0");
            optionManager.SetOption("sifiledb.ini/" + strName + "/ReceiveVolume", "0");
            optionManager.SetOption("sifiledb.ini/" + strName + "/DICOMDIR", "0");
            optionManager.SetOption("sifiledb.ini/" + strName + "/FaceScan", "0");
            optionManager.SetOption("sifiledb.ini/" + strName + "/ExternalManufacturer", "0");
            optionManager.SetOption("sifiledb.ini/" + strName + "/Support16bitXI", "0");
            optionManager.SetOption("sifiledb.ini/" + strName + "/Support16bitXP", "0");
            optionManager.SetOption("sifiledb.ini/" + strName + "/Support16bitXC", "0");
            optionManager.SetOption("sifiledb.ini/" + strName + "/Support16bitXS", "0");
            optionManager.SetOption("sifiledb.ini/" + strName + "/Support16bitV", "0");
            optionManager.SetOption("sifiledb.ini/" + strName + "/MakesMoney", "0");
            optionManager.SetOption("sifiledb.ini/" + strName + "/TaskPath", "");
            optionManager.SetOption("sifiledb.ini/" + strName + "/WndClass", "");
            optionManager.SetOption("sifiledb.ini/" + strName + "/ExternalManufacturerProfile", "");
            optionManager.SetOption(string.Format("sifiledb.ini/ToStation{0}/File", intNewIdx), strMailslot);
            optionManager.SetOption("sifiledb.ini/OfficeManagement/OffManConnected", "1");

            // Only the result of this final call is checked, and a nonzero return is logged as a
            // failure to add the partner. The results of the earlier SetOption calls are not
            // looked at.
            if (optionManager.SetOption("{4F7310B1-1C46-4A7E-95C8-32FCECE48034}", "SyncSLIDASettingsToSidexis4") != 0)
            {
                reporter.Error("SLIDA communication partner could not be added: " + strName);
            }
        }

        private void RemoveCommunicationPartnerViaOptMan(string strName)
        {
            // Nothing is changed in the options; the message only names the partner the user has
            // to remove by hand.
            MessageBox.Show(Resources.IDS_MSG_NO_SLIDA_MAILSLOT_DELETION + strName, Resources.IDS_MSG_CAPTION);
            reporter.Information("SLIDA communication partner has to be removed manually: " + strName);
        }

        /// <summary>
        /// Creates the options manager on first use and reuses that instance for
        /// the life of this object.
        /// </summary>
        private IOptionsManager GetOptionsManager()
        {
            if (_manager != null)
            {
                return _manager;
            }

            _manager = new OptionsManager();
            return _manager;
        }
    }
}
