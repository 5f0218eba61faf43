/*
 * Event data for a requested parameter change: URI, value and relative-change flag, with the
 * constructor taking the value before the flag.
 */
using System;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.DeviceContracts
{
    public class SetParameterValueArgs: EventArgs
    {
        public string Uri { get; private set; }
        public bool IsRelativeChange { get; private set; }
        public object Value { get; private set; }
        public SetParameterValueArgs(string uri, object value, bool relativeChange)
        {
            Uri = uri;
            Value = value;
            IsRelativeChange = relativeChange;
        }
    }
}
