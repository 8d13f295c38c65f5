/*
 * Small enums for scan, order, patient and image data. ScanMode and PixelFormat pin explicit
 * numbers, while the others number their members 0, 1, 2 in declaration order, so reordering those
 * members changes their underlying values.
 */
namespace SIDEXIS_iX_Server.Sidexis_4
{
	public enum ScanMode
	{
		Standard = 0,
		Oem = 1,
		Service = 2,
		Acceptance = 3,
		Constancy = 4,
		Template = 5
	}

	public enum OrderExecutionMode
	{
		Manual,
		AutoAccept
	}

	public enum OrderState
	{
		scheduled,
		accepted,
		inProgress,
		completed
	}

	public enum JawFormEnum
	{
		Regular,
		Pointed,
		Angular
	}

	public enum TempleWidthEnum
	{
		Small,
		Medium,
		Large
	}

	public enum Sex
	{
		Unknown,
		Male,
		Female
	}

	public enum PixelFormat
	{
		Gray8 = 0,
		Gray16 = 1,
		Bgr24 = 2,
		Bgra32 = 3,
		Bgr32 = 4,
	}
}
