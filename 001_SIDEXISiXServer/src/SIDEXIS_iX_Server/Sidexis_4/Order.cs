/*
 * Defines the data kept for a patient order. OrderCreateInfo names the patient and descriptor for
 * a new order, and OrderInfo is the full record with patient, media descriptor, state and staff.
 * OrderUpdateInfo carries changes, together with an OrderPatientSnapshot of the patient.
 * ExecutionMode is nullable in the create and update types but not in OrderInfo, so those two can
 * leave it unset while a full record always holds a value.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Runtime.Serialization.Json;
using System.Drawing.Imaging;

namespace SIDEXIS_iX_Server.Sidexis_4
{
        public class OrderCreateInfo
        {
            public Guid PatientId { get; set; }
            public string DescriptorLogicalName { get; set; }
            public OrderExecutionMode? ExecutionMode { get; set; }
        }

        public class OrderInfo
        {
            public Guid Id { get; set; }
            public string RequestingStation { get; set; }
            public DateTime CreationTimeStamp { get; set; }
            public PatientInfo Patient { get; set; }
            /// <summary>
            /// OrderMediaType reuses DescriptorInfo from MediaInfo.cs, which holds a logical name
            /// and a take type.
            /// </summary>
            public DescriptorInfo OrderMediaType { get; set; }
            public OrderState State { get; set; }
            public long ExternalOrderId { get; set; }
            public string ExternalAccessionNumber { get; set; }
            /// <summary>
            /// Staff are stored only by name here, while OrderUpdateInfo refers to the same two
            /// roles by Guid.
            /// </summary>
            public UserInfo IndicatingDoctor { get; set; }
            public UserInfo RadiologyTech { get; set; }
            public List<string> AnatomicRegions { get; set; }
            public string Reason { get; set; }
            /// <summary>
            /// <para>The mode in which to execute an order.</para>
            /// <para>See <see cref="OrderExecutionMode"/></para>
        /// </summary>
        public OrderExecutionMode ExecutionMode { get; set; }
    public ScanMode ScanMode { get; set; }
    }
        public class OrderUpdateInfo
        {
            public OrderUpdateInfo()
            {

            }

            /// <summary>
            /// Every parameter is optional. Omitted strings and the patient stay null, and omitted
            /// ids become Guid.Empty, the default of Guid. AnatomicRegions and ExecutionMode cannot
            /// be passed here, so they stay null.
            /// </summary>
            public OrderUpdateInfo(OrderPatientSnapshot patient = null,
                                   string descriptorLogicalName = null,
                                          string reason = null,
                                          string requestingStation = null,
                                          Guid indicatingDoctorId = default(Guid),
                                          Guid radiologyTechId = default(Guid))
            {
                Patient = patient;
                DescriptorLogicalName = descriptorLogicalName;
                Reason = reason;
                RequestingStation = requestingStation;
                IndicatingDoctorId = indicatingDoctorId;
                RadiologyTechId = radiologyTechId;
            }

            public OrderPatientSnapshot Patient { get; set; }
            public string DescriptorLogicalName { get; set; }
            public string Reason { get; set; }
            public string RequestingStation { get; set; }
            public Guid IndicatingDoctorId { get; set; }
            public Guid RadiologyTechId { get; set; }
            public string[] AnatomicRegions { get; set; }
            public OrderExecutionMode? ExecutionMode { get; set; }
        }


        public class OrderPatientSnapshot
        {
            public Guid Id { get; set; }
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public Sex Sex { get; set; }
            /// <summary>
            /// BirthDate is nullable here, unlike PatientInfo.BirthDate, so a snapshot can carry no
            /// birth date at all.
            /// </summary>
            public DateTime? BirthDate { get; set; }
            public bool IsPatientPregnant { get; set; }
            public int WeekOfPregnancy { get; set; }
        }


    
}
