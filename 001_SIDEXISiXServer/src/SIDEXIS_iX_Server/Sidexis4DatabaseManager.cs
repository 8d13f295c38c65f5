/*
 * Connects this server's request handlers to a remote image database over REST and turns its
 * answers into XML listings, image streams and volume files. Init must run first: it reads
 * connection and paging settings, parses the installed server version, builds four RestSharp
 * clients (unversioned, v2, v3 and a secure v4 root), probes the server and resets the volume
 * cache. In every later call, the parsed version number and _useSecureConnection decide which
 * client, endpoint path and response shape are used. Listings become PATIENTS and IMAGES elements
 * with paging attributes, and uploads post raw 24-bit pixel rows to an upload URL the server hands
 * back. Volume headers and data go through a VolumeCompressor that caches full and subsampled
 * copies, and image totals are remembered per patient between page requests.
 */
using System;
using System.Text;
using System.Xml.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Net;
using System.Linq;
using System.Globalization;
using System.Net.Security;
using RestSharp;
using RestSharp.Authenticators;


namespace SIDEXIS_iX_Server
{
    /// <summary>
    /// Holds one set of clients and version flags for the whole process; every public call reads
    /// the state Init left behind, so none of them may be used before Init has returned true.
    /// </summary>
    public class Sidexis4DatabaseManager : ISidexisDatabaseManager
    {
        /// <summary>
        /// Shared reporter singleton, fetched in the constructor so that logging works even if Init
        /// fails early.
        /// </summary>
        private Common.NET.Reporter _Reporter = null;
        private bool _isConnected;
        private bool _IsSimulationMode;
        public string State
        {
            // Reflects only the probe done in Init; it is not refreshed when later requests fail.
            get { if (_isConnected) return "3G"; else return "none"; }
        }

        // REST variables
        private string _serverRoot;
        /// <summary>
        /// The three plain roots share host and port and differ only in the version suffix; they
        /// serve servers older than 4.3.
        /// </summary>
        private string _serverRoot2;
        private string _serverRoot3;
        /// <summary>
        /// The v4 root alone uses https and the separate DBSecurePort setting, and is used whenever
        /// _useSecureConnection is true.
        /// </summary>
        private string _serverRoot4;
        /// <summary>
        /// _clientV1 also serves the availability probe and the plain image downloads whenever the
        /// secure connection is off.
        /// </summary>
        private RestSharp.RestClient _clientV1;
        private RestSharp.RestClient _clientV2;
        private RestSharp.RestClient _clientV3;
        private RestSharp.RestClient _clientV4;


        // Patient paging
        int PatientPageSize;
        /// <summary>
        /// Page size for image listings, set from configuration in Init; also used as the per-call
        /// cap on emitted images.
        /// </summary>
        int ThumbnailsPageSize;
        /// <summary>
        /// Overwritten by each GetPatients call with the server's overall count, so it holds the
        /// total of the most recent search only.
        /// </summary>
        int patientMaxItems;
        /// <summary>
        /// Maps a patient ID to its total media count, stored as a string; filled on the first page
        /// so later pages of the same patient reuse the same total.
        /// </summary>
        Dictionary<string, string> imagesMaxItemsDictionary = new Dictionary<string, string>();
        
        /// <summary>
        /// Raw version text from the version XML; GetPatients matches its prefix as text, while all
        /// threshold checks use the parsed number below.
        /// </summary>
        string sidexisVersion;
        /// <summary>
        /// Compared numerically, so 4.12 &lt; 4.13 &lt; 4.2 &lt; 4.3; a version string "4.13" is
        /// therefore treated as older than "4.2".
        /// </summary>
        double _sidexisVersion;
        /// <summary>
        /// Created and cleared in Init; owns the local volume cache used by GetVolumeHeader,
        /// CreateSubsampledVolumeData and GetVolumeData.
        /// </summary>
        SIDEXIS_iX_Server.Sidexis_4.VolumeCompressor _volumeCompressor;
        /// <summary>
        /// Stays false unless Init finds version 4.3 or later; it then routes every request through
        /// _clientV4 with basic authentication.
        /// </summary>
        bool _useSecureConnection = false;


        /// <summary>
        /// Page sizes get defaults of 100 and 50 here, but Init overwrites them from configuration.
        /// </summary>
        public Sidexis4DatabaseManager()
        {
            _Reporter = Common.NET.Reporter.getInstance();
            _isConnected = false;

            PatientPageSize = 100;
            ThumbnailsPageSize = 50;
        }


        /// <summary>
        /// Returns false only when address or port is missing; a failed version read or a failed
        /// probe still returns true, leaving State at "none".
        /// </summary>
        public bool Init()
        {
            string address = System.Configuration.ConfigurationManager.AppSettings.Get("DBAddress");
            string port = System.Configuration.ConfigurationManager.AppSettings.Get("DBPort");
            string secure = System.Configuration.ConfigurationManager.AppSettings.Get("DBSecurePort");
            // Both page-size keys must be present and nonzero: a missing key converts to 0, and
            // GetPatients and GetImages divide start by these values.
            PatientPageSize = Convert.ToInt32 (System.Configuration.ConfigurationManager.AppSettings.Get("PatientsPageSize"));
            ThumbnailsPageSize = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings.Get("ThumbnailsPageSize"));
            // Only address and port are checked; DBSecurePort may be absent, in which case the v4
            // root is built with an empty port.
            if (address == null || port == null)
            {
                _Reporter.Error("Missing SIDEXIS 4 server configuration data.");
                return false;
            }

            // Create REST client
            _serverRoot = string.Format("http://{0}:{1}/evvovik/gbe/817bb19c-95cb-40f3-9501-b7baa1d35cc5", address, port);
            _serverRoot2 = string.Format("http://{0}:{1}/evvovik/gbe/817bb19c-95cb-40f3-9501-b7baa1d35cc5/v2", address, port);
            _serverRoot3 = string.Format("http://{0}:{1}/evvovik/gbe/817bb19c-95cb-40f3-9501-b7baa1d35cc5/v3", address, port);
            _serverRoot4 = string.Format("https://{0}:{1}/evvovik/gbe/817bb19c-95cb-40f3-9501-b7baa1d35cc5/v4", address, secure);
            _clientV1 = new RestClient(_serverRoot);
            _clientV2 = new RestClient(_serverRoot2);
            _clientV3 = new RestClient(_serverRoot3);
            // The clients must exist before IsServerAvailable runs below, because the probe
            // executes through one of them.
            _clientV4 = new RestClient(_serverRoot4);

            // determine sidexis version
            Interop.NGOptMan.OptionsManager optionsManager = new Interop.NGOptMan.OptionsManager();
            // The version information comes as XML from the local options store; an empty string
            // means it could not be read.
            string xmlSidexis = optionsManager.GetOption("SidexisInfo", string.Empty);
            if (xmlSidexis.Length == 0) //--- PVCS-ID: 57995 ---
            {
                // An empty answer shows a message box and logs an error but does not stop Init;
                // parsing below then throws and is caught.
                System.Windows.Forms.MessageBox.Show(Properties.Resources.IDS_ERR_SIDEXIS_CONFIG);
                _Reporter.Error("Could not determine SIDEXIS4 Infos!");
            }
            _Reporter.Diagnose(xmlSidexis);

            try
            {
                // Only the prettyversion attribute of the root element is used; if the attribute
                // is missing, .Value throws and the exception is logged.
                XElement root = XDocument.Parse(xmlSidexis).Root;
                if (root != null)
                {
                    sidexisVersion = root.Attribute("prettyversion").Value;
                }
            }
            catch (Exception ex)
            {
                _Reporter.Exception(ex);
            }
            // Parsing with the invariant culture makes "4.3" read as 4.3 on any locale; if parsing
            // above failed, the null string converts to 0 and the oldest code paths are used.
            _sidexisVersion = Convert.ToDouble(sidexisVersion, CultureInfo.InvariantCulture);
            _Reporter.Information(string.Format("Sidexis {0} found.", _sidexisVersion));
            // Worked thresholds: 4.12 and 4.13 log a limited-features notice, 4.2 keeps the plain
            // clients, and 4.3 or higher switches on the secure v4 client.
            if (_sidexisVersion < 4.2)
            {
                _Reporter.Information("Sidexis installation < 4.2 found. Not all Sidexis iX features supported.");
            }
            else if (_sidexisVersion < 4.3)
            {
                _useSecureConnection = false;
            }
            else
            {
                _Reporter.Information("Using secure connection to Sidexis 4 server.");
                _useSecureConnection = true;
            }

            // The probe must follow the version check, because IsServerAvailable chooses the v4 or
            // v1 client from _useSecureConnection.
            if (IsServerAvailable())
            {
                _Reporter.Information("Connected to SIDEXIS 4 database");
                _isConnected = true;
            }
            else
            {
                _Reporter.Information("No connection to SIDEXIS 4 database");
                _isConnected = false;
            }

            // A missing Simulation key converts to false; when true, the image upload methods
            // return OK without contacting the server.
            _IsSimulationMode = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings.Get("Simulation"));

            _volumeCompressor = new SIDEXIS_iX_Server.Sidexis_4.VolumeCompressor(_Reporter);
            _volumeCompressor.Init();
            // Clearing the cache on every Init means cached volumes from an earlier run are never
            // served after a restart.
            _volumeCompressor.ClearCache();

            return true;
        }
        /// <summary>
        /// No resources are released here; the clients and the cache stay as Init left them.
        /// </summary>
        public void Exit()
        {
        }

        /// <summary>
        /// Builds one paged query from start, count, criteria and sort, sends it through the client
        /// matching the version, and rewrites data as a PATIENTS element; the maxitems total from
        /// the server is stored in patientMaxItems.
        /// </summary>
        public HttpStatusCode GetPatients(string user, int start, int count, string value, string searchcriteria, int sort, ref XElement data)
        {
            string orderBy = "";
            string orderDirection = "asc";

            // always set desc if we are sorting by last treatment date 
            if (sort == 0)
                orderDirection = "desc";

            string searchPattern = string.Empty;

            // Lastname is in the value parameter
            if (searchcriteria.CompareTo("name") == 0)
            {
                searchPattern = value;
                orderBy = "lastName";
            }
                // Sort order is determined by last media (=last treatment date)
            if (searchcriteria.CompareTo("lastobject") == 0)
                orderBy = "dateOfLastMedia";

            
            // Doubles as a countdown that caps how many patients are written to data, even if the
            // server returns more.
            int requestPatientCount = PatientPageSize;
            // Integer division picks the server page: start 250 with page size 100 gives pageIndex
            // 2, so patients 200 to 299 are requested.
            int requestPageIndex = start / PatientPageSize;
            int requestPageSize = requestPatientCount;
            bool doPageAll = false;
            // Special treatment for sidexis 4.2 because loading all patients seems quicker...
            if ((requestPageIndex == 0) && (_sidexisVersion < 4.2))
            {
                // Below version 4.2 the first page is requested with pageSize 0; the countdown
                // below still cuts the output to one page unless count is exactly 999999.
                requestPageSize = 0;
                if (count == 999999)
                    doPageAll = true;
            }
            // Special treatment for sidexis 4.2 end.

            int requestEndIndex = (start + count) / PatientPageSize;

            string request = string.Empty;
            
            // Versions below 4.13 use the older list endpoint; later versions query the patient
            // collection directly.
            if (_sidexisVersion < 4.13)
            {
                request = string.Format("patient/list?pageSize={0}&pageIndex={1}", requestPageSize, requestPageIndex); 
            }
            else
            {
                request = string.Format("patient/?pageSize={0}&pageIndex={1}", requestPageSize, requestPageIndex); 
            }
            
            if (searchPattern.Length > 0)
            {
                // The search text is appended as given, with no escaping.
                request += string.Format("&lastName={0}", searchPattern);
            }
            else if (sidexisVersion.StartsWith("4.12"))
            {
                request += "&firstName=_&searchMode=lax"; // we only want names which have a non-empty firstName
            }

            request += string.Format("&orderBy={0}&orderDirection={1}", orderBy, orderDirection);

            try
            {
                RestRequest restRequest = new RestRequest(request, RestSharp.Method.GET);
                SIDEXIS_iX_Server.Sidexis_4.PatientInfoWithCount _patientInfo = new SIDEXIS_iX_Server.Sidexis_4.PatientInfoWithCount();
                
                // Three response shapes: the secure and 4.13+ servers return a count plus a list,
                // while older servers return a bare list whose length becomes the overall count.
                if (_useSecureConnection)
                {
                    _patientInfo = ExecuteV4<SIDEXIS_iX_Server.Sidexis_4.PatientInfoWithCount>(restRequest);
                }
                else if (_sidexisVersion < 4.13)
                {
                    var patientInfo = ExecuteLegacy<List<SIDEXIS_iX_Server.Sidexis_4.PatientInfo>>(restRequest);
                    _patientInfo.OverallCount = patientInfo.Count;
                    _patientInfo.Patients = patientInfo;
                }
                else
                {
                    _patientInfo = ExecuteLegacy<SIDEXIS_iX_Server.Sidexis_4.PatientInfoWithCount>(restRequest);
                }

                if ((requestPageIndex == 0) && (_sidexisVersion < 4.2))
                {
                    patientMaxItems = (int) _patientInfo.OverallCount;
                }
                else
                {
                    patientMaxItems = (int) _patientInfo.OverallCount;
                }

                // Any earlier content of data is replaced; if the loop below throws, the caller is
                // left with a partly filled PATIENTS element.
                data = new XElement("PATIENTS");
                data.SetAttributeValue("start", start);
                data.SetAttributeValue("count", count);
                // maxitems is the server's total for the whole query, not the number of PATIENT
                // children written.
                data.SetAttributeValue("maxitems", patientMaxItems);
                data.SetAttributeValue("sort", sort);
                data.SetAttributeValue("criteria", searchcriteria);
                data.SetAttributeValue("value", value);

                foreach (Sidexis_4.PatientInfo _patient in _patientInfo.Patients)
                {
                    // With page size 100 the counter reaches 0 after 100 patients; the 101st
                    // drives it to -1 and ends the loop, unless all rows were asked for.
                    requestPatientCount--;
                    if (requestPatientCount < 0 && !doPageAll)
                        break;

                    XElement patient = new XElement("PATIENT");
                    patient.SetAttributeValue("Lastname", _patient.LastName);
                    patient.SetAttributeValue("Firstname", _patient.FirstName);
                    // Birth date uses yyyyMMdd and LastTreat yyyyMMddHHmmss, so both sort
                    // correctly as plain strings.
                    patient.SetAttributeValue("DateOfBirth", _patient.BirthDate.ToString("yyyyMMdd"));
                    patient.SetAttributeValue("LastTreat", _patient.LastMediaDate.ToString("yyyyMMddHHmmss"));
                    patient.SetAttributeValue("IntID", _patient.Id);
                    patient.SetAttributeValue("CardIndexNo", _patient.CardId);
                    // The attending doctor is optional; without one, the PermanentDentist
                    // attribute is simply absent.
                    if (_patient.AttendingDoctor != null)
                    {
                        string attendingDoctor = _patient.AttendingDoctor.FirstName + " " + _patient.AttendingDoctor.LastName;
                        patient.SetAttributeValue("PermanentDentist", attendingDoctor);
                    }
                    patient.SetAttributeValue("Sex", _patient.Sex.ToString());
                    data.Add(patient);
                }

                _Reporter.Diagnose(string.Format("XGDB PATIENTS start={0} count={1} max={2}", start, count, patientMaxItems));
                return HttpStatusCode.OK;
            }
            catch (Exception e)
            {
                // Failures thrown by the Execute wrappers, such as transport or deserialization
                // errors, all become BadRequest here.
                _Reporter.Exception("DB PATIENTS error", e);
                return HttpStatusCode.BadRequest;
            }
        }

        /// <summary>
        /// Fetches a patient's media list, skips the first start entries, writes up to one page of
        /// supported items as IMAGE elements, and reports a total reduced by the unsupported items
        /// it skipped.
        /// </summary>
        public HttpStatusCode GetImages(string user, string patientID, int start, int count, ref XElement data, bool doCreateThumbnails, int width, int height)
        {
            int requestImageCount = ThumbnailsPageSize;
            int requestPageIndex = start / ThumbnailsPageSize;
            // Same paging scheme as patients, but the first page always asks for pageSize 0,
            // whatever the version.
            int requestPageSize = requestImageCount;

            // Counts down the entries to skip locally; the 4.13+ endpoint has no paging parameters
            // and returns the whole list, so skipping happens here.
            int imageIndex = start;

            bool doPageAll = false;
            if (requestPageIndex == 0)
            {
                requestPageSize = 0;
                if (count == 999999)
                    doPageAll = true;
            }

            string request = string.Empty;
            if (_sidexisVersion < 4.13)
            {
                request = string.Format("media/list?patient={0}&pageSize={1}&pageIndex={2}",
                                        patientID, requestPageSize, requestPageIndex);
            }
            else
            {
                // The patient ID is put straight into the path; string.Format has no placeholders
                // to fill here.
                request = string.Format("patient/" + patientID + "/media");
            }

            try
            {
                RestRequest restRequest = new RestRequest(request, RestSharp.Method.GET);
                List<SIDEXIS_iX_Server.Sidexis_4.MediaInfo> _medias;
                if (_useSecureConnection)
                {
                    _medias =
                        ExecuteV4<List<SIDEXIS_iX_Server.Sidexis_4.MediaInfo>>(restRequest);
                }
                else
                {
                    _medias =
                        ExecuteLegacy<List<SIDEXIS_iX_Server.Sidexis_4.MediaInfo>>(restRequest);
                }

                // The total is taken on the first page or whenever the patient is unknown, so
                // later pages report the same total even if media were added meanwhile.
                if (requestPageIndex == 0 || !imagesMaxItemsDictionary.ContainsKey(patientID))
                    imagesMaxItemsDictionary[patientID] = _medias.Count.ToString();

                data = new XElement("IMAGES");
                data.SetAttributeValue("start", start);
                data.SetAttributeValue("count", count);


                // Counts items dropped as unsupported within this call, so the reported total can
                // be reduced.
                int decreasedMaxitemsCounter = 0;

                // The stored string is parsed back to a number so the dropped count can be
                // subtracted at the end.
                long maxItems = Convert.ToInt64(imagesMaxItemsDictionary[patientID]);

                data.SetAttributeValue("maxitems", imagesMaxItemsDictionary[patientID]);
                foreach (SIDEXIS_iX_Server.Sidexis_4.MediaInfo _media in _medias)
                {
                    if (imageIndex > 0)
                    {
                        imageIndex--;
                        continue;
                    }

                    // After ThumbnailsPageSize items the loop stops, unless the caller asked for
                    // everything.
                    if (requestImageCount <= 0 && !doPageAll)
                        break;

                    // The quota is used before the support check, so an unsupported item still
                    // uses one slot of the page even though no IMAGE is written.
                    requestImageCount--;
                    XElement image = new XElement("IMAGE");
                    // Items with no descriptor count as supported; only a descriptor whose logical
                    // name fails IsSupportedMediaType is dropped.
                    if (_media.Descriptor != null && !IsSupportedMediaType(_media.Descriptor.LogicalName))
                    {
                        ++decreasedMaxitemsCounter;
                        continue;
                    }
                    // The ID joins media ID and container hash with '_', the form that GetImage,
                    // GetVolumeHeader and GetVolumeData split back apart.
                    image.SetAttributeValue("IntID", _media.Id.ToString() + "_" + _media.ContainerHash.ToString());
                    image.SetAttributeValue("CreationTime", _media.CreationTimeStamp.ToString("yyyyMMddHHmmss"));
                    if (_media.Descriptor != null)
                    {
                        string logicalName = _media.Descriptor.ClassicTakeType;
                        // For a value longer than two characters, such as "XXYYZZ", type gets "XX"
                        // and regio "ZZ"; a value of exactly two characters goes wholly to regio;
                        // shorter or null values add neither attribute.
                        if (logicalName != null && logicalName.Length >= 2)
                        {
                            string type = string.Empty;
                            string regio = string.Empty;
                            if (logicalName.Length > 2)
                            {
                                type = logicalName.Substring(0, 2);
                                regio = logicalName.Substring(logicalName.Length - 2, 2); 
                            }
                            else
                            {
                                regio = logicalName;
                            }
                            
                            // The Type attribute receives the trailing pair held in regio, and
                            // Regio receives the leading pair held in type.
                            image.SetAttributeValue("Type", regio);
                            image.SetAttributeValue("Regio", type);
                        }
                        // Volume descriptors are reported with the single subtype "Volume"; all
                        // others pass their logical name through unchanged.
                        if (IsVolumeCategory(_media.Descriptor.LogicalName))
                        {
                            image.SetAttributeValue("Subtype", "Volume");
                        }
                        else
                        {
                            image.SetAttributeValue("Subtype", _media.Descriptor.LogicalName);
                        }
                    }
                    if (doCreateThumbnails)
                    {
                        // The file name ends in .jpg after id_hash; the three-argument GetImage
                        // splits on '_' and '.' to recover the two parts.
                        image.SetAttributeValue("file", _media.Id.ToString() + "_" + _media.ContainerHash.ToString() + ".jpg");
                    }
                    image.SetAttributeValue("Name", _media.Name);
                    if (_media.Findings != null && _media.Findings.Any())
                    {
                        // Findings are joined with no separator between them; each description is
                        // followed by its region list only when it has regions.
                        StringBuilder findingText = new StringBuilder();
                        foreach (var finding in _media.Findings)
                        {
                            findingText.Append(finding.Description);
                            string regionText = " Region: ";
                            if (finding.AnatomicRegions != null && finding.AnatomicRegions.Any())
                            {
                                foreach (var region in finding.AnatomicRegions)
                                {
                                    regionText = regionText + region + ",";
                                }
                            }
                            // " Region: " is exactly 9 characters, so this tests whether any
                            // region was added; regions "a" and "b" give " Region: a,b," with the
                            // trailing comma kept.
                            if (regionText.Length > 9)
                            {
                                findingText.Append(regionText);
                            }
                        }
                        image.SetAttributeValue("Diagnosis", findingText.ToString());
                    }

                    data.Add(image);
                }

                // Example: a stored total of 40 with 3 unsupported items dropped in this call
                // reports maxitems 37; unsupported items outside this call's window are not
                // subtracted.
                maxItems = maxItems - decreasedMaxitemsCounter;
                data.SetAttributeValue("maxitems", maxItems);

                // The log line shows the stored, unreduced total rather than the maxitems just
                // written.
                _Reporter.Diagnose(string.Format("XGDB IMAGES start={0} count={1} max={2}", start, count, imagesMaxItemsDictionary[patientID]));
                return HttpStatusCode.OK;
            }
            catch (Exception e)
            {
                _Reporter.Exception("DB PATIENTS error", e);
                return HttpStatusCode.BadRequest;
            }
        }


        /// <summary>
        /// Returns one full image as a stream, or null when the ID lacks two parts, the server
        /// answers with anything but OK, or an exception occurs.
        /// </summary>
        public Stream GetImage(string user,string patientID, string imageId, int height, int width, int quality)
        {
            try
            {
                char[] charSeparators = new char[] { '_' };
                string[] result = imageId.Split(charSeparators, StringSplitOptions.RemoveEmptyEntries);
                // RemoveEmptyEntries means an ID such as "_hash" yields one part and is rejected
                // here.
                if (result.Count() < 2)
                    return null;
                string id = result[0];
                string hash = result[1];
                string format = string.Empty;
                // The format variable is used only in the secure request below; the plain request
                // always asks for jpg.
                if (_useSecureConnection)
                {
                    format = "filteredpng"; 
                }
                else
                {
                    format = "jpg"; 
                }
                string request = string.Empty;
                if (_useSecureConnection)
                {
                    // The secure path addresses media through its patient and keeps the id_hash
                    // form in the path.
                    request = string.Format("patient/" + patientID + "/media/" + id + "_" + hash + "?format=" + format);
                }
                else
                {
                    request = string.Format("media?id={0}&containerHash={1}&format=jpg", id, hash);
                }
                RestRequest restRequest = new RestRequest(request, RestSharp.Method.GET);
                IRestResponse response;
                if (_useSecureConnection)
                {
                    // Requests sent through Execute directly bypass ExecuteV4, so the basic-auth
                    // header has to be added here.
                    SetV4Authorization(restRequest);
                    response = _clientV4.Execute(restRequest);
                }
                else
                {
                    response = _clientV1.Execute(restRequest);
                }

                var statusCode = response.StatusCode;
                if (statusCode != HttpStatusCode.OK)
                {
                    string content = "No content."; 
                    // The response body is logged only when it is non-empty and shorter than 10000
                    // bytes, which keeps large image bodies out of the log.
                    if (response.RawBytes.Length != 0 && response.RawBytes.Length < 10000)
                    {
                        content = response.Content;
                    }
	                string message = string.Format("Could not retrieve image from Sidexis 4 server: {0} Details: {1} Content:{2}", statusCode,request, content);
	                _Reporter.Error(message);
	                return null;
                }

                MemoryStream stream = new MemoryStream(response.RawBytes);
                stream.Seek(0, SeekOrigin.Begin);
                // Secure responses are returned as received, with the PNG bytes the filteredpng
                // format asked for.
                if (_useSecureConnection)
                {
                    return stream;
                }
                // Plain responses are decoded and re-encoded as JPEG into a fresh stream rewound
                // to position 0; the caller owns and must dispose it.
                Image image = Image.FromStream(stream);
                MemoryStream jpegStream = new MemoryStream();
                image.Save(jpegStream, ImageFormat.Jpeg);
                image.Dispose();
                jpegStream.Seek(0, SeekOrigin.Begin);
                return jpegStream;
            }
            catch (Exception e)
            {
                _Reporter.Exception("SIDEXIS 4 IMAGE", e);
                return null;
            }
        }

        /// <summary>
        /// Splits "id_hash" on '_': "12_ab_c" gives id "12" and hash "ab", extra parts are ignored,
        /// and fewer than two non-empty parts return false with id and hash unchanged.
        /// </summary>
        private bool SplitImageID(string imageId, ref string id, ref string hash)
        {
            char[] charSeparators = new char[] { '_' };
            string[] result = imageId.Split(charSeparators, StringSplitOptions.RemoveEmptyEntries);
            if (result.Count() < 2)
                return false;
            id = result[0];
            hash = result[1];
            return true;
        }

        /// <summary>
        /// Fetches the preview image for a thumbnail name made by GetImages; "12_ab.jpg" splits on
        /// '_' and '.' into id "12" and hash "ab", and the ".jpg" part is ignored.
        /// </summary>
        public Stream GetImage(string user, string patientID, string file)
        {
            try
            {
                char[] charSeparators = new char[] { '_', '.' };
                string[] result = file.Split(charSeparators, StringSplitOptions.RemoveEmptyEntries);
                if (result.Count()<2)
                    return null;

                string id = result[0];
                string hash = result[1];
                string request = string.Empty;
                if (_useSecureConnection)
                {
                    request = string.Format("patient/" + patientID + "/media/" + id + "_" + hash + "?format=preview");
                }
                else
                {
                    request = string.Format("media?id={0}&containerHash={1}&format=preview", id, hash);
                }
                RestRequest restRequest = new RestRequest(request, RestSharp.Method.GET);
                MemoryStream stream = new MemoryStream();
                // DownloadData's return value is not used; the body is streamed into this
                // MemoryStream through the writer callback instead.
                restRequest.ResponseWriter = (responseStream) =>
                {
                    responseStream.CopyTo(stream);
                };
                if (_useSecureConnection)
                {
                    SetV4Authorization(restRequest);
                    _clientV4.DownloadData(restRequest);
                }
                else
                {
                    _clientV1.DownloadData(restRequest);
                }
                // The stream is rewound so the caller reads from the first byte.
                stream.Seek(0, SeekOrigin.Begin);
                return stream;
            }
            catch (Exception e)
            {
                _Reporter.Exception("SIDEXIS 4 IMAGE", e);
                return null;
            }
        }

        /// <summary>
        /// Stores an image for a patient on 4.3+ servers in three steps (create an order, create a
        /// raster media record linked to it, upload the pixel rows to the returned URL), and
        /// returns the status of the upload only.
        /// </summary>
        public HttpStatusCode PutImageToPatient(string user, string patientID, MemoryStream file)
        {
            try
            {
                if (_IsSimulationMode)
                {
                    // Simulation copies from the stream's current position to PatientID.jpg in the
                    // user's Pictures folder, overwriting any existing file of that name.
                    FileStream fs = File.Create(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), patientID + ".jpg"));
                    file.CopyTo(fs);
                    fs.Dispose();
                    return HttpStatusCode.OK;
                }

                if (_sidexisVersion < 4.3)
                {
                    // Servers before 4.3 have no order step, so the older single-record flow is
                    // used.
                    return PutImageToPatientOld(user, patientID, file);
                }

                _Reporter.Diagnose($"[PutImageToPatient] Patient: {patientID}");

                // lock bitmap
                using var bmp = new Bitmap(file);
                Rectangle rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
                // Locking as Format24bppRgb converts any input to 3 bytes per pixel stored in
                // B,G,R order, which matches the Bgr24 format declared to the server.
                BitmapData bmpData = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                int width = bmp.Width;
                int height = bmp.Height;
                // Rows are padded to a multiple of 4 bytes: a 3-pixel-wide image has 9 bytes of
                // pixels but a stride of 12.
                int stride = bmpData.Stride;

                // Set new metadata values
                Guid newOrderId = Guid.Empty;

                /* ---------------------------------------------------------
                * 1. Create order
                * --------------------------------------------------------- */
                // Create order info
                var orderCreateInfo = new Sidexis_4.OrderCreateInfo();
                // The patient ID must be a GUID; any other text throws here and ends in
                // BadRequest.
                orderCreateInfo.PatientId = new Guid(patientID);
                orderCreateInfo.DescriptorLogicalName = "Image2D.ColorPhoto";
                orderCreateInfo.ExecutionMode = Sidexis_4.OrderExecutionMode.Manual;

                // REST create order request
                var orderCreateRequest = new RestRequest("order", RestSharp.Method.POST);
                orderCreateRequest.RequestFormat = DataFormat.Json;
                orderCreateRequest.AddBody(orderCreateInfo);

                Sidexis_4.OrderInfo orderInfo;
                if (_useSecureConnection)
                {
                    orderInfo = ExecuteV4<Sidexis_4.OrderInfo>(orderCreateRequest);
                }
                else
                {
                    orderInfo = ExecuteLegacy<Sidexis_4.OrderInfo>(orderCreateRequest);
                }
                
                // The new order's ID links the media record created next to this order.
                newOrderId = orderInfo.Id;

                /* ---------------------------------------------------------
                 * 2. Create media
                 * --------------------------------------------------------- */

                // Create raster image info
                var rasterImageInfo = new {
                                    patientLogicalName = patientID,
                                    bindingLogicalName = "XRay2D.Scan",
                                    descriptorLogicalName = "Image2D.ColorPhoto",
                                    orderId = newOrderId,

                                    shadowCopy = false,
                                    anonymization = false,
                                    additionalSopInstanceUIDs = new[] { "" },
                                    rasterImage = new
                    {
                        sizeX = width,
                        sizeY = height,
                        pixelFormat = Sidexis_4.PixelFormat.Bgr24,
                        stride = stride
                    },
                                    acquisitionInfo = new
                    {
                        acquisitionDateTime = DateTime.Now,
                        deviceType = "SIDEXIS iX via iPad",
                        deviceSoftware = Helper.Helper.SidexisIxServerVersion()
                    },
                                    filmInfo = new
                    {
                        format = "",
                        size = 0
                    }
                };

                // REST create request
                var mediaCreateRequest = new RestRequest("media/rasterImage", Method.POST);
                mediaCreateRequest.RequestFormat = DataFormat.Json;
                mediaCreateRequest.AddBody(rasterImageInfo);

                IRestResponse mediaCreateResponse;
                if (_useSecureConnection)
                {
                    SetV4Authorization(mediaCreateRequest);
                    mediaCreateResponse = _clientV4.Execute(mediaCreateRequest);
                }
                else
                {
                    mediaCreateResponse = _clientV2.Execute(mediaCreateRequest);
                }

                // The create response is read as a flat string dictionary; a non-empty answer
                // without an UploadUrl key throws and ends in BadRequest.
                var json = new RestSharp.Serialization.Json.JsonDeserializer();
                // Create Dictionary json
                var dictionary = json.Deserialize<Dictionary<string, string>>(mediaCreateResponse);

                string url = string.Empty;
                if (dictionary.Count > 0)
                    url = dictionary["UploadUrl"];
                else
                {
                    _Reporter.Diagnose("[PutImageToPatient] Could not retrieve UploadURL from server!");
                    return HttpStatusCode.BadRequest;
                }

                // Only the last path segment of the returned URL is used, resolved against the
                // client's own root; a URL without '/' gives -1 and Substring throws.
                int index = url.LastIndexOf('/');

                /* ---------------------------------------------------------
                 * 3. Upload picture
                 * --------------------------------------------------------- */

                // Upload picture using 
                var uploadImgRequest = new RestRequest("media/rasterImage" + url.Substring(index), Method.POST);

                IntPtr scan0 = bmpData.Scan0;
                // The copied size includes row padding: a 3x2 image with stride 12 sends 24 bytes,
                // matching the declared stride.
                int bytes = bmpData.Stride * bmpData.Height;

                byte[] rgbValues = new byte[bytes];

                // Copy the RGB values into the array.
                Marshal.Copy(scan0, rgbValues, 0, bytes);

                uploadImgRequest.AddHeader("Content-Type", "application/octet-stream");
                uploadImgRequest.AddParameter("application/octet-stream", rgbValues, ParameterType.RequestBody);

                if (_useSecureConnection)
                {
                    SetV4Authorization(uploadImgRequest);
                    mediaCreateResponse = _clientV4.Execute(uploadImgRequest);
                }
                else
                {
                    mediaCreateResponse = _clientV2.Execute(uploadImgRequest);
                }
                // The bitmap stays locked until the upload is done because rgbValues was copied
                // from its locked memory; the using declaration then disposes it.
                bmp.UnlockBits(bmpData);
                return mediaCreateResponse.StatusCode;
            }
            catch (Exception e)
            {
                _Reporter.Exception("[PutImageToPatient] ", e);
                return HttpStatusCode.BadRequest;
            }
        }

        /// <summary>
        /// Pre-4.3 variant: creates one media record with no order, marks it as a shadow copy,
        /// records the user in the comment, and always posts through the v2 client without
        /// authentication.
        /// </summary>
        private HttpStatusCode PutImageToPatientOld(string user, string patientID, MemoryStream file)
        {
            try
            {
                _Reporter.Diagnose($"[PutImageToPatientlegacy] Patient: {patientID}");

                // lock bitmap
                using var bmp = new Bitmap(file);
                Rectangle rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
                BitmapData bmpData = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                int width = bmp.Width;
                int height = bmp.Height;
                int stride = bmpData.Stride;

                // Create raster image info
                var rasterImageInfo = new
                {
                    patientLogicalName = patientID,
                    bindingLogicalName = "XRay2D.Scan",
                    descriptorLogicalName = "Image2D.ColorPhoto",
                    orderId = "",
                    comment = "Sidexis iX, User " + user,

                    shadowCopy = true,
                    anonymization = false,
                    rasterImage = new
                    {
                        sizeX = width,
                        sizeY = height,
                        pixelFormat = "Bgr24",
                        stride = stride,
                    },
                    acquisitionInfo = new
                    {
                        acquisitionDateTime = DateTime.Now,
                        deviceType = "SIDEXIS iX via iPad",
                        deviceSoftware = "",
                        acquisitionUnit = "",
                        enterprisePatientId = "",
                        shadowCopyFrom = "",
                        stationName = "",
                        pixelSpacing = 0.0,
                        resolutionZ = 0,
                        resolution_x = 0,
                        resolution_y = 0,
                        areaPositionX_X1000 = 0,
                        areaPositionY_X1000 = 0,
                        shadowCopyVisibility_X1000 = 0,
                        bitsPerPixel = 0,
                        sidpVersion = "",
                        sidpRevision = 0,
                        deviceData = "",
                        previewUrl = "",
                        thumbnailUrl = ""
                    },
                    filmInfo = new
                    {
                        format = "",
                        size = 0
                    }
                };

                // REST create request
                var mediaCreateRequest = new RestRequest("media/rasterImage", RestSharp.Method.POST);
                mediaCreateRequest.RequestFormat = DataFormat.Json;
                mediaCreateRequest.AddBody(rasterImageInfo);

                // This path never checks the version or the secure flag; the caller only comes
                // here below 4.3, where the secure connection is off.
                IRestResponse mediaCreateResponse = _clientV2.Execute(mediaCreateRequest);
                var json = new RestSharp.Serialization.Json.JsonDeserializer();
                // Create Dictionary json
                var dictionary = json.Deserialize<Dictionary<string, string>>(mediaCreateResponse);

                string url = string.Empty;
                if (dictionary.Count > 0)
                    url = dictionary["UploadUrl"];
                else
                {
                    _Reporter.Diagnose("[PutImageToPatient] Could not retrieve UploadURL from server!");
                    return HttpStatusCode.BadRequest;
                }

                int index = url.LastIndexOf('/');

                /* ---------------------------------------------------------
                 * 3. Upload picture
                 * --------------------------------------------------------- */

                // Upload picture using 
                var uploadImgRequest = new RestRequest("media/rasterImage" + url.Substring(index), Method.POST);


                IntPtr scan0 = bmpData.Scan0;
                int bytes = bmpData.Stride * bmpData.Height;

                byte[] rgbValues = new byte[bytes];

                // Copy the RGB values into the array.
                Marshal.Copy(scan0, rgbValues, 0, bytes);

                uploadImgRequest.AddHeader("Content-Type", "application/octet-stream");
                uploadImgRequest.AddParameter("application/octet-stream", rgbValues, ParameterType.RequestBody);

                mediaCreateResponse = _clientV2.Execute(uploadImgRequest);

                bmp.UnlockBits(bmpData);
                return mediaCreateResponse.StatusCode;
            }
            catch (Exception e)
            {
                _Reporter.Exception("[PutImageToPatient] ", e);
                return HttpStatusCode.BadRequest;
            }
        }

        /// <summary>
        /// Returns a MetaImage (MHD) header text for a volume, taking cached full or subsampled
        /// headers first, otherwise fetching the header, building the text and filling the cache,
        /// possibly downloading and subsampling the volume on the way.
        /// </summary>
        public string GetVolumeHeader(string user, string patientID, string imageId, string clientData)
        {
            string id = string.Empty;
            string hash = string.Empty;
            _Reporter.Diagnose("[GetVolumeHeader]: " + imageId + " Client:" + clientData);
            if (!SplitImageID(imageId, ref id, ref hash))
                return null;

            // A cached full volume answers directly only when this client needs no subsampling; if
            // it needs subsampling and no subsampled copy exists yet, the header is fetched again
            // below.
            if (_volumeCompressor.IsVolumeCompressed(id))
            {
                if (_volumeCompressor.IsSubsamplingRequired(clientData, id))
                {
                    if (_volumeCompressor.IsSubsampledVolumeCompressed(id))
                    {
                        _Reporter.Diagnose("[GetVolumeData]: retieve subsampled cached data");
                        return _volumeCompressor.GetSubsampledVolumeHeader(id);
                    }
                }
                else
                {
                    _Reporter.Diagnose("[GetVolumeHeader]: retrieve cached data.");
                    return _volumeCompressor.GetVolumeHeader(id);
                }
            }

            // Only the media ID is used in this path; the hash is ignored.
            string request = string.Format("media/{0}/header", id);
            SIDEXIS_iX_Server.Sidexis_4.VolumeHeader volumeHeader;
            try
            {
                RestRequest restRequest = new RestRequest(request, RestSharp.Method.GET);
                if (_useSecureConnection)
                {
                    volumeHeader = ExecuteV4<SIDEXIS_iX_Server.Sidexis_4.VolumeHeader>(restRequest);
                }
                else
                {
                    volumeHeader = ExecuteV3<SIDEXIS_iX_Server.Sidexis_4.VolumeHeader>(restRequest);
                }
            }
            catch (Exception e)
            {
                _Reporter.Exception("DB GetVolumeHeader error", e);
                return null;
            }

            // Builds an uncompressed MetaImage header with fixed orientation, identity transform
            // and 0.16 spacing on all axes; only the dimensions and element type come from the
            // server.
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("ObjectType = Image");
            sb.AppendLine("NDims = 3");
            sb.AppendLine("BinaryData = True");
            sb.AppendLine("BinaryDataByteOrderMSB = False");
            sb.AppendLine("CompressedData = False");
            sb.AppendLine("TransformMatrix = 1 0 0 0 1 0 0 0 1");
            sb.AppendLine("Offset = 0 0 0");
            sb.AppendLine("CenterOfRotation = 0 0 0");
            sb.AppendLine("AnatomicalOrientation = RAI");
            sb.AppendLine("ElementSpacing = 0.16 0.16 0.16");
            sb.AppendLine("ElementSize = 0.16 0.16 0.16");
            sb.AppendFormat("DimSize = {0} {1} {2}\n", volumeHeader.VoxelCountX, volumeHeader.VoxelCountY, volumeHeader.VoxelCountZ);
            // Exactly 8 bits per voxel maps to unsigned bytes; any other value is declared as
            // 16-bit unsigned.
            if (volumeHeader.BitsPerVoxel == 8)
            {
                sb.AppendLine("ElementType = MET_UCHAR");
            }
            else
            {
                sb.AppendLine("ElementType = MET_USHORT");
            }
            // The data file name is id.raw, which ties the header to the raw volume cached under
            // the same ID.
            sb.AppendFormat("ElementDataFile = {0}.raw\n", id);

            string mhdHeader = "";
            // save mhd header
            if (_volumeCompressor.IsSubsamplingRequired(clientData, volumeHeader))
            {
                if (_volumeCompressor.IsSubsampledVolumeCompressed(id))
                {
                    _Reporter.Diagnose("[GetVolumeHeader]: retrieve cached subsampled data.");
                    return _volumeCompressor.GetSubsampledVolumeHeader(id);
                }
                else
                {
                    // The header is saved with the subsampled flag before downloading, then the
                    // subsampled header is read back from the compressor;
                    // CreateSubsampledVolumeData's result is not checked.
                    _volumeCompressor.SaveVolumeHeader(id, sb.ToString(), true);
                    var samplingValue = _volumeCompressor.GetSubsamplingFactor(volumeHeader);
                    CreateSubsampledVolumeData(user, patientID, imageId, clientData, samplingValue);
                    mhdHeader = _volumeCompressor.GetSubsampledVolumeHeader(id);
                }
            }
            else
            {
                _volumeCompressor.SaveVolumeHeader(id, sb.ToString(), false);
                // Full-resolution clients get the header text as adjusted by the compressor.
                mhdHeader = _volumeCompressor.UpdateMhdHeaderString(sb.ToString());
            }

            _Reporter.Diagnose("[GetVolumeHeader]: data" + mhdHeader);
            return mhdHeader.ToString();
        }

        /// <summary>
        /// Downloads the full volume, saves it as raw data flagged for subsampling and shrinks it
        /// by SamplingValue; returns true early when a subsampled copy is already cached, and false
        /// on a bad ID or any exception.
        /// </summary>
        private bool CreateSubsampledVolumeData(string user,string patientID, string imageId, string clientData, double SamplingValue)
        {
            try
            {
                string id = string.Empty;
                string hash = string.Empty;
                _Reporter.Diagnose("[CreateSubsampledVolumeData]: " + imageId + " Client:" + clientData);
                if (!SplitImageID(imageId, ref id, ref hash))
                    return false;

                if (_volumeCompressor.IsSubsampledVolumeCompressed(id))
                {
                    _Reporter.Diagnose("[CreateSubsampledVolumeData]: retieve subsampled cached data");
                    return true;
                }

                _Reporter.Diagnose("[CreateSubsampledVolumeData]: retrieve from Sidexis...");
                // The full imageId, including the hash, goes into the path, unlike the header
                // request that uses the ID alone.
                RestRequest restRequest = new RestRequest(string.Format("patient/{0}/media/{1}?format=genericVolume", patientID,imageId), RestSharp.Method.GET);
                MemoryStream stream = new MemoryStream();
                restRequest.ResponseWriter = (responseStream) =>
                {
                    responseStream.CopyTo(stream);
                };
                if (_useSecureConnection)
                {
                    SetV4Authorization(restRequest);
                    _clientV4.DownloadData(restRequest);
                }
                else
                {
                    _clientV3.DownloadData(restRequest);
                }
                stream.Seek(0, SeekOrigin.Begin);

                _Reporter.Diagnose("[CreateSubsampledVolumeData]: ...finished. Start subsampling...");

                // save to local cache
                _volumeCompressor.SaveRawVolume(id, stream, true);
                _volumeCompressor.SubsampleVolume(id,SamplingValue);

                _Reporter.Diagnose("[CreateSubsampledVolumeData]: ...finished");

                return true;
            }
            catch (Exception e)
            {
                _Reporter.Exception("[CreateSubsampledVolumeData]", e);
                return false;
            }
        }

        /// <summary>
        /// Returns volume data from the cache when possible, otherwise downloads the full volume,
        /// caches it as raw data, compresses it and returns the compressed stream; null on a bad ID
        /// or any exception.
        /// </summary>
        public Stream GetVolumeData(string user, string patientID, string imageId, string clientData)
        {
            try
            {
                string id = string.Empty;
                string hash = string.Empty;
                _Reporter.Diagnose("[GetVolumeData]: " + imageId + " Client:" + clientData);
                if (!SplitImageID(imageId, ref id, ref hash))
                    return null;

                // The subsampled copy is checked first, so a client needing subsampling gets the
                // smaller data even when the full volume is also cached.
                if (_volumeCompressor.IsSubsamplingRequired(clientData, id) && _volumeCompressor.IsSubsampledVolumeCompressed(id))
                {
                    _Reporter.Diagnose("[GetVolumeData]: retieve subsampled cached data");
                    return _volumeCompressor.GetSubsampledVolume(id);
                }
                if (_volumeCompressor.IsVolumeCompressed(id))
                {
                    _Reporter.Diagnose("[GetVolumeData]: retieve cached data");
                    return _volumeCompressor.GetVolume(id);
                }
                _Reporter.Diagnose("[GetVolumeData]: retrieve from Sidexis...");
                // The download uses the v3 root on plain connections, because the versioned paths
                // live there.
                RestRequest restRequest = new RestRequest(string.Format("patient/{0}/media/{1}?format=genericVolume", patientID, imageId), RestSharp.Method.GET);
                MemoryStream stream = new MemoryStream();
                restRequest.ResponseWriter = (responseStream) =>
                {
                    responseStream.CopyTo(stream);
                };
                if (_useSecureConnection)
                {
                    SetV4Authorization(restRequest);
                    _clientV4.DownloadData(restRequest);
                }
                else
                {
                    _clientV3.DownloadData(restRequest);
                }
                stream.Seek(0, SeekOrigin.Begin);

                _Reporter.Diagnose("[GetVolumeData]: ...finished. Start compression...");

                // save to local cache
                _volumeCompressor.SaveRawVolume(id, stream, false);
                // compress volume
                Stream outStream = _volumeCompressor.CompressVolume(id,false);

                _Reporter.Diagnose("[GetVolumeData]: ...finished");

                return outStream;
            }
            catch (Exception e)
            {
                _Reporter.Exception("SIDEXIS 4 Volume", e);
                return null;
            }
        }

        /// <summary>
        /// Renders the document to a bitmap through Helper.ConvertPdfium, re-encodes it as JPEG and
        /// stores it with the MemoryStream upload path; the input stream is disposed here, so
        /// callers must not reuse it.
        /// </summary>
        public HttpStatusCode PutDocumentToPatient(string user,string patientID, MemoryStream file)
        {
            try
            {
                var bitmap = SIDEXIS_iX_Server.Helper.Helper.ConvertPdfium(file);

                // save image as jpg
                MemoryStream outfile = new MemoryStream();
                bitmap.Save(outfile, ImageFormat.Jpeg);
                // Rewinding matters because the upload reads the JPEG from the stream's current
                // position.
                outfile.Seek(0, SeekOrigin.Begin);
                file.Dispose();
                bitmap.Dispose();

                return PutImageToPatient(user, patientID, outfile); 
            }
            catch (Exception e)
            {
                _Reporter.Exception("PutDocumentToPatient", e);
                return HttpStatusCode.BadRequest;
            }
        }

        /// <summary>
        /// File-path variant: it reads only the dimensions and stride from the file, then creates
        /// an XRay2D media record and reads the upload URL from the answer.
        /// </summary>
        public HttpStatusCode PutImageToPatient(string user, string patientID, string file)
        {
            if (_IsSimulationMode)
            {
                // In simulation mode the file is never opened.
                return HttpStatusCode.OK;
            }

            // lock bitmap
            using var bmp = new Bitmap(file);
            Rectangle rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            // The lock is held only long enough to read the 24-bit stride, then released at once.
            BitmapData bmpData = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            int width = bmp.Width;
            int height = bmp.Height;
            int stride = bmpData.Stride;
            bmp.UnlockBits(bmpData);

            // Create raster image info
            var rasterImageInfo = new
            {
                patientLogicalName = patientID,
                bindingLogicalName = "XRay2D.Scan",
                descriptorLogicalName = "XRay2D",
                orderId = "",
                comment = "Sidexis iX, User " + user,

                shadowCopy = true,
                anonymization = true,
                rasterImage = new
                {
                    sizeX = width,
                    sizeY = height,
                    pixelFormat = "Bgr24",
                    stride = stride,
                },
                acquisitionInfo = new
                {
                    acquisitionDateTime = DateTime.Now,
                    deviceType = "iPad",
                    deviceSoftware = "",
                    acquisitionUnit = "",
                    enterprisePatientId = "",
                    shadowCopyFrom = "",
                    stationName = "",
                    pixelSpacing = 1.0,
                    resolutionZ = 1,
                    resolution_x = 1,
                    resolution_y = 1,
                    areaPositionX_X1000 = 1,
                    areaPositionY_X1000 = 0,
                    shadowCopyVisibility_X1000 = 0,
                    bitsPerPixel = 0,
                    sidpVersion = "",
                    sidpRevision = 0,
                    deviceData = "",
                    previewUrl = "",
                    thumbnailUrl = ""
                },
                filmInfo = new
                {
                    format = "",
                    size = 0
                }
            };

            try
            {
                // REST create request
                var mediaCreateRequest = new RestRequest("media/rasterImage", RestSharp.Method.POST);
                mediaCreateRequest.RequestFormat = DataFormat.Json;
                mediaCreateRequest.AddBody(rasterImageInfo);

                IRestResponse mediaCreateResponse;

                // The create request is sent to v4 with authentication or to v2, the same split as
                // in the MemoryStream variant.
                if (_useSecureConnection)
                {
                    SetV4Authorization(mediaCreateRequest);
                    mediaCreateResponse = _clientV4.Execute(mediaCreateRequest);
                }
                else
                {
                    mediaCreateResponse = _clientV2.Execute(mediaCreateRequest);
                }

                var json = new RestSharp.Serialization.Json.JsonDeserializer();
                // Create Dictionary json
                var dictionary = json.Deserialize<Dictionary<string, string>>(mediaCreateResponse);

                string url = string.Empty;
                if (dictionary.Count > 0)
                    url = dictionary["UploadUrl"];
                else
                {
                    return HttpStatusCode.BadRequest;
                }

                int index = url.LastIndexOf('/');

                /* ---------------------------------------------------------
                 * 3. Upload Media Data
                 * --------------------------------------------------------- */

                // Upload picture using 
                mediaCreateRequest = new RestRequest("media/rasterImage" + url.Substring(index), RestSharp.Method.POST);

                mediaCreateRequest.AddHeader("Content-Type", "application/octet-stream");
                mediaCreateRequest.AddBody(rasterImageInfo);

                return HttpStatusCode.OK;
            }
            catch (Exception e)
            {
                _Reporter.Exception("PutImageToPatient", e);
                return HttpStatusCode.BadRequest;
            }
        }

        /// <summary>
        /// Sends an empty GET to the root; only a transport-level failure counts as unavailable, so
        /// any HTTP answer, even 401 or 500, counts as available.
        /// </summary>
        private bool IsServerAvailable()
        {
            RestRequest restRequest = new RestRequest(string.Empty, RestSharp.Method.GET);
            IRestResponse response;
            // The secure flag must already be set, so this is only meaningful after Init's version
            // check.
            if (_useSecureConnection)
            {
                SetV4Authorization(restRequest);
                response = _clientV4.Execute(restRequest);
            }
            else
            {
                response = _clientV1.Execute(restRequest);
            }

            if (response.ErrorException != null)
            {
                
                return false;
            }
            return true;
        }

        /// <summary>
        /// Case-insensitive prefix test: "XRay3D.Volume.Part" and "xray3d.mainvolume" both match.
        /// GetImages calls it only after IsSupportedMediaType has rejected null and empty names.
        /// </summary>
        private bool IsVolumeCategory(string givenDescriptor)
        {
            string descriptor = givenDescriptor.ToUpper();
            if (descriptor.StartsWith("XRAY3D.VOLUME") || descriptor.StartsWith("XRAY3D.MAINVOLUME"))
            {
                return true;
            }
            return false;
        }

        #region REST Wrapper methods

        /// <summary>
        /// Picks the plain client by version: below 4.13 uses v1, below 4.2 uses v2, otherwise v3,
        /// so 4.13 goes to v2 and 4.2 to v3.
        /// </summary>
        private T ExecuteLegacy<T>(RestRequest request) where T : new()
        {
            if (_clientV3 == null || _clientV1 == null)
                throw new Exception("No SIDEXIS 4 database connection V3/V1 etsablished");

            IRestResponse<T> response;
            if (_sidexisVersion < 4.13)
            {
                response = _clientV1.Execute<T>(request);
            }
            else if (_sidexisVersion < 4.2)
            {
                response = _clientV2.Execute<T>(request);
            }
            else
            {
                response = _clientV3.Execute<T>(request);
            }

            // Only transport or deserialization errors set ErrorMessage; an HTTP error status
            // without one returns whatever Data holds, possibly a default object.
            if (!string.IsNullOrEmpty(response.ErrorMessage))
            {
                throw new Exception("Error contacting SIDEXIS 4: " + response.ErrorMessage, response.ErrorException);
            }
            return response.Data;
        }

        /// <summary>
        /// Always uses the v3 root whatever the version; GetVolumeHeader uses it for plain
        /// connections.
        /// </summary>
        private T ExecuteV3<T>(RestRequest request) where T : new()
        {
            if (_clientV3 == null)
                throw new Exception("No SIDEXIS 4 database connection V3 etsablished");

            IRestResponse<T> response;

            response = _clientV3.Execute<T>(request);

            if (response.ErrorMessage != null && response.ErrorMessage.Length > 0)
            {
                throw new Exception("Error contacting SIDEXIS 4: " + response.ErrorMessage, response.ErrorException);
            }
            return response.Data;
        }

        /// <summary>
        /// Fetches a fresh token for every call and attaches basic authentication with a fixed user
        /// name before executing on the v4 client.
        /// </summary>
        private T ExecuteV4<T>(RestRequest request) where T : new()
        {
            if (_clientV4 == null)
                throw new Exception("No SIDEXIS 4 database connection V4 established");

            string authorizationKey = Authorization.Sidexis4Authorization.GetAuthToken();
            var authenticator = new HttpBasicAuthenticator("SidexisiX", authorizationKey);
            authenticator.Authenticate(_clientV4, request);

            var response = _clientV4.Execute<T>(request);

            // Same error rule as the plain wrappers: HTTP error statuses alone do not throw.
            if (response.ErrorMessage != null && response.ErrorMessage.Length > 0)
            {
                throw new Exception("Error contacting SIDEXIS 4: " + response.ErrorMessage, response.ErrorException);
            }
            return response.Data;
        }

        /// <summary>
        /// Adds the same basic-auth header for requests sent through Execute or DownloadData
        /// directly; it must run before the request is sent.
        /// </summary>
        private void SetV4Authorization(RestRequest request)
        {
            string authorizationKey = Authorization.Sidexis4Authorization.GetAuthToken();
            var authenticator = new HttpBasicAuthenticator("SidexisiX", authorizationKey);
            authenticator.Authenticate(_clientV4, request);
        }

        /// <summary>
        /// Null or empty names and names starting with "Viewset." or "CADCAM." are unsupported; the
        /// prefix test is case-sensitive, so "viewset.x" passes.
        /// </summary>
        private bool IsSupportedMediaType(string LogicalName)
        {
            if (string.IsNullOrEmpty(LogicalName))
            {
                return false;
            }
            if (LogicalName.StartsWith("Viewset."))
            {
                return false;
            }
            if (LogicalName.StartsWith("CADCAM."))
            {
                return false;
            }
            return true;
        }

        #endregion
    }
}
