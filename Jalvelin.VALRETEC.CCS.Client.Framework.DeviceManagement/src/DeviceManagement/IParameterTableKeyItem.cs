using System;
namespace Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement
{
    /// <summary>
    /// Its CompareTo decides row order in ParameterTableKeyItemList, which compares only the first
    /// item with IsKey set.
    /// </summary>
    public interface IParameterTableKeyItem : IParameter, IComparable
    {
        /// <summary>
        /// if it serves as row as true.
        /// a row's key item definition is combin of key parameters.
        /// like Destination row : row's definition is composited by "dest card" and "dest port"
        /// </summary>
        bool IsKey { get; }
        /// <summary>
        /// if it serves as linked column of key column.
        /// when this column service as linked column, it's possible to support modifying key's definition.
        /// like Destination row : when dest card's is linked column, users are allowed to change dest card's value, then the row's definition will change from destcard/destport to destcard/destport2
        /// </summary>
        bool IsLinkedKey { get; }
    }
}
