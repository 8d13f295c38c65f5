/*
 * Serves a REST-style web API from one shared service object. A mobile client uses it to read
 * server version data, exchange files with per-user mailboxes and server folders, query patients,
 * images and volume data from the database manager, and upload images, backups and templates.
 * Every operation gets its shared state from static members of MainForm: the user registry _Users
 * (with Mailbox and UserDataFolder), the database manager and the application profile, so these
 * must be set before requests arrive. Per-user operations resolve the user name from the URI with
 * _Users.Find and use UserDataFolder combined with that name as local storage. Failures are
 * signalled by setting the outgoing HTTP status while still returning a value, often null or an
 * empty message. Several returned streams are disposed in OperationCompleted handlers, which run
 * only after the reply has been sent.
 */
using System;
using System.Web;
using System.Web.Routing;
using System.ServiceModel.Activation;
using System.ServiceModel;
using System.Diagnostics.Eventing.Reader;
using System.Security.Policy;
using System.Security.Principal;
using System.ServiceModel.Web;
using System.Windows.Forms;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Drawing;
using System.IO;

namespace SIDEXIS_iX_Server
{
    /// <summary>
    /// InstanceContextMode.Single makes one object of this class serve every request, so nothing
    /// per request may be kept in instance fields; all shared data lives in MainForm's static
    /// members. AspNetCompatibilityRequirementsMode.Allowed lets the service run whether or not the
    /// host enables ASP.NET compatibility.
    /// </summary>
    [ServiceContract()]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]

    public class SidexisService
    {
        /// <summary>
        /// Returns a simple string that means that this service is a SIDEXIS server.
        /// </summary>
        [OperationContract()]
        [WebGet(UriTemplate = @"/")]
        public string GetIdentity()
        {
            return "This is a SIDEXIS iX server.";
        }




        // The Mobile stuff

        #region Commands for Mobile

        /// <summary>
        /// Get version information of the server  
        /// Request: 
        ///   http://localhost/Version
        /// It returns the version of the server and the sidexis serial number installed with the server.
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(UriTemplate = "/Version")]
        public System.Xml.Linq.XElement GetVersion()
        {
            // The serial is read without a null check, so MainForm._Users must already be set when
            // the first request arrives.
            string strSidexisSerial = MainForm._Users.SidexisSerial;
            // "none" is reported when no database manager exists, so a client can tell a missing
            // database apart from any state string the manager reports.
            string strOnlineDBStateString = "none";
            if (MainForm._SidexisDBMan != null)
            {
                strOnlineDBStateString = MainForm._SidexisDBMan.State;  
            }
            // Builds the reply as one <Server> element with six children in fixed order, Version,
            // DownloadURL, SidexisSerial, OnlineDatabase, PatientPageSize and ThumbnailPageSize.
            // The page sizes come from the application profile, so clients can request patient and
            // thumbnail pages of the size the server expects.
            return new System.Xml.Linq.XElement("Server",
                            new System.Xml.Linq.XElement("Version", MainForm._serverVersion),
                            new System.Xml.Linq.XElement("DownloadURL", MainForm._serverDownloadURL),
                            new System.Xml.Linq.XElement("SidexisSerial", strSidexisSerial),
                            new System.Xml.Linq.XElement("OnlineDatabase", strOnlineDBStateString),
                            new System.Xml.Linq.XElement("PatientPageSize", MainForm._appProfile.PatientsPageSize),
                            new System.Xml.Linq.XElement("ThumbnailPageSize", MainForm._appProfile.ThumbnailsPageSize)
                   );
        }

        /// <summary>
        /// Get a mailbox containing the files in transfer
        /// Request:
        ///   http://localhost/<User>/Mailbox/<OrderNo>
        /// </summary>
        /// <param name="orderno">Number of book item</param>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(UriTemplate = "/{user}/Mailbox/{orderno}")]
        public System.ServiceModel.Channels.Message GetMailbox(string user, string orderno)
        {
            // Stays null when the user is unknown or when Read finds nothing, and both cases end
            // in the same 404 reply.
            System.Xml.XmlReader stream = null;
            User selectedUser = MainForm._Users.Find(user);
            if (selectedUser != null)
            {
                string localStorage = System.IO.Path.Combine(MainForm._Users.UserDataFolder, user);   // data folder is only for backup and server folder testing
                string fromSidexisMailslot = selectedUser.FromSidexisMailslot;
                // Read gets the user, the order number, that local folder and the user's own
                // mailslot value, and returns an XmlReader over the mailbox XML or null.
                stream = MainForm._Users.Mailbox.Read(user, orderno, localStorage, fromSidexisMailslot);
            }

            if (stream != null)
            {
                // MessageVersion.None sends the reader's XML as the raw HTTP body with no SOAP
                // envelope; "*" is the catch-all action used for such web messages.
                return System.ServiceModel.Channels.Message.CreateMessage(System.ServiceModel.Channels.MessageVersion.None, "*", stream);
            }
            else
            {
                // The 404 reply is a body-less message, so the client must check the status before
                // parsing any XML.
                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.NotFound;
                return System.ServiceModel.Channels.Message.CreateMessage(System.ServiceModel.Channels.MessageVersion.None, "*");
            }
        }


        /// <summary>
        /// Get a file of the mailbox
        /// Request:
        ///   http://localhost/<User>/Mailbox/File/<Filename>
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(UriTemplate = "/{user}/Mailbox/File/{name}")]
        public System.IO.Stream GetFile(string user, string name)
        {
            System.IO.Stream stream = null;

            // Check if the user exists


            User selectedUser = MainForm._Users.Find(user);
            if (selectedUser != null)
            {
                // Same storage rule as GetMailbox: UserDataFolder joined with the user name.
                string localStorage = System.IO.Path.Combine(MainForm._Users.UserDataFolder, user);   // data folder is only for backup and server folder testing
                stream = MainForm._Users.Mailbox.GetFile(localStorage, name);
            }

            // The content type is set before the null check, so every mailbox file, and even a 404
            // reply, is labelled image/jpeg whatever the file really holds.
            System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.ContentType = "image/jpeg";
            if (stream == null)
            {
                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.NotFound;
            }
            return stream;
        }


        /// <summary>
        /// Delete a file from the mailbox
        /// Request:
        ///   http://localhost/<User>/Mailbox/File/<Filename>
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(UriTemplate = "/{user}/Mailbox/File/{name}" , Method="DELETE")]
         public void DeleteFile(string user, string name)
        {
            User selectedUser = MainForm._Users.Find(user);
            // Starts false so that both an unknown user and a delete that the mailbox reports as
            // failed end in 404.
            bool fileDeleted = false;
            if (selectedUser != null)
            {
                string localStorage = System.IO.Path.Combine(MainForm._Users.UserDataFolder, user);   // data folder is only for backup and server folder testing
                // The mailbox returns whether it removed the named file from the user's local
                // storage; only true keeps the default 200 status.
                fileDeleted = MainForm._Users.Mailbox.DeleteFile(localStorage, name);
            }

            if (fileDeleted == false)
            {
                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.NotFound;
            }
        }

        /// <summary>
        /// Add a new patient to SIDEXIS
        ///   http://localhost/<User>/Mailbox/Patient
        ///   </summary>

        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(UriTemplate = "/{user}/Mailbox/Patient", Method = "POST")]
        public PatientData AddNewPatient(string user, PatientData pat)
        {
            // The mailslot comes from the registry-wide field rather than from a user found by
            // Find. No user lookup happens here, so the request proceeds for any user value in the
            // URI.
            string fromSidexisMailslot = MainForm._Users.m_strToSidexisMailslot;

            // A false result from AddPatient turns the reply into 400; success keeps the default
            // 200.
            if (!MainForm._Users.Mailbox.AddPatient(fromSidexisMailslot, pat))
            {
                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.BadRequest;
            }
            // The deserialized object is returned in both cases, so even a 400 reply carries the
            // posted patient data back to the client.
            return pat;
        }

        /// <summary>
        /// Request SIDEXIS to take a new image
        ///   http://localhost/<User>/Mailbox/TakeNewImage
        ///   </summary>

        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(UriTemplate = "/{user}/Mailbox/TakeNewImage", Method = "POST")]
        public TakeNewImageData TakeNewImage(string user, TakeNewImageData NewImageData)
        {
            string fromSidexisMailslot = MainForm._Users.m_strToSidexisMailslot;

            // Unlike AddPatient, TakeNewImage also receives the user name from the URI, together
            // with the registry-wide mailslot and the posted request data; false gives 400.
            if (!MainForm._Users.Mailbox.TakeNewImage(user, fromSidexisMailslot, NewImageData))
            {
                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.BadRequest;
            }
            // Echoes the posted request object, also when the status was set to 400.
            return NewImageData;
        }

        /// <summary>
        /// Get a list of patients in database
        /// Request:
        ///   http://localhost/<User>/DB/Patients&start=<nr1>&count=<nr2>&criteria=<criteria>&sort=<n>
        /// </summary>
        /// <param name="start">start index (starts with 0)</param>
        /// <param name="count">number of requested items</param>
        /// <param name="criteria">one of the following:
        ///       FirstName - search for first name using the mask <value>
        ///       LastName  - search for last name using the mask <value>
        ///       PatSN     - search for serial number using the mask <value>
        /// </param>
        /// <param name="sort">sort criteria</param>
        /// <param name="value">Mask string for patient property, e.g. Alf*</param>
        /// <returns>Xml list of patients identified with the properties
        ///       (see PatientData)</returns>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(UriTemplate = "/{user}/DB/Patients&start={start}&count={count}&criteria={criteria}&sort={sort}&value={value}")]

        public System.Xml.Linq.XElement GetDBPatientsFiltered(string user, string start, string count, string criteria, string sort, string value)
        {
            // Paging, filtering and sorting are all done by the database manager; this method only
            // converts the URI text and maps the returned status onto the reply.
            ISidexisDatabaseManager dbManager = MainForm._SidexisDBMan;
            // An empty <Patients> element is created first and filled by reference, so the body is
            // well-formed XML even when the manager reports an error.
            System.Xml.Linq.XElement ret = new System.Xml.Linq.XElement("Patients");
            // Convert.ToInt32 parses start, count and sort, and non-numeric text throws
            // FormatException before the database is queried. With start=20 and count=10 the
            // client asks for items 20 to 29 under the documented 0-based indexing. Note that the
            // manager takes value before criteria, the reverse of the URI order.
            System.Net.HttpStatusCode status = dbManager.GetPatients(user, System.Convert.ToInt32(start), System.Convert.ToInt32(count), value, criteria, System.Convert.ToInt32(sort), ref ret);
            // The status is copied only when it differs from OK, so a successful query keeps the
            // default 200.
            if (status != HttpStatusCode.OK) System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = status;
            return ret;
        }



        /// <summary>
        /// Variant without the value segment; the template has no '?', so "&amp;start=" and the
        /// rest are literal path text that the client must send in exactly this form.
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(UriTemplate = "/{user}/DB/Patients&start={start}&count={count}&criteria={criteria}&sort={sort}")]

        public System.Xml.Linq.XElement GetDBPatients(string user, string start, string count, string criteria, string sort)
        {
            // Forwards an empty mask, so how an unfiltered search behaves depends on how
            // GetPatients treats an empty value.
            return GetDBPatientsFiltered(user, start, count, criteria, sort, string.Empty);
        }


        /// <summary>
        /// Get a list of images
        /// Request:
        ///   http://localhost/<User>/DB/<PatientId>/Images?start=<nr1>&count=<nr2>&thumbnails=<>&width=<nn>&height=<>
        /// </summary>
        /// <param name="start">start index (starts with 0)</param>
        /// <param name="count">number of requested items</param>
        /// <param name="thumbnails">Boolean if thumbnails are requested</param>
        /// <param name="width">max width of image or thumbnail in pixels</param>
        /// <param name="height">max height of image or thumbnail in pixels</param>
        /// <returns>Xml list of images belonging to this patient</returns>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(UriTemplate = "/{user}/DB/{patientId}/Images?start={start}&count={count}&thumbnails={thumbnails}&width={width}&height={height}")]


        public System.Xml.Linq.XElement GetDBImages(string user, string patientId, string start, string count, string thumbnails, string width, string height)
        {
            ISidexisDatabaseManager dbManager = MainForm._SidexisDBMan;
            // The root element is named IMAGES and is returned even when the manager fails, with
            // the failure carried only in the status.
            System.Xml.Linq.XElement ret = new System.Xml.Linq.XElement("IMAGES");
            // Convert.ToBoolean accepts only "true" or "false" in any letter case, so thumbnails=1
            // throws FormatException. With thumbnails=true&width=200&height=150 the manager
            // receives true, 200 and 150.
            System.Net.HttpStatusCode status = dbManager.GetImages(user, patientId, System.Convert.ToInt32(start), System.Convert.ToInt32(count), ref ret,
                                                             System.Convert.ToBoolean(thumbnails), System.Convert.ToInt32(width), System.Convert.ToInt32(height));
            if (status != HttpStatusCode.OK) System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = status;
            return ret;
        }

        /// <summary>
        /// Get an image from database server folder
        /// Request:
        ///   http://localhost/<User>/DB/<PatientId>/Image?file=<filepath>
        /// </summary>
        /// <param name="file">File path of the image to receive</param>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(UriTemplate = "/{user}/DB/{patientId}/Image?file={file}")]
        public System.IO.Stream GetDBImageFile(string user, string patientId, string file)
        {
            ISidexisDatabaseManager dbManager = MainForm._SidexisDBMan;
            // This GetImage overload takes the file path exactly as given in the query string,
            // with no lookup through the user registry here.
            System.IO.Stream stream = dbManager.GetImage(user, patientId, file);
            // As with the other image routes, image/jpeg is set before the null check, so a 404
            // reply carries it too.
            System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.ContentType = "image/jpeg";
            if (stream == null)
            {
                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.NotFound;
            }
            return stream;

        }



        /// <summary>
        /// Get an image
        /// Request:
        ///   http://localhost/<User>/DB/<PatientId>/<ImageId>/Image?width=<nn>&height=<nn>&quality=<qual>
        /// </summary>
        /// <param name="maxwidth">Criteria for reducing the size of the returned image; width</param>
        /// <param name="maxheight">Criteria for reducing the size of the returned image; height</param>
        /// <param name="quality">Quality of returned image Percentage: 0..Lesser quality, 100..Best quality</param>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(UriTemplate = "/{user}/DB/{patientId}/{imageId}/Image?width={maxwidth}&height={maxheight}&quality={quality}")]


        public System.IO.Stream GetDBImage(string user, string patientId, string imageId, string maxwidth, string maxheight, string quality)
        {
            ISidexisDatabaseManager dbManager = MainForm._SidexisDBMan;
            // Width, height and quality are parsed with Convert.ToInt32, e.g.
            // width=800&height=600&quality=75 passes 800, 600 and 75; non-numeric text throws
            // FormatException.
            System.IO.Stream fs = dbManager.GetImage(user, patientId, imageId, System.Convert.ToInt32(maxwidth), System.Convert.ToInt32(maxheight), System.Convert.ToInt32(quality));
            System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.ContentType = "image/jpeg";
            if (fs == null)
            {
                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.NotFound;
            }

            // the stream must be closed after being sent.
            System.ServiceModel.OperationContext.Current.OperationCompleted += delegate (object sender, System.EventArgs args)
            {
                if (fs != null) fs.Dispose();
            };

            return fs;

        }

        /// <summary>
        /// Put images or documents of a patient to database folder
        /// Request:
        ///   http://localhost/Upload
        ///       multipart data containing PatientID and the file
        /// </summary>
        /// <param name="imageData">Image or Document</param>

        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(UriTemplate = "/Upload", Method = "POST")]
        public void PutDBImage(System.IO.Stream imageData)
        {
            // The whole request body is handed to the parser; the using block disposes the parser
            // on every path, including the early return for a missing patient ID.
            using (var multi = new MultipartParser(imageData, false))
            {
                // When parsing fails, nothing inside the block runs and the response status is
                // left untouched.
                if (multi.Success)
                {
                    string fileName = multi.Filename;
                    // Takes the first part whose property name contains "PatientID"; this is a
                    // substring match, so a name such as "PatientIDs" would also match.
                    MyContent patinfo = multi.MyContents.Find(item => { return (item.PropertyName.Contains("PatientID")); });
                    if (patinfo == null)
                    {
                        // Returning here still disposes the parser through using, but the
                        // garbage-collection calls after the block are skipped.
                        System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.BadRequest;
                        return;
                    }
                    // Only carriage returns are stripped, e.g. part data "4711\r" becomes "4711";
                    // a trailing '\n' would remain.
                    string patid = patinfo.StringData.Replace("\r", "");
                    // Trace for "scan%201.jpg": UrlDecode gives "scan 1.jpg", GetExtension ".jpg",
                    // ToUpper ".JPG", Replace " JPG", and Trim "JPG". A name without an extension
                    // gives an empty string.
                    string thisFileExtension = System.IO.Path.GetExtension(System.Web.HttpUtility.UrlDecode(fileName)).ToUpper().Replace('.', ' ').Trim();  //JPG or PDF

                    // The uploaded bytes are wrapped in a MemoryStream that is handed to the
                    // database manager and not disposed in this method.
                    System.IO.MemoryStream fs = new System.IO.MemoryStream(multi.FileContents);
                    ISidexisDatabaseManager dbManager = MainForm._SidexisDBMan;
                    // BadRequest is the default, so any extension other than JPG or PDF, e.g. PNG,
                    // ends with a 400 reply.
                    HttpStatusCode status = HttpStatusCode.BadRequest;
                    switch (thisFileExtension)
                    {
                        case "JPG":
                            // The upload URI carries no user segment, so the fixed text "user" is
                            // passed as the user argument.
                            status = dbManager.PutImageToPatient("user", patid, fs);
                            break;
                        case "PDF":
                            status = dbManager.PutDocumentToPatient("user", patid, fs);
                            break;
                    }
                    // The manager's result becomes the reply status as is, whether success or
                    // failure.
                    System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = status;
                }
            }
            // Hint for Garbage Collecter to decrease the memory earlier. 
            System.GC.Collect();
            // Collecting, waiting for finalizers and collecting again lets the second pass reclaim
            // objects whose finalizers ran after the first. This runs after every upload whose
            // multipart data contained a patient ID or failed to parse.
            System.GC.WaitForPendingFinalizers();
            System.GC.Collect();
        }

        /// <summary>
        /// Get volume header 
        /// Request:
        ///   http://localhost/<User>/DB/<PatientId>/<ImageId>/VolumeHeader
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(UriTemplate = "/{user}/DB/{patientId}/{imageId}/VolumeHeader")]

        public System.IO.Stream GetDBVolumeHeader(string user, string patientId, string imageId)
        {
            // A client that sends no client data is treated as if it had sent "RAM=4".
            return GetDBVolumeHeaderWithClientData(user, patientId, imageId, @"RAM=4");

        }


        /// <summary>
        /// Get volume header with information about client clientData
        /// The indiator clientData=["RAM=" <mb>]
        /// Request:
        ///   http://localhost/<User>/DB/<PatientId>/<ImageId>/VolumeHeader/<clientData>
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(UriTemplate = "/{user}/DB/{patientId}/{imageId}/VolumeHeader/{clientData}")]

        public System.IO.Stream GetDBVolumeHeaderWithClientData(string user, string patientId, string imageId, string clientData)
        {
            ISidexisDatabaseManager dbManager = MainForm._SidexisDBMan;
            System.IO.Stream fs = null;

            // In simulation mode every user, patient and image gets the same header file named by
            // WebService.SimulationVolumeHeader, and the database is never consulted.
            if (WebService.IsSimulationMode)
            {
                if (!File.Exists(WebService.SimulationVolumeHeader))
                {
                    System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.NotFound;
                    return null;
                }
                else
                {
                    fs = File.OpenRead(WebService.SimulationVolumeHeader);
                    // The header is served as text/html, both from the simulation file and from
                    // the database path below.
                    System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.ContentType = "text/html";
                    // Disposes the file after the reply has been sent, then forces a collection.
                    System.ServiceModel.OperationContext.Current.OperationCompleted += delegate (object sender, System.EventArgs args)
                    {
                        if (fs != null) fs.Dispose();
                        GC.Collect();
                    };
                    return fs;
                }
            }

            // The manager returns the header as a string; null becomes 204 NoContent rather than
            // 404, so a client can tell a missing header apart from a missing simulation file.
            string volumeHeader = dbManager.GetVolumeHeader(user, patientId, imageId, clientData);
            if (volumeHeader == null)
            {
                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.NoContent;
                return null;
            }
            else
            {
                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.ContentType = "text/html";
                // The string is turned into a readable stream positioned at its start; see
                // GenerateStreamFromString.
                fs = GenerateStreamFromString(volumeHeader);
                System.ServiceModel.OperationContext.Current.OperationCompleted += delegate (object sender, System.EventArgs args)
                {
                    if (fs != null) fs.Dispose();
                    GC.Collect();
                };
                return fs;
            }
        }


        /// <summary>
        /// Get a volume data archive 
        /// Request:
        ///   http://localhost/<User>/DB/<PatientId>/<ImageId>/VolumeData
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(UriTemplate = "/{user}/DB/{patientId}/{imageId}/VolumeData")]

        public System.IO.Stream GetDBVolumeData(string user, string patientId, string imageId )
        {
            // Same default client data as the header route, "RAM=4".
            return GetDBVolumeDataWithClientData(user, patientId, imageId, @"RAM=4");
        }

        /// <summary>
        /// Get a volume data archive with information about client clientData
        /// The indiator clientData=["RAM=" <mb>]
        /// Request:
        ///   http://localhost/<User>/DB/<PatientId>/<ImageId>/VolumeData/<clientData>
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(UriTemplate = "/{user}/DB/{patientId}/{imageId}/VolumeData/{clientData}")]

        public System.IO.Stream GetDBVolumeDataWithClientData(string user, string patientId, string imageId, string clientData )
        {
            System.IO.Stream fs = null;

            if (WebService.IsSimulationMode)
            {
                if (!File.Exists(WebService.SimulationVolumeData))
                {
                    System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.NotFound;
                    return null;
                }
                else
                {
                    // Unlike the header route, no content type is set for volume data in either
                    // branch.
                    fs = File.OpenRead(WebService.SimulationVolumeData);
                    // dispose after sending data
                    System.ServiceModel.OperationContext.Current.OperationCompleted += delegate (object sender, System.EventArgs args)
                    {
                        if (fs != null) fs.Dispose();
                        GC.Collect();
                    };

                    return fs;
                }
            }

            ISidexisDatabaseManager dbManager = MainForm._SidexisDBMan;
            // The manager returns the archive as a stream; null becomes 204 NoContent.
            fs = dbManager.GetVolumeData(user, patientId, imageId, clientData);
            if (fs == null)
            {
                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.NoContent;
                return null;
            }
            // dispose after sending data
            System.ServiceModel.OperationContext.Current.OperationCompleted += delegate (object sender, System.EventArgs args)
            {
                if (fs != null) fs.Dispose();
                GC.Collect();
            };
            return fs;
        }


        /// <summary>
        /// Get a list of files of a folder.
        /// Request:
        ///   http://localhost/<User>/Serverfolder/<path>
        /// </summary>
        /// <param name="path">Folder inside (virtual) serverfolder</param>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(UriTemplate = "/{user}/Serverfolder/{*path}")]
        public System.ServiceModel.Channels.Message GetServerFolderContent(string user, string path)
        {
            System.Xml.XmlReader stream = null;
            User selectedUser = MainForm._Users.Find(user);
            if (selectedUser != null)
            {
                string localStorage = System.IO.Path.Combine(MainForm._Users.UserDataFolder, user);   // data folder is only for backup and server folder testing
                // A new ServerFolder is built per request from the user's server folder path, with
                // the user's local storage as Temp; nothing is shared between requests.
                ServerFolder sf = new ServerFolder() { Path = selectedUser.ServerFolder, Temp = localStorage};    // The user corresponding database server folder
                // The wildcard {*path} captures the rest of the URI including slashes, e.g.
                // /user1/Serverfolder/a/b gives path "a/b".
                stream = sf.GetContent(path);
            }

            if (stream != null)
            {
                // Same raw-XML message form as GetMailbox: no SOAP envelope and the "*" action.
                return System.ServiceModel.Channels.Message.CreateMessage(System.ServiceModel.Channels.MessageVersion.None, "*", stream);
            }
            else
            {
                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.NotFound;
                return System.ServiceModel.Channels.Message.CreateMessage(System.ServiceModel.Channels.MessageVersion.None, "*");
            }
        }
        
        /// <summary>
        /// Get a file of the server folder
        /// Request:
        ///   http://localhost/<User>/Serverfile/<path>
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(UriTemplate = "/{user}/Serverfile/{*fullpath}")]

        public System.IO.Stream GetServerFile(string user, string fullpath)
        {
            System.IO.Stream stream = null;
            User selectedUser = MainForm._Users.Find(user);
            if (selectedUser != null)
            {
                string localStorage = System.IO.Path.Combine(MainForm._Users.UserDataFolder, user);   // data folder is only for backup and server folder testing
                ServerFolder sf = new ServerFolder() { Path = selectedUser.ServerFolder, Temp = localStorage };    // The user corresponding database server folder
                stream = sf.GetServerFile(fullpath);
            }

            // Every server file is labelled image/jpeg, including 404 replies.
            System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.ContentType = "image/jpeg";
            if (stream == null)
            {
                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.NotFound;
            }
            return stream;
        }

        /// <summary>
        /// Get a thumbnail of a file of the server folder
        /// Request:
        ///   http://localhost/<User>/Serverfile/<path>?width={width}&height={height}
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(UriTemplate = "/{user}/Serverfile/{*fullpath}?width={width}&height={height}")]

        public System.IO.Stream GetServerFileThumbnail(string user, string fullpath, int width, int height)
        {
            // Width and height are typed int, so WCF converts the query values itself and a
            // non-integer value fails before this method runs.
            System.IO.Stream stream = null;
            User selectedUser = MainForm._Users.Find(user);
            if (selectedUser != null)
            {
                string localStorage = System.IO.Path.Combine(MainForm._Users.UserDataFolder, user);   // data folder is only for backup and server folder testing
                ServerFolder sf = new ServerFolder() { Path = selectedUser.ServerFolder, Temp = localStorage };    // The user corresponding database server folder
                // The thumbnail is produced by ServerFolder from the captured path and the
                // requested width and height.
                stream = sf.GetServerFileThumbnail(fullpath, width,height);

            }

            System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.ContentType = "image/jpeg";
            if (stream == null)
            {
                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.NotFound;
            }
            return stream;
        }

        /// <summary>
        /// Delete a file from the database 
        /// Request:
        ///   http://localhost/<User>/Serverfile/<Pfad>
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(UriTemplate = "/{user}/Serverfile/{*fullpath}", Method = "DELETE")]
        public void DeleteServerFileThumbnail(string user, string fullpath)
        {
            User selectedUser = MainForm._Users.Find(user);
            bool fileDeleted = false;
            if (selectedUser != null)
            {
                string localStorage = System.IO.Path.Combine(MainForm._Users.UserDataFolder, user);   // data folder is only for backup and server folder testing
                // Only an unknown user yields 404; for a known user the flag is set before the
                // delete, so the outcome of DeleteServerFileThumbnail does not change the status.
                fileDeleted = true;
                ServerFolder sf = new ServerFolder() { Path = selectedUser.ServerFolder, Temp = localStorage };    // The user corresponding database server folder
                sf.DeleteServerFileThumbnail(fullpath);
            }

            if (fileDeleted == false)
            {
                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.NotFound;
            }
        }


        /// <summary>
        /// Backup a backup archive
        /// Request:
        ///   http://localhost/Backup
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(UriTemplate = "/Backup", Method = "POST")]
        public void Backup(System.IO.Stream fileData)
        {
            using (MultipartParser parser = new MultipartParser(fileData,true))
            {
                if ( parser != null && parser.Success )
                {
                    string fileName = parser.Filename;
                    // The multipart file name is URL-decoded before use, e.g. "backup%201.zip"
                    // becomes "backup 1.zip".
                    fileName = HttpUtility.UrlDecode(fileName);
                    BackupFolder bf = new BackupFolder();
                    // BackupFolder stores the uploaded bytes under that name; a false result
                    // becomes 409 Conflict.
                    bool success = bf.Backup(fileName, parser.FileContents);
                    if (!success)
                    {
                        System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.Conflict;
                    }
                }
            }
            // Forces a collection after each backup upload, whatever the parse result.
            GC.Collect();
        }

        /// <summary>
        /// Get a backup archive
        /// Request:
        ///   http://localhost/Restore/<filename>
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(UriTemplate = "/Restore/{filename}")]
        public System.IO.Stream Restore(string filename)
        {
            BackupFolder bf = new BackupFolder();
            // BackupFolder looks up the archive by the name taken from the URI and returns a
            // stream or null.
            System.IO.Stream fs = bf.Restore(filename);
            // The disposal handler is registered before the null check; its own null test covers
            // the 404 case.
            System.ServiceModel.OperationContext.Current.OperationCompleted += delegate (object sender, System.EventArgs args)
            { if (fs != null) fs.Dispose(); GC.Collect(); };

            if (fs == null)
            {
                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.NotFound;
            }
            return fs;
        }

        /// <summary>
        /// Get a template file from the server folder
        /// Request:
        ///   http://localhost/Template/<filename>
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(UriTemplate = "/Template/{filename}")]
        public System.IO.Stream GetTemplateFile(string filename)
        {
            SIDEXIS_iX_Server.Templates.TemplateManager tm = new SIDEXIS_iX_Server.Templates.TemplateManager();
            // TemplateManager looks up the named template and returns a stream or null, which
            // becomes 404.
            System.IO.Stream fs = tm.Get(filename);
            System.ServiceModel.OperationContext.Current.OperationCompleted += delegate (object sender, System.EventArgs args)
            { if (fs != null) fs.Dispose(); GC.Collect(); };

            if (fs == null)
            {
                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.NotFound;
            }
            return fs;
        }

        /// <summary>
        /// Get the list of templates in the system
        /// Request:
        ///   http://localhost/Template
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(UriTemplate = "/Template")]
        public System.ServiceModel.Channels.Message GetTemplateFiles()
        {
            SIDEXIS_iX_Server.Templates.TemplateManager tm = new SIDEXIS_iX_Server.Templates.TemplateManager();
            // TemplateManager lists the templates as XML; null becomes a body-less 404 message.
            System.Xml.XmlReader stream = tm.GetContent();

            if (stream != null)
            {
                return System.ServiceModel.Channels.Message.CreateMessage(System.ServiceModel.Channels.MessageVersion.None, "*", stream);
            }
            else
            {
                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.NotFound;
                return System.ServiceModel.Channels.Message.CreateMessage(System.ServiceModel.Channels.MessageVersion.None, "*");
            }

        }

        /// <summary>
        /// Upload a template file to the server folder
        /// Request:
        ///   http://localhost/Template
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(UriTemplate = "/Template", Method = "POST")]
        public void PostTemplateFile(System.IO.Stream fileData)
        {
            using (MultipartParser parser = new MultipartParser(fileData, true))
            {
                if (parser != null && parser.Success)
                {
                    string fileName = parser.Filename;
                    // As with backups, the file name is URL-decoded before the template is stored.
                    fileName = HttpUtility.UrlDecode(fileName);
                    SIDEXIS_iX_Server.Templates.TemplateManager tm = new SIDEXIS_iX_Server.Templates.TemplateManager();
                    // A false result from Add becomes 409 Conflict; a failed parse leaves the
                    // status untouched.
                    bool success = tm.Add(fileName, parser.FileContents);
                    if (!success)
                    {
                        System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.Conflict;
                    }
                }
            }
            GC.Collect();
        }

        /// <summary>
        /// Delete a template file from the server folder
        /// Request:
        ///   http://localhost/Template/<filename>
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(UriTemplate="/Template/{filename}", Method = "DELETE" )]
        public void DeleteTemplateFile(string filename)
        {
            SIDEXIS_iX_Server.Templates.TemplateManager tm = new SIDEXIS_iX_Server.Templates.TemplateManager();
            // No status is set here, so the reply carries the default status whatever Remove does.
            tm.Remove(filename);
        }
        #endregion

        #region private methods
        /// <summary>
        /// The StreamWriter is flushed but not disposed, because disposing it would also close the
        /// MemoryStream that is returned. StreamWriter(Stream) writes UTF-8 without a byte-order
        /// mark.
        /// </summary>
        private System.IO.Stream GenerateStreamFromString(string s)
        {
            System.IO.MemoryStream stream = new System.IO.MemoryStream();
            System.IO.StreamWriter writer = new System.IO.StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            // Rewinding to 0 is needed, since after writing the position is at the end and the
            // reply body would otherwise be empty.
            stream.Position = 0;
            return stream;
        }

        #endregion


        /// <summary>
        /// Calls Exit on the mailbox held by MainForm._Users, which every operation shares, so it
        /// acts on the mailbox for all users rather than on state of this instance.
        /// </summary>
        public void Dispose(  )
        {
            MainForm._Users.Mailbox.Exit();
        }

    }



}
