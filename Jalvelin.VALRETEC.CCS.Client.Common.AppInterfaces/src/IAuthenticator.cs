/*
 * Login and logout each start with a Begin call that returns a bool straight away, and their
 * outcome arrives later through the matching completion event. OnLoginComplete carries an
 * AuthenticationResult; OnLogoutComplete carries nothing.
 */
namespace Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces
{
    public delegate void OnLoginComplete(AuthenticationResult result);
    public delegate void OnLogoutComplete();
    public interface IAuthenticator
    {
        bool BeginLogin(string username, string password);
        event OnLoginComplete OnLoginCompleteEvent;
        
        bool BeginLogout();
        event OnLogoutComplete OnLogoutCompleteEvent;
    }
}
