/*
 * Caches volume data per media id in a temp folder and turns it into compressed .m4v files with
 * two external programs. Init must run first, because it sets TempFolder and both program paths.
 * Callers then store a raw volume and its MetaImage .mhd header, optionally downsample it through
 * SubsampleVolume, compress it through CompressVolume, and read the results back with the stream
 * and header getters. Each media id owns the folder TempFolder\mediaId, with a "subsampled"
 * subfolder for the reduced copy, and ClearCache bounds the number of these folders by CacheSize.
 */
using System.IO;
using System.Diagnostics;
using System.Runtime;

using System.Configuration;
using Common.NET;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace SIDEXIS_iX_Server.Sidexis_4
{
    public class VolumeCompressor
    {
        private Reporter _Reporter;
        /// <summary>
        /// Both program paths stay null until Init sets them, and the subsampling program is
        /// expected in the compressor's folder.
        /// </summary>
        private string _CompressorApplication;
        private string _SubsamplingApplication;
        /// <summary>
        /// This is the largest per-axis voxel count that needs no subsampling. It also divides the
        /// largest count to give the subsampling factor.
        /// </summary>
        private const int _subsamplingThreshold = 512;

        public string TempFolder { get; set; }
        public int QualityFactor { get; set; }
        public int CacheSize { get; set; }

        /// <summary>
        /// The defaults of 24 and 100 apply only until Init, which overwrites both from the
        /// settings; Convert.ToInt32 turns a missing setting into 0.
        /// </summary>
        public VolumeCompressor(Reporter reporter)
        {
            _Reporter = reporter;
            QualityFactor = 24;
            CacheSize = 100;
        }

        /// <summary>
        /// Before Init the path is null and File.Exists returns false, so this reports false.
        /// </summary>
        public bool IsAvailable()
        {
            return File.Exists(_CompressorApplication);
        }

        public bool Init()
        {
            try
            {
                // The temp folder sits beside the configuration file's folder: a configuration
                // file in X\config gives the temp folder X\temp.
                string configFile = ConfigurationManager.AppSettings.Get("ConfigurationFile");
                TempFolder = Path.GetDirectoryName(configFile);
                DirectoryInfo di = Directory.GetParent(TempFolder);
                TempFolder = Path.Combine(di.ToString(), "temp");

                if (!Directory.Exists(TempFolder))
                    Directory.CreateDirectory(TempFolder);
                QualityFactor = Convert.ToInt32(ConfigurationManager.AppSettings.Get("QualityFactor"));
                _CompressorApplication = ConfigurationManager.AppSettings.Get("CompressorApplication");
                CacheSize = Convert.ToInt32(ConfigurationManager.AppSettings.Get("CacheSize"));
                // A missing CompressorApplication setting makes GetDirectoryName return null and
                // Path.Combine throw, so Init logs the error and returns false.
                string compressorPath = Path.GetDirectoryName(_CompressorApplication);
                _SubsamplingApplication = Path.Combine(compressorPath, "SubsampleVolume16Bit.exe");

            }
            catch(Exception ex) {
                _Reporter.Exception("Coukld not initialize volume compressor", ex);
                return false;
            }

            return true;
        }

        public void ClearCache()
        {
            _Reporter.Diagnose("Checking cached data....: ");
            DirectoryInfo dir = new DirectoryInfo(TempFolder);
            // Folders are sorted newest first by creation time, and the first CacheSize of them
            // are kept. With CacheSize 100 and 103 folders, indices 100 to 102, the three oldest,
            // are deleted with their contents.
            DirectoryInfo[] dirs = dir.GetDirectories().OrderByDescending(p => p.CreationTime).ToArray();
            if (dirs.Length <= CacheSize) return;

            for (int i = CacheSize; i < dirs.Length; i++)
            {
                _Reporter.Diagnose("Removing cache data: " + dirs[i].Name);
                Directory.Delete(dirs[i].FullName, true);
            }
        }

        /// <summary>
        /// Removes every media folder regardless of age, unlike ClearCache; files lying directly in
        /// TempFolder stay.
        /// </summary>
        public void DeleteCompressedVolumes()
        {
            string[] dirs = Directory.GetDirectories(TempFolder);
            foreach (string dir in dirs)
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Writes the bytes as mediaId.raw in the media folder, or in its subsampled subfolder. The
        /// cast requires volumeData to be a MemoryStream, and the stream is closed afterwards. A
        /// null stream writes nothing.
        /// </summary>
        public void SaveRawVolume(string mediaId, Stream volumeData, bool AsSubsampledVolume)
        {
            if (volumeData == null)
                return;

            string folder = Path.Combine(TempFolder, mediaId);
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            if (AsSubsampledVolume)
            {
                folder = Path.Combine(folder, "subsampled");
                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);
            }

            string file = Path.Combine(folder, mediaId + ".raw");

            File.WriteAllBytes(file, ((MemoryStream)volumeData).ToArray());
            volumeData.Close();
        }

        /// <summary>
        /// Writes the header text as mediaId.mhd into the same folder that SaveRawVolume chooses,
        /// where CompressVolume and SubsampleVolume look for both files.
        /// </summary>
        public void SaveVolumeHeader(string mediaId, string volumeHeader, bool AsSubsampledVolumeHeader)
        {


            string folder = Path.Combine(TempFolder, mediaId);
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            if (AsSubsampledVolumeHeader)
            {
                folder = Path.Combine(folder, "subsampled");
                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);
            }

            string file = Path.Combine(folder, mediaId + ".mhd");
            File.WriteAllText(file, volumeHeader);
        }

        /// <summary>
        /// Reads the full-resolution header without an existence check, so a missing file throws
        /// FileNotFoundException.
        /// </summary>
        public string GetVolumeHeader(string mediaId)
        {
            string file = Path.Combine(Path.Combine(TempFolder, mediaId), mediaId + ".mhd");
            return File.ReadAllText(file);
        }

        /// <summary>
        /// Returns null unless the subsampled .m4v and .mhd both exist, so the header of a not yet
        /// compressed subsampled volume is not returned.
        /// </summary>
        public string GetSubsampledVolumeHeader(string mediaId)
        {
            if (!IsSubsampledVolumeCompressed(mediaId)) return null;
            string file = Path.Combine(Path.Combine(Path.Combine(TempFolder, mediaId), "subsampled"), mediaId + ".mhd");
            if (!File.Exists(file)) return null;
            return File.ReadAllText(file);
        }

        /// <summary>
        /// Both the .m4v output and the .mhd header must exist. The .raw input is not required,
        /// since CompressVolume deletes it after a successful run.
        /// </summary>
        public bool IsVolumeCompressed(string mediaId)
        {
            string folder = Path.Combine(TempFolder, mediaId);
            if (!Directory.Exists(folder))
            {
                return false;
            }

            string rawFile = Path.Combine(folder, mediaId + ".m4v");
            if (!File.Exists(rawFile))
            {
                return false;
            }
            string mhdFile = Path.Combine(folder, mediaId + ".mhd");
            if (!File.Exists(mhdFile))
            {
                return false;
            }
            return true;

        }

        public bool IsSubsampledVolumeCompressed(string mediaId)
        {
            string folder = Path.Combine(TempFolder, mediaId);
            folder = Path.Combine(folder, "subsampled");
            if (!Directory.Exists(folder))
            {
                return false;
            }

            string rawFile = Path.Combine(folder, mediaId + ".m4v");
            if (!File.Exists(rawFile))
            {
                return false;
            }
            string mhdFile = Path.Combine(folder, mediaId + ".mhd");
            if (!File.Exists(mhdFile))
            {
                return false;
            }
            return true;

        }


        /// <summary>
        /// Copies the whole .m4v into memory and returns it rewound to position 0, so the file is
        /// closed again before the caller reads. Returns null when the volume is not compressed.
        /// </summary>
        public Stream GetVolume(string mediaId)
        {
            if (!IsVolumeCompressed(mediaId))
                return null;

            string file= Path.Combine(Path.Combine(TempFolder, mediaId), mediaId + ".m4v");
            MemoryStream memoryStream = new MemoryStream();
            using (FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
                byte[] buffer = new byte[fileStream.Length];
                fileStream.Read(buffer, 0, (int)fileStream.Length);
                memoryStream.Write(buffer, 0, (int)fileStream.Length);
            }
            memoryStream.Seek(0, SeekOrigin.Begin);
            return memoryStream;
        }


        /// <summary>
        /// Works like GetVolume, but on the subsampled subfolder, and returns null when its .m4v or
        /// .mhd is missing.
        /// </summary>
        public Stream GetSubsampledVolume(string mediaId)
        {
            if (!IsSubsampledVolumeCompressed(mediaId))
                return null;

            string file = Path.Combine(Path.Combine(Path.Combine(TempFolder, mediaId), "subsampled"), mediaId + ".m4v");
            if (!File.Exists(file)) return null;
            MemoryStream memoryStream = new MemoryStream();
            using (FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
                byte[] buffer = new byte[fileStream.Length];
                fileStream.Read(buffer, 0, (int)fileStream.Length);
                memoryStream.Write(buffer, 0, (int)fileStream.Length);
            }
            memoryStream.Seek(0, SeekOrigin.Begin);
            return memoryStream;
        }




        public bool IsSubsamplingRequired(string clientData, string mediaId)
        {
            // As in the header overload: every client except "RAM=4" is considered; empty client data never is.
            if (!string.IsNullOrEmpty(clientData) && !clientData.ToUpper().StartsWith("RAM=4"))
            {
                // To improve performance Subsampling is skipped when a subsampled volume is already available.
                if (!string.IsNullOrEmpty(GetSubsampledVolumeHeader(mediaId)))
                    return true;

                // Only an empty header file reaches the return below, because a missing one throws
                // inside GetVolumeHeader.
                string header = GetVolumeHeader(mediaId);
                if (string.IsNullOrEmpty(header)) return false;
                // first extract DimSize String 
                //DimSize = 512 458 91
                string dimensionData = header.Substring(header.IndexOf("DimSize =") + 9).Split('\n')[0];
                // Example: the text after "DimSize =" up to the line end is " 512 458 91".
                // Splitting on runs of non-digits gives "", "512", "458" and "91", and the empty
                // piece fails TryParse. The maximum of 512 is not above the threshold, so the
                // result is false; a dimension of 600 would give true.
                string[] dimensions = Regex.Split(dimensionData, @"\D+");
                int max = 0;
                int n;
                foreach (string c in dimensions)
                {
                    if (int.TryParse(c, out n))
                    {
                        if (n > max) max = n;
                    }
                }
                if (max > _subsamplingThreshold)
                    return true;

            }
            return false;
        }


        /// <summary>
        /// Unlike the string overload, this one takes the counts from a parsed header and does not
        /// look at the cache. A 768 x 768 x 576 volume exceeds 512 and gives true, while a 512 x
        /// 512 x 400 volume gives false.
        /// </summary>
        public bool IsSubsamplingRequired(string clientData, VolumeHeader volumeHeader)
        {
            if (string.IsNullOrEmpty(clientData)) return false;
            if (clientData.ToUpper().StartsWith("RAM=4"))
                return false;

            if (Math.Max(volumeHeader.VoxelCountX, Math.Max(volumeHeader.VoxelCountY, volumeHeader.VoxelCountZ)) > _subsamplingThreshold)
                return true;

            return false;
        }

        public double GetSubsamplingFactor(VolumeHeader volumeHeader)
        {

            // The largest voxel count is divided by 512: a largest count of 768 gives 1.5, and a
            // largest count of 400 gives 0.78125.
            return (double)Math.Max(volumeHeader.VoxelCountX, Math.Max(volumeHeader.VoxelCountY, volumeHeader.VoxelCountZ)) / _subsamplingThreshold;

        }


        /// <summary>
        /// Works on the subsampled subfolder, which must already hold mediaId.raw and mediaId.mhd
        /// saved with the subsampled flag. The program writes .subsampled.mhd and .subsampled.raw
        /// files, which replace the inputs under the original names before the result is
        /// compressed.
        /// </summary>
        public bool SubsampleVolume(string mediaId, double subsamplingFactor)
        {
            string folderPath = Path.Combine(Path.Combine(TempFolder, mediaId), "subsampled");
            string mhdFileName = Path.Combine(folderPath, mediaId + ".mhd");
            string compressedMhdFileName = Path.Combine(folderPath, mediaId + ".subsampled.mhd");
            string rawFileName = Path.Combine(folderPath, mediaId + ".raw");
            string compressedRawFileName = Path.Combine(folderPath, mediaId + ".subsampled.raw");

            if (!File.Exists(rawFileName))
            {
                _Reporter.Error("Missing raw data.");
                return false;
            }

            // ToString uses the current culture, so a factor of 1.5 can come out as "1,5"; the
            // comma is turned into a point before the value goes on the command line.
            string factor = subsamplingFactor.ToString();
            factor = factor.Replace(',', '.');

            ProcessStartInfo processStartInfo = new ProcessStartInfo();
            processStartInfo.CreateNoWindow = true;
            // UseShellExecute must be false for standard output to be redirected.
            processStartInfo.UseShellExecute = false;
            processStartInfo.RedirectStandardOutput = true;
            processStartInfo.WorkingDirectory = Path.GetDirectoryName(_SubsamplingApplication);
            processStartInfo.FileName = _SubsamplingApplication;
            processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // The arguments are the input header, the output header, the factor three times and a
            // fixed last value.
            processStartInfo.Arguments = SecureSpaces(mhdFileName) + " " + SecureSpaces(compressedMhdFileName) + " " + factor + " " + factor + " " + factor + " 0.001";

            try
            {
                using (Process process = Process.Start(processStartInfo))
                {
                    // The output is read to the end, so that a full pipe cannot block the tool.
                    process.StandardOutput.ReadToEnd();
                    // The result files are moved only after the program has exited. If it wrote no
                    // .subsampled files, File.Move throws and the catch block cleans up.
                    process.WaitForExit();
                }
                // move processed data
                File.Delete(mhdFileName);
                File.Delete(rawFileName);
                File.Move(compressedMhdFileName, mhdFileName);
                File.Move(compressedRawFileName, rawFileName);

                // Rewrites any occurrence of mediaId.subsampled.raw in the moved header to
                // mediaId.raw, so the header matches the renamed data file.
                ReplaceInMhdHeader(mhdFileName, mediaId + ".subsampled.raw", mediaId + ".raw");

                // The return value of CompressVolume is not used here, so the true below reports
                // that the subsampling run and the file moves completed.
                CompressVolume(mediaId, true);
            }
            catch (Exception exception)
            {

                _Reporter.Exception("Volume compressor error.", exception);
                // On failure the subsampled .m4v and .raw are deleted, so SaveRawVolume must run
                // again before a retry.
                ClearInterimFiles(mediaId, true, true, true);
                return false;
            }
            return true;
        }


        /// <summary>
        /// In both modes the result comes from GetVolume on the full-resolution folder. It is null
        /// when the raw input is missing or the compressor throws.
        /// </summary>
        public Stream CompressVolume(string mediaId, bool AsSubsampledVolume)
        {
            // mediaId is the name of a subfolder
            string folderPath = Path.Combine(TempFolder, mediaId);
            if (AsSubsampledVolume)
            {
                if (!Directory.Exists(folderPath))
                    Directory.CreateDirectory(folderPath);
                folderPath = Path.Combine(folderPath, "subsampled");

            }

            if (Directory.Exists(folderPath))
            {
                // An existing .m4v is deleted before the run, so IsVolumeCompressed stays false if
                // this run produces no new output.
                ClearInterimFiles(mediaId, true, false, AsSubsampledVolume);   // delete already compressed file
            }
            else
                Directory.CreateDirectory(folderPath);


            string logFile = Path.Combine(folderPath, "compress.log");

            string pathMhdIn = Path.Combine(folderPath, mediaId + ".mhd");
            string pathRawIn = Path.Combine(folderPath, mediaId + ".raw");
            string pathM4vOut = Path.Combine(folderPath, mediaId + ".m4v");

            if (!File.Exists(pathRawIn))
            {
                _Reporter.Error("Missing raw data.");
                return null;
            }

            ProcessStartInfo processStartInfo = new ProcessStartInfo();
            processStartInfo.CreateNoWindow = true;
            processStartInfo.UseShellExecute = false;
            processStartInfo.RedirectStandardOutput = true;
            processStartInfo.WorkingDirectory = Path.GetDirectoryName(_CompressorApplication);
            processStartInfo.FileName = _CompressorApplication;
            processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // The compressor reads mediaId.mhd and gets mediaId.mhd.out as its output argument,
            // together with QualityFactor and the 8-bit flags. GetFileInformation and GetVolume
            // then expect mediaId.m4v in the same folder.
            processStartInfo.Arguments = "--tempDir " + SecureSpaces(folderPath) + " --logFile " + SecureSpaces(logFile) + " " + SecureSpaces(pathMhdIn) + " " + SecureSpaces(pathMhdIn + ".out") + " " + QualityFactor.ToString() + " --useQP --scalingFactor 0 --use8Bit --output8Bit";

            

            try
            {
                using (Process process = Process.Start(processStartInfo))
                {
                    // The output is read to the end, so that a full pipe cannot block the tool.
                    process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                }

                // Sizes are logged before ClearInterimFiles deletes the .raw file, because the
                // ratio needs the length of that file.
                _Reporter.Diagnose(GetFileInformation(pathRawIn, pathM4vOut));

                // Removes the .mkv, .yuv, log and .raw files but keeps the .m4v output.
                ClearInterimFiles(mediaId, false, true, AsSubsampledVolume);

                // The header is changed from MET_USHORT to MET_UCHAR, matching the --use8Bit and
                // --output8Bit flags passed to the compressor.
                UpdateMhdHeader(pathMhdIn);


            }
            catch (Exception exception)
            {

                _Reporter.Exception("Volume compressor error.", exception);
                // A thrown error removes the .m4v and the .raw input as well, so the folder is
                // left without half-written output.
                ClearInterimFiles(mediaId, true, true, AsSubsampledVolume);
                return null;
            }

            // read compressed volume
            return GetVolume(mediaId);
        }



        /// <summary>
        /// Sizes are given in whole kilobytes and the ratio is compressed size over raw size:
        /// 102400 raw bytes and 10240 compressed bytes give "raw 100 kB, compressed 10 kB, ratio:
        /// 0.1".
        /// </summary>
        string GetFileInformation(string rawFileName, string compressedFileName)
        {
            if (!File.Exists(rawFileName)) return "missing rawfile!";
            if (!File.Exists(compressedFileName)) return "missing compressed file!";

            FileInfo rawFileInfo = new FileInfo(rawFileName);
            FileInfo compressedFileInfo = new FileInfo(compressedFileName);

            float compressionRatio = (float)compressedFileInfo.Length / rawFileInfo.Length;

            return string.Format("raw {0} kB, compressed {1} kB, ratio: {2}", rawFileInfo.Length / 1024, compressedFileInfo.Length / 1024, compressionRatio);
        }


        /// <summary>
        /// File.Delete does nothing for a file that does not exist, so each name can be deleted
        /// whether or not an earlier step produced it. The .mkv, .yuv and log files are always
        /// removed, while .m4v and .raw are removed only when their flags are set.
        /// </summary>
        private void ClearInterimFiles(string mediaId, bool includeM4V, bool includeInputFiles, bool IsSubsampledMediaFolder)
        {
            string folderPath = Path.Combine(TempFolder, mediaId);
            if (IsSubsampledMediaFolder)
                folderPath = Path.Combine(folderPath, "subsampled");

            if (Directory.Exists(folderPath))
            {
                File.Delete(Path.Combine(folderPath, mediaId + ".mkv"));
                File.Delete(Path.Combine(folderPath, mediaId + ".yuv"));
                if (includeM4V)
                    File.Delete(Path.Combine(folderPath, mediaId + ".m4v"));
                File.Delete(Path.Combine(folderPath, "compress.log"));
                if (includeInputFiles)
                    File.Delete(Path.Combine(folderPath, mediaId + ".raw"));
            }
        }


        private void UpdateMhdHeader(string mhdFile)
        {
            string header = System.IO.File.ReadAllText(mhdFile).Replace("MET_USHORT", "MET_UCHAR");
            System.IO.File.WriteAllText(mhdFile, header);
        }


        private void ReplaceInMhdHeader(string mhdFile, string oldValue, string newValue)
        {
            string header = System.IO.File.ReadAllText(mhdFile).Replace(oldValue, newValue);
            System.IO.File.WriteAllText(mhdFile, header);
        }

        /// <summary>
        /// Applies the same MET_USHORT to MET_UCHAR change as UpdateMhdHeader, but to a header held
        /// in memory.
        /// </summary>
        public string UpdateMhdHeaderString(string mhdHeader)
        {
            return mhdHeader.Replace("MET_USHORT", "MET_UCHAR");
        }

        /// <summary>
        /// Strips double quotes, then quotes the path only if it contains a space: C:\My Temp\a.mhd
        /// becomes "C:\My Temp\a.mhd", while C:\Temp\a.mhd passes unchanged.
        /// </summary>
        private string SecureSpaces(string path)
        {
            path = path.Replace("\"", string.Empty);
            if (!path.Contains(" "))
                return path;
            return "\"" + path + "\"";
        }

    }
}
