/*
 * Gives a login outcome, passed to OnLoginComplete handlers: success, failure to connect, or
 * failure to authenticate.
 */
namespace Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces
{
    public enum AuthenticationResult
    {
        Success,
        FailConnect,
        FailAuthenticate
    }
}
