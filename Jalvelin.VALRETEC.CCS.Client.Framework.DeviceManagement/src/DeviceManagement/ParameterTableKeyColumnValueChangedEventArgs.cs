/*
 * Event data for IParameterTable.KeyColumnValueChanged. It holds the key column's values before
 * and after the change as object sequences, stored as passed in.
 */
using System;
using System.Collections.Generic;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement
{
    public class ParameterTableKeyColumnValueChangedEventArgs : EventArgs
    {
        public IEnumerable<object> OldValue { get; private set; }
        public IEnumerable<object> NewValue { get; private set; }

        public ParameterTableKeyColumnValueChangedEventArgs(
            IEnumerable<object> oldValue, IEnumerable<object> newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }
    }
}
