/*
 * Lists the two access modes a user profile can hold: read-only or editing.
 */
namespace Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces
{
    public enum AccessMode
    {
        ReadOnly,
        Editing
    }
}
