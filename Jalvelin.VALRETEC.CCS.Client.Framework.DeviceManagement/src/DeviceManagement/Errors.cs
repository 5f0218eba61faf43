using System;
using System.Collections.Generic;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement
{
    /// <summary>
    /// A request the frame or the adapter could not answer; its message says why.
    /// </summary>
    public class CcspError : Exception
    {
        public CcspError(string message) : base(message) { }
    }

    /// <summary>
    /// A device web resource that could not be fetched.
    /// </summary>
    public class HttpError : Exception
    {
        public HttpError(string message) : base(message) { }
    }

    /// <summary>
    /// A downloaded package whose assemblies could not be loaded.
    /// </summary>
    public class LoadAssemblyError : Exception
    {
        public LoadAssemblyError(string message) : base(message) { }
    }

    /// <summary>
    /// What a LoadXap request answers: the loaded assemblies and the entry assembly.
    /// </summary>
    public interface IXapDescription
    {
        IEnumerable<string> LoadedDllNames { get; }
        string EntryDllName { get; }
    }

    /// <summary>
    /// The kinds of change a MonitorObject request (Arg1) subscribes to.
    /// </summary>
    public enum NotificationType
    {
        Alarm
    }

    /// <summary>
    /// The key cell of a table row.
    /// </summary>
    public interface IParameterTableKey : IParameter, IComparable
    {
    }

    /// <summary>
    /// The key column of a parameter table.
    /// </summary>
    public interface IParameterTableKeyColumn : IParameterTableColumn
    {
    }
}
