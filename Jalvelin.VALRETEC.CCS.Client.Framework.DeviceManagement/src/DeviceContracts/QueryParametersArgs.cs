/*
 * Event data carrying the parameter URIs a view requests; the constructor keeps the caller's list
 * reference itself.
 */
using System;
using System.Collections.Generic;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.DeviceContracts
{
    public class QueryParametersArgs : EventArgs
    {
        public IEnumerable<string> ParameterUris { get; private set; }
        public QueryParametersArgs(List<string> uris)
        {
            ParameterUris = uris;
        }
    }
}
