namespace Jalvelin.VALRETEC.CCS.Client.Framework.LogService
{
    /// <summary>
    /// Log probe to be run when debug dump log server
    /// </summary>
    public interface IProbe
    {
        /// <summary>
        /// Write states information
        /// </summary>
        void Dump();
    }
}
