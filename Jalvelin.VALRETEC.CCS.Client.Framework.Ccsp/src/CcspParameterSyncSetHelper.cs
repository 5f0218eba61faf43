/*
 * Sends Assign commands that write a value to a device parameter, then routes each response back
 * into the data model. Execute records the parameter URI under a new transaction id. The response
 * handler matches the reply to that record by id and URI, removes it, and pushes the returned
 * properties to the plain parameter or table cell the URI names. It then fires the completion
 * callback. Failures in the response path go to the error callback instead of completion.
 */
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Devices;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Parameters;
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using Jalvelin.VALRETEC.CCS.Client.Framework.LogService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp
{
    internal class CcspParameterSyncSetHelper
    {
        #region Private Fields
        /// <summary>
        /// Remembers the URI a transaction was sent for, so the reply can be checked against it.
        /// </summary>
        private class QueryContext
        {
            public string ParamUri { get; set; }
            public QueryContext(string paramUri)
            {
                this.ParamUri = paramUri;
            }
        }

        private CcspClient _ccspClient;
        /// <summary>
        /// Pending assignments keyed by transaction id. This map is also the lock object shared by
        /// Execute, the response handler and Dump.
        /// </summary>
        private Dictionary<int, QueryContext> _queryContextMap = new Dictionary<int, QueryContext>();

        private OnParameterSyncSetComplete _OnParameterSyncSetComplete;

        private AppModel.Model _dataModel;

        private OnError _OnParamSyncSetError;
        #endregion

        #region Constructor
        public CcspParameterSyncSetHelper(AppModel.Model dataModel, CcspClient ccspClient, OnParameterSyncSetComplete callback, OnError errorCallback)
        {
            this._ccspClient = ccspClient;
            this._OnParameterSyncSetComplete = callback;

            this._dataModel = dataModel;
            this._OnParamSyncSetError = errorCallback;
        }

        #endregion

        #region Public methods
        public bool Execute(string paramUri, object value)
        {
            // A null value or an empty URI is logged and returns false without sending anything.
            if (value == null || String.IsNullOrEmpty(paramUri))
            {
                if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
                {
                    Log.Write(LogDictionary.Category.CcspAdapter, String.Format("CcspParameterSyncSetHelper:Execute()-> Bad arguments Parameter Uri or Value = [{0}]", paramUri));
                }

                return false;
            }
            PropType param;
            // Bool, Int16 and Int32 values are sent as the integer value property, and strings and
            // byte arrays as the string value property. Any other type, including Int64, throws.
            if (value is bool || value is Int16 || value is Int32)
            {
                param = PropType.INTVALUE;
            }
            else if (value is string || value is byte[])
            {
                param = PropType.STRVALUE;
            }
            else if (value is Parameters.KeyedString)
            {
                // For a keyed string, only its Key is sent, as an integer value.
                value = (value as Parameters.KeyedString).Key;
                param = PropType.INTVALUE;
            }
            else
            {
                throw new ArgumentException("Type of value not supported", "value");
            }

            if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
            {
                Log.Write(LogDictionary.Category.CcspAdapter, String.Format("Assign()-> Uri = [{0}], Value = [{1}]", paramUri, value.ToString()));
            }
            string[] identifier = CcspUriParser.ToArray(paramUri);

            // The lock is held across Send and Add, so a response handled on another thread waits
            // until the context is registered. A fast reply therefore still finds its entry. If
            // Send fails, nothing is stored.
            lock (_queryContextMap)
            {
                int transactionId = _ccspClient.NewTransactionId();
                if (_ccspClient.Send(transactionId, identifier, CmdType.Assign, param, value, OnAssignResponseHandler))
                {
                    QueryContext context = new QueryContext(paramUri);
                    _queryContextMap.Add(transactionId, context);
                    return true;
                }
                return false;
            }
        }

        private void OnAssignResponseHandler(String paramUri, PropertyDictionary properties, int transactionId)
        {
            QueryContext context;
            lock (_queryContextMap)
            {
                if (!_queryContextMap.TryGetValue(transactionId, out context))
                {
                    NotifyError(paramUri, new CcspError(ErrorMessage.NullQueryContext));
                    return;
                }
                // A reply whose URI differs from the one recorded for its id is reported as an
                // error. In that case the entry is not removed.
                if (paramUri != context.ParamUri)
                {
                    NotifyError(paramUri, new CcspError(ErrorMessage.QueryUriMismatch));
                    return;
                }

                _queryContextMap.Remove(transactionId);
            }

            // When the reply carries error data, all other properties are discarded. Only the
            // error data is passed on, under the binding name for parameter errors.
            if (properties.TryGetValue<Object>(PropType.ERRORDATA.ToString(), out object errorData))
            {
                properties.Clear();
                properties.Add(BindingDictionary.Parameter.ErrorData, errorData);
            }
            IDevice device = _dataModel.Retrieve<Device>(paramUri);
            if (device == null)
            {
                NotifyError(paramUri, new CcspError(ErrorMessage.DeviceNotFound));
                return;
            }
            // The URI's depth relative to the device decides the target: two more segments than
            // the device means a plain parameter, and four more means a table cell. For example, a
            // device part "1.2" and a parameter part "1.2.5.7.3.4" give six segments against two,
            // so row 3 and column 4.
            string deviceUri = CcspUriParser.ToElements(device.Uri).Item2;
            string uri = CcspUriParser.ToElements(paramUri).Item2;
            string[] deviceIdentities = deviceUri.Split('.');
            string[] uriIdentities = uri.Split('.');
            if (uriIdentities.Length == deviceIdentities.Length + 2)
            {
                Parameter parameter = _dataModel.Retrieve<Parameter>(paramUri);
                if (parameter == null)
                {
                    NotifyError(paramUri, new CcspError(ErrorMessage.ParamNull));
                    return;
                }
                parameter.Notify(paramUri, properties, true);
            }
            else if (uriIdentities.Length == deviceIdentities.Length + 4)
            {
                int column = Convert.ToInt32(uriIdentities[uriIdentities.Length - 1]);
                int row = Convert.ToInt32(uriIdentities[uriIdentities.Length - 2]);
                // Removes the last two dot-separated segments (row and column) from the full URI
                // to get the table's URI. In the example, that is the URI without ".3.4".
                string tableUri = paramUri.Substring(0, paramUri.LastIndexOf('.', paramUri.LastIndexOf('.') - 1));
                Parameter parameter = _dataModel.Retrieve<Parameter>(tableUri);
                if (parameter == null)
                {
                    NotifyError(paramUri, new CcspError(ErrorMessage.ParamNull));
                    return;
                }
                // If the retrieved parameter is not a table, no cell is updated, but completion is
                // still reported below.
                if (parameter is ParameterTable table)
                {
                    table.NotifyCellProperty(row, column, properties, true);
                }
            }
            // Reached for any depth, including depths that match neither case. Only the early
            // returns skip it.
            _OnParameterSyncSetComplete(paramUri);
        }

        /// <summary>
        /// Errors are dropped when no error callback was supplied.
        /// </summary>
        private void NotifyError(string uri, Exception error)
        {
            if (_OnParamSyncSetError != null)
            {
                _OnParamSyncSetError.Invoke(uri, RequestType.ParameterSyncSet, null, error);
            }
        }

        /// <summary>
        /// Logs the URIs of all pending assignments while holding the lock, writing without
        /// checking Log.CanWrite.
        /// </summary>
        public void Dump()
        {
            StringBuilder dump = new StringBuilder(1024);
            dump.Append("Dumping CcspParameterSyncSetHelper");

            lock (_queryContextMap)
            {
                foreach (KeyValuePair<int, QueryContext> queryContext in _queryContextMap)
                {
                    dump.AppendFormat("\n\tParameter-Uri: {0}", queryContext.Value.ParamUri);
                }
            }

            Log.Write(LogDictionary.Category.CcspAdapter, dump.ToString());
        }

        #endregion
    }
}
