using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement
{
    /// <summary>
    /// The steps and final states of a file transfer or of a file-transfer connection.
    /// Ended, Error, Failed and Cancelled end a transfer; Completed and Disconnected end a connect
    /// or disconnect; NotRead is a final state that nothing sets yet.
    /// </summary>
    public enum TransferState
    {
        None,
        Connecting,
        Starting,
        Sent,
        Received,
        Ended,
        Error,
        Failed,
        Cancelled,
        Completed,
        Disconnected,
        NotRead
    }

    public enum FileType
    {
        file,
        dir
    }

    public enum FileAccessRight
    {
        ReadWrite,
        ReadOnly
    }

    /// <summary>
    /// A file or folder that a list request found on the frame.
    /// </summary>
    public class RemoteItem
    {
        public string RemoteFileName { get; set; }
        public FileType RemoteFileType { get; set; }
    }

    /// <summary>
    /// A kept connection to the frame's file service, answered by a connect request.
    /// </summary>
    public class ConnectionObject
    {
        public TransferState State { get; set; }
        public Socket Socket { get; set; }
    }

    /// <summary>
    /// A command to run on a kept connection.
    /// </summary>
    public class CommandObject
    {
        public string Command { get; set; }
        public ConnectionObject Connection { get; set; }
    }

    /// <summary>
    /// One file transfer: what is sent or received, and the transfer's progress and state, handed
    /// back to the caller at every step.
    /// </summary>
    public class FileTransferObject
    {
        public string Filename { get; set; }
        public byte[] FileData { get; set; }
        public int FileSize { get; set; }
        public FileAccessRight AccessRight { get; set; }
        public TransferState State { get; set; }
        public string TransferMessage { get; set; }
        public int Progress { get; set; }
        public ConnectionObject Connection { get; set; }
        public ManualResetEvent CancelManualEvent { get; set; }
        public List<RemoteItem> RemoteItems { get; private set; }

        public FileTransferObject()
        {
            RemoteItems = new List<RemoteItem>();
        }
    }
}
