/*
 * Lists the installation kinds that IAppService.InstallType can hold, from Legacy through Offline.
 */
namespace Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces
{
	public enum InstallationType
	{
		Legacy,
		Greenfield,
        Logging,
        PvxClient,

        Offline
	}
}
