/*
 * Serves the contents of one server folder: XML listings of its subfolders and image files, raw
 * file streams, and sharpened JPEG thumbnails. Path is the folder root, and an empty Path falls
 * back to the current directory. Temp must be set before listing or thumbnail calls, since
 * listings go to Temp and thumbnails to its temp subfolder. Every relative path passes through
 * GetAbsolutePath, which yields null for paths leading outside the root, and the public methods
 * treat null as not found. A thumbnail file stays on disk until DeleteServerFileThumbnail is
 * called with the same file name.
 */
using Common.NET;
using Kaliko.ImageLibrary;
using Kaliko.ImageLibrary.Filters;
using System;
using System.IO;
using System.Xml;
using IOPath = System.IO.Path;

namespace SIDEXIS_iX_Server
{
    class ServerFolder
    {
        private Reporter _Reporter;
        private string _strPath;
        private string _strTemp;
        public ServerFolder()
        {
            _Reporter = Reporter.getInstance();
        }

        public string Path
        {
            get
            {
                return _strPath;
            }
            set
            {
                _strPath = value;
            }
        }

        public string Temp
        {
            get
            {
                return _strTemp;
            }
            set
            {
                _strTemp = value;
            }
        }

        public XmlReader GetContent(string strRelPath)
        {
            XmlNode node;
            int nIDCnt = 0;
            string strRelPathTemp = "";
            // "root" stands for the folder root itself and becomes an empty relative path, while
            // the folder attribute below keeps the name the caller sent.
            if (strRelPath.CompareTo("root") == 0)
                strRelPathTemp = "";
            else
                strRelPathTemp = strRelPath;


            string strAbsFolder = GetAbsolutePath(strRelPathTemp);
            _Reporter.Diagnose("get serverfolder=" + strAbsFolder);
            if (strAbsFolder == null)
                return null;
            XmlDocument docXML = new XmlDocument();
            XmlDeclaration xmldecl = docXML.CreateXmlDeclaration("1.0", "utf-8", null);

            XmlElement files = docXML.CreateElement("FILES");
            docXML.InsertBefore(xmldecl, docXML.DocumentElement);
            XmlNode root = docXML.AppendChild(files);
            AddAttribute("folder", strRelPath, root);

            DirectoryInfo dirInfo = new DirectoryInfo(strAbsFolder);
            // A missing folder still yields a valid document whose FILES element has only its
            // folder attribute.
            if (dirInfo.Exists)
            {
                // Subfolders are listed first and get no id; ids are given only to image files.
                DirectoryInfo[] subDirs = dirInfo.GetDirectories();
                foreach (DirectoryInfo subDir in subDirs)
                {
                    node = AddElement("FILE", "", root);
                    AddAttribute("type", "folder", node);

                    SetElement("Name", subDir.Name, node);
                }

                FileInfo[] fileInfos = dirInfo.GetFiles();
                foreach (FileInfo file in fileInfos)
                {
                    string strExtension = file.Extension.ToUpper();
                    // ToUpper makes the test case-insensitive, so "scan.jpg" and "SCAN.Tif" are
                    // listed but ".jpeg" is not. Ids count only listed images, so a folder holding
                    // a.jpg, notes.txt and b.tif gives ids 0 and 1.
                    if (strExtension.CompareTo(".JPG") == 0 || strExtension.CompareTo(".TIF") == 0 || strExtension.CompareTo(".TIFF") == 0)
                    {
                        node = AddElement("FILE", "", root);
                        AddAttribute("type", "file", node);
                        AddAttribute("id", nIDCnt.ToString(), node);
                        nIDCnt++;
                        SetElement("Name", file.Name, node);
                    }
                }
            }
            // Each call overwrites the same Folders.xml in Temp, and the returned reader keeps
            // that file open until the caller closes it.
            string strOut = IOPath.Combine(_strTemp, "Folders.xml");
            docXML.Save(strOut);
            return XmlReader.Create(strOut);
        }

        public Stream GetServerFile(string strRelPathFilename)
        {
            string strAbsPath = GetAbsolutePath(strRelPathFilename);
            _Reporter.Diagnose("get serverfile=" + strAbsPath);
            // The null case covers paths outside the root; both cases are logged and answered with
            // null, not an exception.
            if(strAbsPath == null || File.Exists(strAbsPath) == false)
            {
                _Reporter.Warning("File not found:" + strAbsPath);
                return null;
            }

            // The caller owns the returned stream and must dispose it.
            return File.OpenRead(strAbsPath);
        }

        public Stream GetServerFileThumbnail(string strRelPathFilename, int nWidth, int nHeight)
        {
            FileStream fileStream = null;
            string strAbsPath = GetAbsolutePath(strRelPathFilename);
            _Reporter.Diagnose("get serverfile thumbnail=" + strAbsPath);
            if (strAbsPath == null || File.Exists(strAbsPath) == false)
            {
                _Reporter.Warning("File not found:" + strAbsPath);
                return null;
            }

            KalikoImage kimg = new KalikoImage(strAbsPath);
            KalikoImage kimgThumb = kimg.GetThumbnailImage(nWidth, nHeight, ThumbnailMethod.Fit); 
            // The source image is released once the thumbnail exists, and the unsharp mask then
            // sharpens only the reduced image.
            kimg.Dispose();
            kimgThumb.ApplyFilter(new UnsharpMaskFilter(1.4, 0.82));
            string strDirTemp = IOPath.Combine(_strTemp, "temp");
            if (Directory.Exists(strDirTemp) == false)
            {
                Directory.CreateDirectory(strDirTemp);
            }

            string strFilename = IOPath.GetFileName(strAbsPath);
            // The thumbnail keeps the source file name, extension included, even though its
            // content is always JPEG at quality 99; DeleteServerFileThumbnail finds it again by
            // that name.
            string strNewFilename = IOPath.Combine(strDirTemp, strFilename);

            // The file is fully written and closed before it is reopened read-only, so the
            // returned stream sees the complete image; the caller must dispose it.
            fileStream = File.Create(strNewFilename);
            kimgThumb.SaveJpg(fileStream, 99);
            fileStream.Flush();
            fileStream.Close();
            kimgThumb.Dispose();
            fileStream = File.OpenRead(strNewFilename);

            return fileStream;
        }

        public void DeleteServerFileThumbnail(string strRelPathFilename)
        {
            _Reporter.Diagnose("delete serverfile thumbnail=" + strRelPathFilename);
            string strDirTemp = IOPath.Combine(_strTemp, "temp");
            if (Directory.Exists(strDirTemp) == false)
            {
                return;
            }
            // Only the file name part is used, matching how GetServerFileThumbnail named the file
            // in Temp\temp.
            string strFilename = IOPath.GetFileName(strRelPathFilename);
            string strNewFilename = IOPath.Combine(strDirTemp, strFilename);
            if(File.Exists(strNewFilename) == false)
            {
                return;
            }

            // A failed delete, for instance while a thumbnail stream is still open, is reported
            // and not rethrown.
            try
            {
                File.Delete(strNewFilename);
            }
            catch (Exception e)
            {
                _Reporter.Exception("delete serverfile thumbnail exception: ", e);
            }
        }

        /// <summary>
        /// The absolute path of a path relative to the server folder, or null when it leads out of it.
        /// </summary>
        private string GetAbsolutePath(string strRelPath)
        {
            // The root always ends in exactly one separator, so the prefix test below cannot match
            // a sibling such as "C:\data2" for root "C:\data".
            string strRoot = IOPath.GetFullPath(string.IsNullOrEmpty(_strPath) ? "." : _strPath).TrimEnd(IOPath.DirectorySeparatorChar) + IOPath.DirectorySeparatorChar;
            string strAbsPath = IOPath.GetFullPath(IOPath.Combine(strRoot, strRelPath));
            // Appending a separator lets the root itself pass. For root "C:\data\", "a\b.jpg"
            // gives "C:\data\a\b.jpg" and is returned, "" gives "C:\data" and is returned, and
            // "..\x" gives "C:\x", which fails the test and yields null.
            return (strAbsPath + IOPath.DirectorySeparatorChar).StartsWith(strRoot, StringComparison.OrdinalIgnoreCase) ? strAbsPath : null;
        }

        public static void Test()
        {
            // Lists the root via "." and one named subfolder; because Temp equals Path here,
            // Folders.xml is written into the listed folder itself.
            string strRelPath = @"C:\Dokumente und Einstellungen\Admin\Eigene Dateien\2011 Kühtai";
            ServerFolder serverFolder = new ServerFolder();
            serverFolder.Path = strRelPath;
            serverFolder.Temp = strRelPath;
            XmlReader reader = serverFolder.GetContent(".");
            reader.Close();
            reader = serverFolder.GetContent("Subfolder 1");
            reader.Close();
        }

        private static XmlNode AddElement(string tagName, string textContent,  XmlNode parent)
        {
                // A null textContent leaves the element without text; the callers here pass "",
                // which sets empty text.
                XmlNode node = parent.OwnerDocument.CreateElement(tagName);
                parent.AppendChild(node);
                if (textContent != null)
                {
                    node.InnerText = textContent;
                }
                return node;           
        }

        private static XmlNode SetElement(string tagName, string textContent, XmlNode parent)
        {
                // Looks only among the parent's direct children and reuses the first match, so
                // repeated calls overwrite one element instead of adding more.
                XmlNode node = parent.SelectSingleNode(tagName);
                if (node == null)
                {
                    return AddElement(tagName, textContent, parent);
                }
                else
                {
                    node.InnerText = textContent;
                    return node;
                }           
        }

        private static XmlNode AddAttribute(string attributeName, string textContent, XmlNode parent)
        {

                XmlAttribute attribute = parent.OwnerDocument.CreateAttribute(attributeName);
                attribute.Value = textContent;
                // Appending a name already present replaces the old attribute, so each attribute
                // name appears once per element.
                parent.Attributes.Append(attribute);
                return attribute;           
        }
    }
}
