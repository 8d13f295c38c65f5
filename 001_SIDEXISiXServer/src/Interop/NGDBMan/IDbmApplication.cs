/*
 * Dispatch-only COM interface to an external database manager. Init returns an int, and
 * GetPatients, GetImages, GetImage and Exit each take an int hClient as their first argument. Each
 * query method also takes a ref string file name that the COM side can write back.
 */
namespace Interop.NGDBMan
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;

	[ComImport]
	[Guid("41491DC1-A8D4-4908-AE72-4C41DE59F293")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[TypeIdentifier]
	public interface IDbmApplication
	{
		/// <summary>
		/// The getter and setter share DispId 1, so reads and writes go through the same dispatch
		/// member.
		/// </summary>
		[DispId(1)]
		string Version
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1)]
			set;
		}

		/// <summary>
		/// PreserveSig hands back the raw int instead of turning failure codes into exceptions, so
		/// callers must check the returned value themselves.
		/// </summary>
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(2)]
		int Init([MarshalAs(UnmanagedType.BStr)] string szClient, [MarshalAs(UnmanagedType.BStr)] string szPassword);

		/// <summary>
		/// The int return is marshaled as an HRESULT, and because of PreserveSig it reaches the
		/// caller unchanged.
		/// </summary>
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(3)]
		[return: MarshalAs(UnmanagedType.Error)]
		int Exit(int hClient);

		/// <summary>
		/// pnCountMax is passed by reference, so a value the COM side writes into it is visible to
		/// the caller after the call; nIndex and nCount are plain inputs.
		/// </summary>
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(4)]
		[return: MarshalAs(UnmanagedType.Error)]
		int GetPatients(int hClient, int nIndex, int nCount, ref int pnCountMax, [MarshalAs(UnmanagedType.BStr)] string szLastname, [MarshalAs(UnmanagedType.BStr)] string szFirstname, [MarshalAs(UnmanagedType.BStr)] string szExtID, [MarshalAs(UnmanagedType.BStr)] string szDateOfBirth, [MarshalAs(UnmanagedType.BStr)] string szDateLastObject, int nFilterMask, int nSortIndex, int fAscending, [MarshalAs(UnmanagedType.BStr)] ref string pszFilename);

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(5)]
		[return: MarshalAs(UnmanagedType.Error)]
		int GetImages(int hClient, int nIndex, int nCount, ref int pnCountMax, int nIntPatID, int fSidexisVisible, int fIncludeFinding, [MarshalAs(UnmanagedType.BStr)] ref string pszFilename);

		/// <summary>
		/// nWidth, nHight and nQFactor are 16-bit shorts, so int values must be narrowed before the
		/// call. The yes/no option is passed as an int.
		/// </summary>
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(6)]
		[return: MarshalAs(UnmanagedType.Error)]
		int GetImage(int hClient, int nImageDbID, [MarshalAs(UnmanagedType.BStr)] string szViewParams, short nWidth, short nHight, int fEnsure8BitGrayscale, [MarshalAs(UnmanagedType.BStr)] string szFormat, short nQFactor, [MarshalAs(UnmanagedType.BStr)] ref string pszFilename);
	}
}
