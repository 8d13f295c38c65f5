/*
 * Delegate shape for an operation-failed event, receiving the affected service object and its
 * DNSSDError code.
 */
namespace Bonjour
{
	using System.Runtime.InteropServices;

	[TypeIdentifier("18fbed6d-f2b7-4ec8-a4a4-46282e635308", "Bonjour._IDNSSDEvents_OperationFailedEventHandler")]
	public delegate void _IDNSSDEvents_OperationFailedEventHandler([In] [MarshalAs(UnmanagedType.Interface)] DNSSDService service, [In] DNSSDError error);
}
