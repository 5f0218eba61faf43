using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceContracts;

namespace Jalvelin.VALRETEC.CCS.Client.Modules.Infrastructure
{
    /// <summary>
    /// What the Flex application has chosen: the theme of its views.
    /// </summary>
    public class FlexInfo
    {
        private static readonly FlexInfo _instance = new FlexInfo();

        public static FlexInfo Instance { get { return _instance; } }

        public HostAppTheme Theme { get; set; }
    }
}
