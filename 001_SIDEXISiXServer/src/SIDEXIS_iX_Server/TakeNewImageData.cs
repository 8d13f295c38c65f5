/*
 * Request body for a new image of a known patient, read by the DataContract serializer from a
 * TAKENEWIMAGE element in the empty namespace. SLIDAMailbox.TakeNewImage passes it on to
 * SLIDAFile.NewImageOrder.
 */
using System.Runtime.Serialization;

namespace SIDEXIS_iX_Server
{
    #region Defined request object for a new image

    [DataContract(Namespace = "", Name = "TAKENEWIMAGE")]
    public class TakeNewImageData
    { 
        /// <summary>
        /// Order values fix the sequence in which elements are written and expected; all fields are
        /// strings, so dates are not validated here.
        /// </summary>
        [DataMember(Name = "NAME", Order = 1)] 
        public string Name;
        
        [DataMember(Name = "FIRSTNAME", Order = 2)] 
        public string FirstName;
        
        [DataMember(Name = "DATEOFBIRTH", Order = 3)] 
        public string DateOfBirth;

        [DataMember(Name = "EXTCARDINDEX", Order = 4)]
        public string ExtCardIndex;
        
        [DataMember(Name = "SEX", Order = 5)]
        public string Sex;

        /// <summary>
        /// Clients must send the element name exactly as PREGNACY to fill Pregnancy.
        /// </summary>
        [DataMember(Name = "PREGNACY", Order = 6)]
        public string Pregnancy;

        [DataMember(Name = "ORDERNO", Order = 7)]
        public string OrderNo;

        [DataMember(Name = "TYPE", Order = 8)] 
        public string ImageType;

        [DataMember(Name = "REASON", Order = 9)] 
        public string Reason;

    }

    #endregion
}
