namespace Bonjour
{
	/// <summary>
	/// A DNS-SD operation of the Bonjour service, as the operation-failed callback receives it.
	/// </summary>
	public interface DNSSDService
	{
	}
}
