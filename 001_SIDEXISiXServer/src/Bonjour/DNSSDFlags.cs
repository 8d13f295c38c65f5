/*
 * Option bits for DNS-SD calls. Each member is a single power of two, so several can be OR-ed
 * together; 2 has no member, and without [Flags] a combined value prints as a number.
 */
namespace Bonjour
{
	using System;
	using System.Runtime.InteropServices;

	[Guid("4085DD59-D0E1-4EFE-B6EE-DDBF7631B9C0")]
	[TypeIdentifier("18fbed6d-f2b7-4ec8-a4a4-46282e635308", "Bonjour.DNSSDFlags")]
	public enum DNSSDFlags
	{
		kDNSSDFlagsMoreComing = 1,
		kDNSSDFlagsDefault = 4,
		kDNSSDFlagsNoAutoRename = 8,
		kDNSSDFlagsShared = 16,
		kDNSSDFlagsUnique = 32,
		kDNSSDFlagsBrowseDomains = 64,
		kDNSSDFlagsRegistrationDomains = 128,
		kDNSSDFlagsLongLivedQuery = 256,
		kDNSSDFlagsAllowRemoteQuery = 512,
		kDNSSDFlagsForceMulticast = 1024,
		kDNSSDFlagsForce = 2048,
		kDNSSDFlagsReturnIntermediates = 4096,
		kDNSSDFlagsNonBrowsable = 8192,
	}
}
