/*
 * Holds a patient record, with the attending doctor as a UserInfo name pair and a URL for the
 * patient's media list. PatientInfoWithCount pairs a list of these records with a separate total.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Runtime.Serialization.Json;
using System.Drawing.Imaging;

namespace SIDEXIS_iX_Server.Sidexis_4
{
    public class PatientInfo
    {
        public Guid Id { get; set; }
        public string CardId { get; set; }
        public bool IsReadOnly { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public Sex Sex { get; set; }
        public DateTime BirthDate { get; set; }
        public DateTime EntryDate { get; set; }
        public string InsuranceNumber { get; set; }
        public DateTime LastMediaDate { get; set; }
        public string Birthplace { get; set; }
        public UserInfo AttendingDoctor { get; set; }
        public string MediaListUrl { get; set; }
    }


    public class PatientInfoWithCount
    {
        /// <summary>
        /// OverallCount is kept apart from Patients, so it need not equal the length of the list.
        /// </summary>
        public long OverallCount { get; set; }
        public List<PatientInfo> Patients { get; set; }

    }
}
