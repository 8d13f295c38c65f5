/*
 * Contract for patient and image data access. Init and Exit bracket its use, list queries fill an
 * XElement passed by reference and return an HTTP status, images and volume data come back as
 * streams, and uploads take a file path or a memory stream.
 */
namespace SIDEXIS_iX_Server
{
	using System.IO;
	using System.Net;
	using System.Xml.Linq;

	public interface ISidexisDatabaseManager
	{
		string State {get;}

		bool Init();

		void Exit();

		/// <summary>
		/// start and count select a page of results, and data is ref so the implementation can
		/// replace the element itself.
		/// </summary>
		HttpStatusCode GetPatients(string user, int start, int count, string value, string searchcriteria, int sort, ref XElement data);

		HttpStatusCode GetImages(string user, string patientID, int start, int count, ref XElement data, bool doCreateThumbnails, int width, int height);

		Stream GetImage(string user, string patientID, string imageId, int height, int width, int quality);

		Stream GetImage(string user, string patientID, string file);

		HttpStatusCode PutImageToPatient(string user, string patientID, string file);

		HttpStatusCode PutImageToPatient(string user, string patientID, MemoryStream file);

		string GetVolumeHeader(string user, string patientID, string imageId, string clientData);

		Stream GetVolumeData(string user, string patientID, string imageId, string clientData);

		HttpStatusCode PutDocumentToPatient(string user, string patientID, MemoryStream file);
	}
}
