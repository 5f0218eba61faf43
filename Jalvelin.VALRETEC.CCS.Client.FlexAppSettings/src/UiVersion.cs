using Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces;

namespace Jalvelin.VALRETEC.CCS.Client.Modules.Services
{
    /// <summary>
    /// A user interface version; derived classes set its parts.
    /// </summary>
    public class UiVersion : IUiVersion
    {
        public int Major { get; protected set; }
        public int Minor { get; protected set; }
        public int Patch { get; protected set; }
        public string Build { get; protected set; }
    }
}
