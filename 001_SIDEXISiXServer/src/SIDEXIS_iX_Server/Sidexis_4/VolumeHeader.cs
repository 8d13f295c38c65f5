/*
 * Holds a volume's voxel counts and voxel sizes per axis, its bit depths and its compression type.
 * VolumeCompressor reads only the three voxel counts, to decide on subsampling and to size it.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Runtime.Serialization.Json;
using System.Drawing.Imaging;

namespace SIDEXIS_iX_Server.Sidexis_4
{
    public class VolumeHeader
    {
        public int VoxelCountX { get; set; }
        public int VoxelCountY { get; set; }
        public int VoxelCountZ { get; set; }
        public double VoxelSizeX { get; set; }
        public double VoxelSizeY { get; set; }
        public double VoxelSizeZ { get; set; }
        public int BitsPerVoxel { get; set; }
        public int DataBitsPerVoxel { get; set; }
        public string CompressionType { get; set; }
    }
  
}
