/*
 * Data contract for a new patient's request body: an element PATIENT in no namespace, with six
 * string child elements. The DataContractSerializer reads members in the given Order, so an
 * element out of that order is not read and its field stays null. All values, the date of birth
 * included, remain plain strings.
 */
using System.Runtime.Serialization;

namespace SIDEXIS_iX_Server
{
    #region Defined request object for a new patient

    [DataContract(Namespace = "", Name = "PATIENT")]
    public class PatientData
    {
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

        [DataMember(Name = "PERMANENTDENTIST", Order = 6)]
        public string PermanentDentist;
    }

    #endregion
}
