/*
 * Event data carrying the alarm URIs a view requests; the constructor keeps the caller's list
 * reference itself.
 */
using System;
using System.Collections.Generic;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.DeviceContracts
{
    public class QueryAlarmsArgs : EventArgs
    {
        public IEnumerable<string> AlarmUris { get; private set; }
        
        public QueryAlarmsArgs(List<string> uris)
        {
            AlarmUris = uris;
        }
    }
}
