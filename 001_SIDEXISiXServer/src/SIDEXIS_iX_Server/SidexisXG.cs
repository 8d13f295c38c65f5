/*
 * Controls a locally installed SIDEXIS XG through its executable and ini files; the executable's
 * full path comes from the "Sidexis" app setting, and sifiledb.ini and sidexis.ini are read from
 * the same directory. Init reads the File value of section FromStation0 into FromStation.
 * AddCommunicationPartner registers a named partner in a free OfficeManagement slot, with a
 * matching ToStation mailslot and default options. RemoveCommunicationPartner empties that slot
 * again so a later add can reuse it. Every method catches its own exceptions and reports them
 * through Reporter, and ActivateWindow also signals failure by returning false.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Common.NET;
using System.IO;

namespace SIDEXIS_iX_Server
{
    public class SidexisXG : ISidexisApplication
    {
        private String _strSIDEXISFullPath;
        private String _strSidexisPath;
        private String _strFromStation0;
        private Reporter _Reporter;

        public String FromStation
        {
            get
            {
                return _strFromStation0;
            }
        }

        public SidexisXG()
        {
            _Reporter = Reporter.getInstance();
            // A missing setting leaves the path null, GetDirectoryName then gives null, and the
            // Path.Combine calls in the other methods throw into their catch blocks.
            _strSIDEXISFullPath = ConfigurationManager.AppSettings.Get("Sidexis");
            _strSidexisPath = Path.GetDirectoryName(_strSIDEXISFullPath);
            _strFromStation0 = "";
        }


        /**
         * Initialize this class
         */
        public void Init()
        {
            try
            {
                IniFile iniFile = new IniFile(Path.Combine(_strSidexisPath, "sifiledb.ini"));
                _strFromStation0 = iniFile.IniReadValue("FromStation0", "File");
                // An empty value is logged as an error, but Init still completes and FromStation
                // stays empty.
                if (_strFromStation0.Length == 0)
                {
                    _Reporter.Error("Invalid Sidexis configuration. Missing FrromStation0.");
                }

                _Reporter.Diagnose("SIDEXIS: " + _strSidexisPath + " FromStation0: " + _strFromStation0);

            }
            catch (Exception e)
            {
                _Reporter.Exception("Cannot init SIDEXIS XG control proxy.", e);
            }
        }

        public Boolean ActivateWindow()
        {
            try
            {
                // The desktop window is brought forward before the executable starts; true only
                // means Process.Start did not throw, not that a window appeared.
                SetForegroundWindow(GetDesktopWindow());
                Process.Start(_strSIDEXISFullPath);
                return true;
            }
            catch (Exception e)
            {
                _Reporter.Exception("Cannot activate SIDEXIS", e);
                return false;
            }
        }

        public void AddCommunicationPartner(String strName, String strMailslot)
        {
            try
            {
                _Reporter.Diagnose("Adding Sidexis partner: " + strName + " Slot: " + strMailslot);
                IniFile iniFile = new IniFile(Path.Combine(_strSidexisPath, "sifiledb.ini"));
                // Slot keys are OffManName for slot 1 and OffManName2, OffManName3 and so on after
                // it; idx counts the slot keys as they are visited.
                List<String> officeManagement = iniFile.IniGetKeys("OfficeManagement");
                if (officeManagement.Count == 0)
                {
                    _Reporter.Warning("No OfficeManagement configuration found! Will be added now...");
                }

                int idx = 0;
                String NewKey;
                foreach (String key in officeManagement.FindAll(ContainsOffManName))
                {
                    idx = idx + 1;
                    // The first key with an empty value is a free slot, and idx is set one below
                    // its slot number. For OffManName="A" and OffManName2="", idx is 1 here, then
                    // 2 below, so the new key is OffManName2 with ToStation2.
                    if (iniFile.IniReadValue("OfficeManagement", key).Length == 0)
                    {
                        String suffix = key.Replace("OffManName", "");
                        if (suffix.Length == 0)
                        {
                            idx = 0; // the bare key goes with ToStation1
                        }
                        else
                            idx = Int32.Parse(suffix) - 1; // zero based

                        break;
                    }
                }

                // An idx of 0 means either no slot keys exist or the bare key is free, and both
                // lead to OffManName with ToStation1. With no free slot and two keys visited, idx
                // becomes 3 and the key OffManName3.
                if (idx == 0)
                {
                    NewKey = "OffManName";
                    idx = 1;
                }
                else
                {
                    idx = idx + 1;
                    NewKey = "OffManName" + idx.ToString();
                }


                _Reporter.Diagnose(String.Format("New partner: ToStation{0}, {1}={2}", idx, NewKey, strName));
                iniFile.IniWriteValue("OfficeManagement", NewKey, strName);
                // OffManConnected is set on every add, and the ToStation section numbered like the
                // slot receives the partner's mailslot.
                iniFile.IniWriteValue("OfficeManagement", "OffManConnected", "1");
                iniFile.IniWriteValue("ToStation" + idx.ToString(), "File", strMailslot);
                // additional settings to set Sidexis into default user comm partner mode
                iniFile.IniWriteValue(strName, "MakesMoney", "1");
                // The partner's own section, named after strName, gets a fixed set of defaults
                // that overwrite any earlier values there.
                iniFile.IniWriteValue(strName, "HasPatient", "1");
                iniFile.IniWriteValue(strName, "Analyst", "1");
                iniFile.IniWriteValue(strName, "SuffixXI", "jpg");
                iniFile.IniWriteValue(strName, "SuffixXP", "jpg");
                iniFile.IniWriteValue(strName, "SuffixXC", "jpg");
                iniFile.IniWriteValue(strName, "SuffixXS", "jpg");
                iniFile.IniWriteValue(strName, "SuffixV", "jpg");
                iniFile.IniWriteValue(strName, "AutoMailNew", "1");
                iniFile.IniWriteValue(strName, "AutoMailState", "1");
                iniFile.IniWriteValue(strName, "UseAlsoManualID", "0");
                iniFile.IniWriteValue(strName, "PatientInFilename", "0");
                iniFile.IniWriteValue(strName, "ReceiveVolume", "0");
                iniFile.IniWriteValue(strName, "DICOMDIR", "0");
                iniFile.IniWriteValue(strName, "ExternalManufacturer", "0");


                // if net comm partner just one station (not protected)
                iniFile.IniWriteValue("Location", "Net", "1");

                iniFile.IniWriteValue("Dialogues", "AutoSelectSingleReq", "1");
                // this is kind of global
                iniFile.IniWriteValue("MultiStations", "GetRequest", "1");
                // this is kind of global
                iniFile.IniWriteValue("MultiStations", "SetRequest", "1");

                // The second ini file in the same directory; these two Config values are written
                // again on every add.
                IniFile sidexisFile = new IniFile(Path.Combine(_strSidexisPath, "sidexis.ini"));
                // this is kind of global
                // REST: Take over patients from pacification (email)
                sidexisFile.IniWriteValue("Config", "AutoGetTakeReq", "1");
                // REST: Receive requests from partners
                sidexisFile.IniWriteValue("Config", "AutoGetReqXRay", "1");

            }
            catch (Exception e)
            {
                _Reporter.Exception("Cannot add communication partner.", e);
            }
        }

        public void RemoveCommunicationPartner(String strName, Boolean showUI)
        {
            String strKey;
            try
            {
                _Reporter.Diagnose("Removing Sidexis partner: " + strName);
                IniFile iniFile = new IniFile(Path.Combine(_strSidexisPath, "sifiledb.ini"));
                // Entries come back as key=value strings, and the lookup below takes the key as
                // the text before the first '='.
                List<String> officeManagement = iniFile.iniGetKeysAndValues("OfficeManagement");
                if (officeManagement.Count == 0)
                {
                    _Reporter.Warning("No OfficeManagement configuration found!");
                    return;
                }

                strKey = "";
                // An entry matches when it ends in "=" plus the name, e.g. "OffManName2=Lab" for
                // name "Lab"; when several match, the last one wins.
                officeManagement.ForEach(
                    delegate(String entry)
                    {
                        // if ends with "=" + value
                        if (entry.EndsWith("=" + strName))
                        {
                            strKey = entry.Split('=')[0];
                        }
                    }
                );
                if (strKey.Length == 0)
                {
                    return; // not found
                }

                // The bare key maps to ToStation1 and a numbered key to its own number;
                // Int32.Parse turns a suffix such as "02" into "2".
                String idx = strKey.Replace("OffManName", "");
                if (idx.CompareTo("") == 0)
                {
                    idx = "1";
                }
                else
                {
                    idx = (Int32.Parse(idx).ToString());
                }

                // The slot key is emptied rather than removed, so AddCommunicationPartner later
                // sees it as a free slot and reuses it.
                iniFile.IniWriteValue("Officemanagement", strKey, "");
                // The ToStation section and the partner's own section, both written by
                // AddCommunicationPartner, are then written with a null key and value.
                iniFile.IniWriteValue("ToStation" + idx, null, null);
                iniFile.IniWriteValue(strName, null, null);

            }
            catch (Exception e)
            {
                _Reporter.Exception("Cannot remove communication partner.", e);
            }
        }

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(int hwnd);

        [DllImport("user32.dll")]
        private static extern int GetDesktopWindow();

        /// <summary>
        /// Predicate for FindAll that selects slot keys; OffManConnected does not contain
        /// "OffManName" and so is never counted.
        /// </summary>
        private static bool ContainsOffManName(String s)
        {
            if (s.Contains("OffManName"))
                return true;
            else
                return false;
        }
    }
}
