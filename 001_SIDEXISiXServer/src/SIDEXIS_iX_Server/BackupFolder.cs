/*
 * Keeps binary blobs as files in a "storage" folder beside the file named by the ConfigurationFile
 * app setting. Backup writes one and replaces any earlier file of that name, and Restore opens one
 * for reading. Both join the caller's name to StoragePath and refuse it unless IsInsideStorage
 * finds the resolved path under that folder, so the constructor must have set StoragePath first.
 */
using System;
using System.Configuration;
using System.IO;
using Common.NET;

namespace SIDEXIS_iX_Server
{
    public class BackupFolder
    {
        private Reporter _Reporter;

        public string StoragePath { get; set; }

        public BackupFolder()
        {
            _Reporter = Reporter.getInstance();

            try
            {
                // If the setting is missing or the folder cannot be created, the exception is only
                // reported. StoragePath may then stay null, or point at a folder that does not
                // exist.
                string configFile = ConfigurationManager.AppSettings.Get("ConfigurationFile");
                StoragePath = Path.GetDirectoryName(configFile);
                StoragePath = Path.Combine(StoragePath, "storage");
                if (!Directory.Exists(StoragePath))
                {
                    Directory.CreateDirectory(StoragePath);
                }
            }
            catch (Exception ex)
            {
                _Reporter.Exception(ex);
            }
        }

        public bool Backup(string filename, byte[] filedata)
        {
            string fullname = Path.Combine(StoragePath, filename);
            if (!IsInsideStorage(fullname))
            {
                _Reporter.Warning("Invalid file name:" + filename);
                return false;
            }

            // Integer division: 1500 bytes logs as 1 kB, while 800 bytes gives 0 and logs the byte
            // count instead.
            var fileSizeKb = filedata.Length / 1024;
            if (fileSizeKb > 0)
            {
                _Reporter.Diagnose("backup mobile device settings (" + fileSizeKb + " kB)");
            }
            else
            {
                _Reporter.Diagnose("backup mobile device settings (" + filedata.Length + " bytes)");
            }

            if (File.Exists(fullname))
            {
                File.Delete(fullname);
            }

            using (var target = File.Create(fullname, filedata.Length))
            {
                target.Write(filedata, 0, filedata.Length);
                target.Close();
            }

            return true;
        }

        public Stream Restore(string filename)
        {
            string fullname = Path.Combine(StoragePath, filename);
            _Reporter.Diagnose("restore mobile device settings");
            if (!IsInsideStorage(fullname))
            {
                _Reporter.Warning("Invalid file name:" + filename);
                return null;
            }
            if (!File.Exists(fullname))
            {
                _Reporter.Warning("File not found:" + fullname);
                return null;
            }

            // The caller owns the returned stream and must dispose it; null means the name was
            // refused or the file does not exist.
            return File.OpenRead(fullname);
        }

        private bool IsInsideStorage(string fullname)
        {
            string basePath = Path.GetFullPath(StoragePath);
            // The trailing separator makes the prefix test match only real children. With base
            // C:\a\storage\, the path C:\a\storage2\x is refused, and ..\x resolves to C:\a\x and
            // is refused too.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }

            string target = Path.GetFullPath(fullname);
            return target.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
    }
}
