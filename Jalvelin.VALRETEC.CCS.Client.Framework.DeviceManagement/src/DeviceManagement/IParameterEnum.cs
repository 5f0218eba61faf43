using System;
using System.Collections.Generic;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement
{
    /// <summary>
    /// Comparable both generically and as object, so it works with either comparer style.
    /// </summary>
    public interface IParameterEnum : IParameter, IComparable, IComparable<IParameterEnum>
    {
        /// <summary>
        /// Gets the value of Int.
        /// </summary>
        int IntValue { get; }

        /// <summary>
        /// Gets a enumerable list of key string pairs. 
        /// Used by custom composition UI to customize parameter dropdown list.
        /// </summary>
        IEnumerable<IParameterKeyedString> Items { get; }
    }

    /// <summary>
    /// Each item is comparable on its own, so Items can be sorted without a custom comparer.
    /// </summary>
    public interface IParameterKeyedString : IComparable
    {
        /// <summary>
        /// Gets the key.
        /// </summary>
        int Key { get; }
        /// <summary>
        /// Gets the string.
        /// </summary>
        string Str { get; }
    }
}
