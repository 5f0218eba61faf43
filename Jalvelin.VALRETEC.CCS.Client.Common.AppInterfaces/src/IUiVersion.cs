/*
 * Describes a version as integer major, minor and patch numbers plus a free-form build string.
 */
namespace Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces
{
    public interface IUiVersion
    {
        int Major { get; }
        int Minor { get; }
        int Patch { get; }
        string Build { get; }
    }
}
