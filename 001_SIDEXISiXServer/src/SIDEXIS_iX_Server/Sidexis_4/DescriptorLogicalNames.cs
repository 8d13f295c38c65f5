/*
 * Dot-separated string constants that name image and scan types as a hierarchy. Each segment
 * narrows the one before it, so XRay3D.Projection.Panorama.TDI sits under XRay3D.Projection, which
 * sits under XRay3D. Because the members are const, their values are compiled into every assembly
 * that uses them, and changing one means rebuilding those assemblies.
 */
namespace SIDEXIS_iX_Server.Sidexis_4
{
	public static class DescriptorLogicalNames
	{
		/// <summary>
		/// Scan has no prefix, and XRay3D.Scan and XRay2D.Scan do not start with it, so a
		/// StartsWith("Scan") test will not match them.
		/// </summary>
		public const string Scan = "Scan";

		public const string XRay2D_Scan = "XRay2D.Scan";

		public const string XRay3D_Scan = "XRay3D.Scan";
		/// <summary>
		/// XRay3D.Volume, XRay3D.Scan and the XRay3D.Projection family share the XRay3D root, so a
		/// StartsWith("XRay3D.") test matches all of them.
		/// </summary>
		public const string XRay3D_Volume = "XRay3D.Volume";

		public const string XRay3D_Projection = "XRay3D.Projection";

		public const string XRay3D_Projection_Panorama = "XRay3D.Projection.Panorama";

		public const string XRay3D_Projection_Panorama_TDI = "XRay3D.Projection.Panorama.TDI";

		public const string XRay3D_Projection_Transversal = "XRay3D.Projection.Transversal";

		public const string XRay3D_Projection_Longitudinal = "XRay3D.Projection.Longitudinal";

		public const string XRay3D_Projection_Axial = "XRay3D.Projection.Axial";

		public const string XRay3D_Projection_Coronal = "XRay3D.Projection.Coronal";

		public const string XRay3D_Projection_Sagittal = "XRay3D.Projection.Sagittal";

		public const string XRay3D_Projection_Lateral = "XRay3D.Projection.Lateral";

		public const string XRay3D_Projection_AP = "XRay3D.Projection.AP";

		public const string XRay3D_Projection_PA = "XRay3D.Projection.PA";

		public const string XRay2D = "XRay2D";

		public const string XRay2D_Intraoral = "XRay2D.Intraoral";

		public const string XRay2D_Intraoral_Endo = "XRay2D.Intraoral.Endo";

		public const string XRay2D_Intraoral_Bitewing = "XRay2D.Intraoral.Bitewing";

		public const string XRay2D_Intraoral_PhotoStatus = "XRay2D.Intraoral.PhotoStatus";

		/// <summary>
		/// There is no plain XRay2D.Extraoral constant, unlike Image2D.Extraoral, so the extraoral
		/// X-ray names have no parent value in this class.
		/// </summary>
		public const string XRay2D_Extraoral_Panorama = "XRay2D.Extraoral.Panorama";

		public const string XRay2D_Extraoral_Projection = "XRay2D.Extraoral.Projection";

		public const string XRay2D_Extraoral_Ceph = "XRay2D.Extraoral.Ceph";

		public const string XRay2D_Extraoral_Transversal = "XRay2D.Extraoral.Transversal";

		public const string Image2D = "Image2D";

		public const string Image2D_ColorPhoto = "Image2D.ColorPhoto";

		public const string Image2D_Intraoral = "Image2D.Intraoral";

		public const string Image2D_Intraoral_PhotoStatus = "Image2D.Intraoral.PhotoStatus";

		/// <summary>
		/// The value is upper-case CADCAM while the member is Cadcam. Default string equality is
		/// case-sensitive, so "Image2D.Intraoral.Cadcam" would not match.
		/// </summary>
		public const string Image2D_Intraoral_Cadcam = "Image2D.Intraoral.CADCAM";

		public const string Image2D_Extraoral = "Image2D.Extraoral";

		public const string Image2D_Extraoral_PhotoStatus = "Image2D.Extraoral.PhotoStatus";
	}
}
