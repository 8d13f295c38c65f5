/*
 * Holds two page sizes, one for patient lists and one for thumbnails, set by the constructor and
 * changeable afterwards through the public setters.
 */
namespace SIDEXIS_iX_Server.Profiles
{
    public class AppProfile
    {
        public int PatientsPageSize { get; set; }
        public int ThumbnailsPageSize { get; set; }
        
        public AppProfile(int patPageSize, int thumbsPageSize)
        {
            PatientsPageSize = patPageSize;
            ThumbnailsPageSize = thumbsPageSize;
        }
    }
}
