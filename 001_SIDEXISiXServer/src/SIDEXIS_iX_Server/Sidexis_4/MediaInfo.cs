/*
 * Describes a stored media item and its parts. MediaInfo carries identity, timestamps, an X-ray
 * flag, region names and a preview URL, and links one DescriptorInfo and a list of FindingInfo
 * records. The classes only hold data, and their empty constructors leave every list and reference
 * null until a caller sets it.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Runtime.Serialization.Json;
using System.Drawing.Imaging;

namespace SIDEXIS_iX_Server.Sidexis_4
{
        public class MediaInfo
        {
            public MediaInfo()
            {

            }
            public Guid Id { get; set; }
            public long ContainerHash { get; set; }
            public string Name { get; set; }
            public DateTime CreationTimeStamp { get; set; }
            public DescriptorInfo Descriptor { get; set; }
            public bool IsXRay { get; set; }
            public List<string> AnatomicRegions { get; set; }
            public List<FindingInfo> Findings { get; set; }
            public string PreviewImageUrl { get; set; }
        }

        public class FindingInfo
        {
            public FindingInfo()
            {

            }
            public string Title { get; set; }
            public string Description { get; set; }
            public List<string> AnatomicRegions { get; set; }
            public DateTime CreationTimeStamp { get; set; }
        }

        public class DescriptorInfo
        {
            public DescriptorInfo()
            {

            }
            /// <summary>
            /// DescriptorInfo is also reused by OrderInfo.OrderMediaType in the order types.
            /// </summary>
            public string LogicalName { get; set; }
            public string ClassicTakeType { get; set; }
    }

     
     
}
