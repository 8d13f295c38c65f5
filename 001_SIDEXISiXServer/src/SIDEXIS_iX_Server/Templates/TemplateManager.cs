/*
 * Manages a folder of template files that sits next to the configured configuration file. The
 * constructor fixes and creates the folder, GetContent lists its files as XML, and Get, Add and
 * Remove read, overwrite and delete single files. Each file name from a caller passes through
 * ResolveTemplateFile, which keeps the resulting path inside the folder. Errors are logged through
 * the shared Reporter and turned into a null, false or silent return instead of being thrown.
 */
using System;
using System.Linq;
using System.IO;
using System.Xml;
using System.Configuration;
using Common.NET;

namespace SIDEXIS_iX_Server.Templates
{
    public class TemplateManager
    {
        Reporter _Reporter;
        public string TemplatePath { get; set; }

        /// <summary>
        /// TemplatePath becomes a "templates" subfolder of the configuration file's folder. If the
        /// setting is missing, Path.Combine throws, the exception is only logged and TemplatePath
        /// stays null, so the later methods log their own errors and return null or false.
        /// </summary>
        public TemplateManager()
        {
            _Reporter = Reporter.getInstance();
            try
            {
                string config = ConfigurationManager.AppSettings.Get("ConfigurationFile");
                TemplatePath = Path.GetDirectoryName(config);
                TemplatePath = Path.Combine(TemplatePath, "templates");
                if (!Directory.Exists(TemplatePath))
                    Directory.CreateDirectory(TemplatePath);
            }
            catch(Exception ex)
            {
                _Reporter.Exception(ex);
            }
        }

        /// <summary>
        /// Builds a FILES root element with a folder attribute, plus one FILE element per file
        /// holding type "file", an id counting from 0 in GetFiles order, and a Name child. A
        /// missing folder yields the root element alone.
        /// </summary>
        public XmlReader GetContent()
        {
            try
            {
                _Reporter.Diagnose("get templates=" + TemplatePath);
                XmlDocument xmlDocument = new XmlDocument();
                XmlDeclaration xmldecl = xmlDocument.CreateXmlDeclaration("1.0", "utf-8", null);
                XmlElement mainNode = xmlDocument.CreateElement("FILES");
                xmlDocument.InsertBefore(xmldecl, xmlDocument.DocumentElement);
                XmlNode rootNode = xmlDocument.AppendChild(mainNode);
                AddAttribute("folder", TemplatePath, rootNode);

                DirectoryInfo di = new DirectoryInfo(TemplatePath);
                if (di.Exists)
                {
                    int id = 0;
                    XmlNode xmlNode;
                    foreach (FileInfo file in di.GetFiles())
                    {
                        xmlNode = AddElement("FILE", "", rootNode);
                        AddAttribute("type", "file", xmlNode);
                        AddAttribute("id", id.ToString(), xmlNode);
                        ++id;
                        // SetElement finds no Name child on the freshly created FILE node, so it
                        // always appends a new one here.
                        SetElement("Name", file.Name, xmlNode);
                    }
                }

                // The document is saved to memory and rewound, so the returned reader starts at
                // the beginning of the document.
                MemoryStream ms = new MemoryStream();
                xmlDocument.Save(ms);
                ms.Seek(0, SeekOrigin.Begin);
                return XmlReader.Create(ms);
            }
            catch (Exception ex)
            {
                _Reporter.Exception("Get templates content", ex);
                return null;
            }
        }

        public Stream Get(string filename)
        {
            try
            {
                string filepath = ResolveTemplateFile(filename);
                _Reporter.Diagnose("Get template " + filename);
                if (!File.Exists(filepath))
                {
                    _Reporter.Warning("File not found:" + filepath);
                    return null;
                }

                // The open stream goes to the caller, who must dispose it to release the file.
                return File.OpenRead(filepath);
            }
            catch (Exception ex)
            {
                _Reporter.Exception("Get template: " + filename, ex);
                return null;
            }
        }

        public bool Add(string filename, byte[] filedata)
        {

            try {
                _Reporter.Diagnose("Add template: " + filename);
                string filepath = ResolveTemplateFile(filename);
                // An existing file of the same name is deleted first, so Add replaces a template.
                // A null filedata throws and ends in false.
                if (File.Exists(filepath))
                {
                    File.Delete(filepath);
                }

                using (var fs = File.Create(filepath))
                {
                    fs.Write(filedata, 0, filedata.Length);
                    fs.Close();
                }
                return true;
            }
            catch(Exception ex)
            {
                _Reporter.Exception("Add template: " + filename, ex);
                return false;
            }

        }


        public void Remove(string filename)
        {
            try
            {
                string filepath = ResolveTemplateFile(filename);
                if (File.Exists(filepath))
                {
                    _Reporter.Diagnose("Remove template: " + filename);
                    File.Delete(filepath);
                }
            }
            catch (Exception ex)
            {
                _Reporter.Exception("Remove template: " + filename, ex);
            }
        }




        /// <summary>
        /// Rejects names that leave the folder: "..\x.txt" resolves above TemplatePath and throws,
        /// and the callers' catch blocks turn that into null, false or a logged no-op. The appended
        /// separator makes the prefix test stop at a folder boundary, so a sibling folder such as
        /// templates2 does not count as inside templates; the comparison ignores case.
        /// </summary>
        private string ResolveTemplateFile(string filename)
        {
            string basePath = Path.GetFullPath(TemplatePath);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(basePath, filename));
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Template file name is outside the template folder: " + filename);
            return fullPath;
        }

        /// <summary>
        /// Text is set as InnerText, so markup characters in it are escaped.
        /// </summary>
        private static XmlNode AddElement(string tagName, string textContent, XmlNode parent)
        {
            XmlNode node = parent.OwnerDocument.CreateElement(tagName);
            parent.AppendChild(node);
            if (textContent != null)
                node.InnerText = textContent;
            return node;
        }

        private static XmlNode SetElement(string tagName, string textContent, XmlNode parent)
        {
            XmlNode node = parent.SelectSingleNode(tagName);
            if (node == null)
                return AddElement(tagName, textContent, parent);

            node.InnerText = textContent;
            return node;
        }

        private static XmlNode AddAttribute(string attributeName, string textContent, XmlNode parent)
        {
            // The attribute is created through the parent's owner document, because a node can
            // only be attached within the document that created it.
            XmlAttribute attribute = parent.OwnerDocument.CreateAttribute(attributeName);
            attribute.Value = textContent;
            parent.Attributes.Append(attribute);
            return attribute;
        }

    }
}
