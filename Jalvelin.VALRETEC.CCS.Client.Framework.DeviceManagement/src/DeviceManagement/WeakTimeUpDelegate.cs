namespace Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement
{
    /// <summary>
    /// Called by a polling service when it is time to poll.
    /// </summary>
    public delegate void WeakTimeUpDelegate();
}
