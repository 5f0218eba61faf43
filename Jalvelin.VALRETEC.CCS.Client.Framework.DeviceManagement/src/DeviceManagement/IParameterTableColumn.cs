namespace Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement
{
    /// <summary>
    /// Id is the key for this column's cell in IParameterTableRow.Parameters. PreferControlType
    /// should lie in 1 to 12, so None and DynamicStringListControl are not used for columns.
    /// </summary>
    public interface IParameterTableColumn
    {
        /// <summary>
        /// refer to : ControlType; for table column, only support from ControlType.EditBox till ControlType.DynamicStringComboBox
        /// </summary>
        ControlType PreferControlType { get; }
        /// <summary>
        /// id of this column.
        /// </summary>
        string Id { get; }
        /// <summary>
        /// display name / description of this column.
        /// </summary>
        string Name { get; }
        /// <summary>
        /// name of group, column from same group typically are displayed together on UI.
        /// </summary>
        string GroupName { get; }
        /// <summary>
        /// whether this column is "visible" or not, "visible" means user can view and change it. "Not visible" means user can think it doesn't exist.
        /// </summary>
        bool IsVisible { get; }
    }
    /// <summary>
    /// column of enum type, from parameter table.
    /// </summary>
    public interface IParameterTableEnumColumn : IParameterTableColumn
    {
        /// <summary>
        /// enum items : value(int)/name(string) pair collection.
        /// </summary>
        string[] Labels { get; }
    }
    /// <summary>
    /// column of string type, from parameter table.
    /// </summary>
    public interface IParameterTableStringColumn : IParameterTableColumn
    {
        /// <summary>
        /// web link.
        /// </summary>
        string WebLinkInfo { get; }
    }
}
