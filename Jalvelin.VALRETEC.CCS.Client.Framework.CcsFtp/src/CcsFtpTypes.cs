using System;
using System.Collections.Generic;
using System.IO;

using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using Jalvelin.VALRETEC.CCS.Client.Framework.LogService;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.CcsFtp
{
    #region Delegates

    /// <summary>
    /// Delegate definition for FTP progress event
    /// </summary>
    public delegate void OnCcsFtpUpdate(int requestId, FileTransferObject response);

    /// <summary>
    /// Delegate definition for FTP connection 
    /// </summary>
    public delegate void OnCcsFtpConnectUpdate(int requestId, ConnectionObject response);

    #endregion Delegates

    /// <summary>
    /// Enum to specify the transfer type to perform
    /// </summary>
    public enum TransferType
    {
        /// <summary>
        /// Indicates no transfer required
        /// </summary>
        None = 0,

        /// <summary>
        /// Indicates PUT transfer type 
        /// </summary>
        Put = 1,

        /// <summary>
        /// Indicates GET transfer type 
        /// </summary>
        Get = 2,

        /// <summary>
        /// Indicates command execution
        /// </summary>
        Cmd = 3,

        /// <summary>
        /// Indicates delete
        /// </summary>
        Delete = 4,

        /// <summary>
        /// Indicates Multiple Directory transfer type 
        /// </summary>
        MDir = 5,

        /// <summary>
        /// Indicates List Ftp contents 
        /// </summary>
        List = 6

    }
}
