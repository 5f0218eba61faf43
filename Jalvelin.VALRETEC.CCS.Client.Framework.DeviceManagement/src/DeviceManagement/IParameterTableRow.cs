using System.Collections.Generic;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement
{
    /// <summary>
    /// Parameters is keyed by IParameterTableColumn.Id. RowId is optional and only for showing a
    /// row number.
    /// </summary>
    public interface IParameterTableRow
    {
        /// <summary>
        /// (optional) case showing "row number" of parameter table on UI, use this id.
        /// </summary>
        int RowId { get; }
        /// <summary>
        /// cells in the row, &lt;column id, cell parameter&gt;
        /// </summary>
        IDictionary<string, IParameter> Parameters { get; }
    }
}
