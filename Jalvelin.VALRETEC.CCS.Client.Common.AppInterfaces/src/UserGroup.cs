/*
 * Lists the two user groups a profile can belong to: operators and administrators.
 */
namespace Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces
{
    public enum UserGroup
    {
        Operators,
        Administrators
    }
}
