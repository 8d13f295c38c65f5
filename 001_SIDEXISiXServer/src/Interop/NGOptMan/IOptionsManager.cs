/*
 * Late-bound COM interface for named string options. GetOption takes an option name and a default
 * string and returns a string, while SetOption returns its HRESULT as an int that PreserveSig
 * leaves unconverted.
 */
namespace Interop.NGOptMan
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;

	[ComImport]
	[Guid("FC3E676D-0835-4821-AEE9-B29DDA0C127D")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[TypeIdentifier]
	public interface IOptionsManager
	{
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(1)]
		[return: MarshalAs(UnmanagedType.BStr)]
		string GetOption([MarshalAs(UnmanagedType.BStr)] string strOption, [MarshalAs(UnmanagedType.BStr)] string strDefault);

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(4)]
		[return: MarshalAs(UnmanagedType.Error)]
		int SetOption([MarshalAs(UnmanagedType.BStr)] string strOption, [MarshalAs(UnmanagedType.BStr)] string strValue);
	}
}
