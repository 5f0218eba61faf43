namespace Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement
{
    /// <summary>
    /// The state of an adapter's connection to a frame, as a connect request answers it.
    /// </summary>
    public interface IConnection
    {
        bool IsConnected { get; }
        string Message { get; }
    }
}
