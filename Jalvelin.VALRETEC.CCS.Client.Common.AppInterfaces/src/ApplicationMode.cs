/*
 * Lists the three modes a user profile can run in: standalone, configuration or control.
 */
namespace Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces
{
	public enum ApplicationMode
    {
		Standalone,
		Configuration,
        Control
    }
}
