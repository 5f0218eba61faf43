/*
 * Describes one named feature and whether it is enabled; both values can be read and set.
 */
namespace Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces
{
    public interface IFeatures
    {
        string Name
        {
            set;
            get;
        }

        bool Enabled
        {
            set;
            get;
        }
    }
}
