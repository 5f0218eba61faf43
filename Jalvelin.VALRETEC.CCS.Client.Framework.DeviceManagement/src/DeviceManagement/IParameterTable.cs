using System.Collections.Generic;
using System;
using System.ComponentModel;
using System.Linq;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement
{
    /// <summary>
    /// interface for parameter table.
    /// parameter tables are tabular CCS parameters that combine ParamDyn and ParamStatic parameters into a single
    /// client-side object that facilitates easier and more efficient processing (receiving and sorting).
    /// It is a utility for all remoting messages related to parameters, table settings, and notifications.
    /// </summary>
    public interface IParameterTable : IParameter
    {
        /// <summary>
        /// Gets max table size.
        /// </summary>
        int MaxSize { get; }

        /// <summary>
        /// Gets key names as string array.
        /// This is the columns who serve as "id" or "key" for rows.
        /// </summary>
        string[] KeyNames { get; }

        /// <summary>
        /// Get table description
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Get table's function name
        /// </summary>
        string FunctionName { get; }

        /// <summary>
        /// all columns' definition of this table.
        /// type : IParameterTableColumn
        /// </summary>
        IEnumerable<IParameterTableColumn> Columns { get; }
        /// <summary>
        /// all rows for this table.
        /// type : IParameterTableRow
        /// </summary>
        IEnumerable<IParameterTableRow> Rows { get; }
        /// <summary>
        /// direct child tables' info.
        /// type : IParameterTableChildTableInfo
        /// </summary>
        IEnumerable<IParameterTableChildTableInfo> ChildTableInfoList { get; }

        /// <summary>
        /// name of groups.
        /// </summary>
        IEnumerable<string> GroupNameList { get; }

        /// <summary>
        /// map of columnid/groupname.
        /// </summary>
        IDictionary<string, string> ColumnIdGroupNameMap { get; }

        /// <summary>
        /// this event is fired when the collection is going to be changed, update UI related information is cleared.
        /// </summary>
        event EventHandler<EventArgs> CollectionChangeBegin;

        /// <summary>
        /// this event is fired when the collection changed completed, re-compose UI related information.
        /// </summary>
        event EventHandler<EventArgs> CollectionChangeEnd;

        /// <summary>
        /// fired when key column value changed, by operator or received from agent.
        /// </summary>
        event EventHandler<ParameterTableKeyColumnValueChangedEventArgs> KeyColumnValueChanged;

        /// <summary>
        /// dump out cell values as a string, for debug.
        /// </summary>
        /// <returns></returns>
        string Dump();

    }
}
