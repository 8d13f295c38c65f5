/*
 * Describes one acquired raster image. RasterImageAcquisitionInfo ties the image to an optional
 * patient and order, and nests an ImageHeader for pixel layout and a GeneralAcquisitionInfo for
 * device and exposure data. Every field of GeneralAcquisitionInfo can hold null, so a value left
 * out stays null rather than turning into zero or false.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Runtime.Serialization.Json;
using System.Drawing;
using System.Drawing.Imaging;

namespace SIDEXIS_iX_Server.Sidexis_4
{
        public class ImageHeader
        {
            public int PixelWidth { get; set; }
            public int PixelHeight { get; set; }
            /// <summary>
            /// PixelFormat is the System.Drawing.Imaging enumeration. Stride is kept as its own
            /// value and is not computed from PixelWidth and PixelFormat in this class.
            /// </summary>
            public PixelFormat PixelFormat { get; set; }

            public int Stride { get; set; }
            /// <summary>
            /// The physical pixel sizes are nullable, so an image can leave them unknown rather
            /// than zero.
            /// </summary>
            public double? PhysicalPixelSizeX { get; set; }
            public double? PhysicalPixelSizeY { get; set; }
        }


        public class GeneralAcquisitionInfo
        {
            public DateTime? AcquisitionDateTime { get; set; }
            public string Hardware { get; set; }
            public string DeviceDriverSoftwareVersion { get; set; }
            public string DeviceFirmwareVersion { get; set; }
            public string ImageProcessingSoftwareVersion { get; set; }
            public string TakeType { get; set; }
            public string Region { get; set; }
            public double? ImageAreaDoseProduct { get; set; }
            public int? ExposureTime { get; set; }
            public int? XRayTubeCurrent { get; set; }
            public double? XRayTubeVoltage { get; set; }
            public int? TripodPosition { get; set; }
            public TempleWidthEnum? TempleWidth { get; set; }
            public int? ForheadBrace { get; set; }
            public JawFormEnum? JawForm { get; set; }
            public int? SequenceId { get; set; }
            public string CameraSerial { get; set; }
            public bool? AcquisitionWasInterrupted { get; set; }
            public string DeviceSerial { get; set; }
            public string TubeSerial { get; set; }
            public string DiaphragmSerial { get; set; }
        }


        public class RasterImageAcquisitionInfo
        {
            /// <summary>
            /// Patient and OrderId are nullable, so an acquisition can be recorded with neither a
            /// patient nor an order.
            /// </summary>
            public Guid? Patient { get; set; }
            public string MediaStoragePathWhenNoPatientIsGiven { get; set; }
            public string ScanDescriptor { get; set; }
            public string ImageDescriptor { get; set; }
            public Guid? OrderId { get; set; }
            public bool WasTriggeredByUser { get; set; }
            public bool IsBillingRelevant { get; set; }
            public ImageHeader ImageHeader { get; set; }
            public GeneralAcquisitionInfo GeneralAcquisitionInfo { get; set; }
        }


}
