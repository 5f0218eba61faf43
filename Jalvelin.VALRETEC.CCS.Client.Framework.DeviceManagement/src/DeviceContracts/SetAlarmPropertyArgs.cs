/*
 * Event data naming an alarm by URI, one of its properties by name, and the value to assign; all
 * three are set once in the constructor.
 */
using System;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.DeviceContracts
{
    public class SetAlarmPropertyArgs : EventArgs
    {
        public string Uri { get; private set; }
        public string PropertyName { get; private set; }
        public object PropertyValue { get; private set; }
        public SetAlarmPropertyArgs(string uri, string propertyName, object propertyValue)
        {
            Uri = uri;
            PropertyName = propertyName;
            PropertyValue = propertyValue;
        }
    }
}
