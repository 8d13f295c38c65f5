/*
 * Contract for a host-application link: Init, window activation, and adding or removing named
 * partners with a mailslot.
 */
namespace SIDEXIS_iX_Server
{
	public interface ISidexisApplication
	{
		string FromStation
		{
			get;
		}

		void Init();

		bool ActivateWindow();

		void AddCommunicationPartner(string strName, string strMailslot);

		void RemoveCommunicationPartner(string strName, bool showUI);
	}
}
