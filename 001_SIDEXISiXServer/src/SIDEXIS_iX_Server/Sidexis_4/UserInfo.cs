/*
 * Holds a person's first and last name, used for doctors and technicians in the patient and order
 * types.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Runtime.Serialization.Json;
using System.Drawing.Imaging;

namespace SIDEXIS_iX_Server.Sidexis_4
{
    public class UserInfo
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }

}
