/*
 * Queries the properties of single alarms over a CcspClient and writes the replies into the data
 * model. Execute registers a QueryContext under the alarm URI, maps a new transaction id to that
 * URI and sends a Query. AlarmQueryResponseHandler matches the reply by id and URI, updates the
 * Alarm, marks it completed, drops its context and calls the completion callback. Failures go to
 * the error callback. Each map is guarded by locking on itself, and no method holds both locks at
 * once.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Alarms;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.AppModel;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Devices;
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using Jalvelin.VALRETEC.CCS.Client.Framework.LogService;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp
{
  internal class CcspAlarmDiscoveryHelper
  {
    private CcspClient _ccspClient;
    /// <summary>
    /// Pending queries keyed by alarm URI. An entry exists from just before the send until the
    /// reply is handled, the send fails or the device goes inactive, and its presence is what makes
    /// a second Execute for the same alarm return false.
    /// </summary>
    private readonly Dictionary<string, QueryContext> _queryContextMap = new Dictionary<string, QueryContext>();
    /// <summary>
    /// Links each outstanding transaction id to the alarm URI it was sent for, so a reply can be
    /// checked against the request that produced it.
    /// </summary>
    private readonly Dictionary<int, string> _txnIdUriMap = new Dictionary<int, string>();
    private OnAlarmQueryComplete _OnAlarmQueryCompleted;
    private OnError _OnAlarmQueryError;

    private Model _dataModel;

    #region QueryContext

    /// <summary>
    /// Keeps the device and alarm looked up in Execute so the reply handler updates that same Alarm
    /// object.
    /// </summary>
    private class QueryContext
    {
      public IDevice Device { get; private set; }

      public IAlarm Alarm { get; private set; }

      public QueryContext(IDevice device, IAlarm alarm)
      {
        this.Device = device;
        this.Alarm = alarm;
      }
    }

    #endregion

    public CcspAlarmDiscoveryHelper(Model model, CcspClient ccspClient, OnAlarmQueryComplete callback, OnError error)
    {
      _dataModel = model;
      _ccspClient = ccspClient;
      _OnAlarmQueryCompleted = callback;
      _OnAlarmQueryError = error;
    }

    /// <summary>
    /// Ends every pending query whose device has the given URI. Each one is reported through the
    /// completion callback with a null alarm rather than as an error, and its context and
    /// transaction ids are removed.
    /// </summary>
    public void HandleDeviceInactive(string deviceUri)
    {
      // With no completion callback set, the method returns before touching either map, so pending
      // entries stay as they are.
      if (_OnAlarmQueryCompleted == null) return;
      
      var remove_queries = new List<string>();
      
      lock (_queryContextMap)
      {
        foreach (var pair in _queryContextMap)
        {
          if (pair.Value.Device.Uri == deviceUri)
          {
            _OnAlarmQueryCompleted(pair.Value.Alarm.Uri, RequestType.Alarm, null);
            remove_queries.Add(pair.Key);
          }
        }

        // Keys are collected in the loop and removed afterwards because a Dictionary cannot be
        // changed while it is being enumerated.
        foreach (string key in remove_queries)
        {
          _queryContextMap.Remove(key);
        }
      }

      // Their transactions are dropped too, so late replies find no id rather than no context.
      lock (_txnIdUriMap)
      {
        foreach (int txnId in new List<int>(_txnIdUriMap.Keys))
        {
          if (remove_queries.Contains(_txnIdUriMap[txnId]))
          {
            _txnIdUriMap.Remove(txnId);
          }
        }
      }
    }

    public void Dump()
    {
      StringBuilder sb = new StringBuilder(1024);

      sb.Append("Dumping CcspAlarmDiscoveryHelper");
      sb.AppendFormat("\n\tQueryContextMap");
      lock (_queryContextMap)
      {
        foreach (KeyValuePair<string, QueryContext> pair in _queryContextMap)
        {
          sb.AppendFormat("\n\t\tDevice-Uri: {0}", pair.Key);
        }
      }

      Log.Write(LogDictionary.Category.CcspAdapter, sb.ToString());
    }

    /// <summary>
    /// Gets an id from the client and records it against the URI; Dictionary.Add throws if that id
    /// is still mapped from an earlier request.
    /// </summary>
    private int NewTransactionId(string uri)
    {
      int txnId = _ccspClient.NewTransactionId();
      lock (_txnIdUriMap)
      {
        _txnIdUriMap.Add(txnId, uri);
      }

      return txnId;
    }

    /// <summary>
    /// Rolls back both records of one request, used for a failed send and for a mismatched reply.
    /// </summary>
    private void RemoveFromQueryContextTxnIdMap(string uri, int txnId)
    {
      RemoveFromQueryContextMap(uri);
      RemoveFromTxnIdUriMap(txnId);
    }

    private void RemoveFromQueryContextMap(string uri)
    {
      lock (_queryContextMap)
      {
        _queryContextMap.Remove(uri);
      }
    }

    private void RemoveFromTxnIdUriMap(int txnId)
    {
      lock (_txnIdUriMap)
      {
        _txnIdUriMap.Remove(txnId);
      }
    }

    private void NotifyError(string uri, Exception error)
    {
      if (_OnAlarmQueryError != null)
      {
        _OnAlarmQueryError(uri, RequestType.Alarm, null, error);
      }
    }

    /// <summary>
    /// Starts a query for one alarm and returns whether it was sent. It returns false for an empty
    /// URI, an alarm already pending, a device or alarm the model does not hold, a lost race on the
    /// add, or a failed send; in that last case both map entries are undone.
    /// </summary>
    public bool Execute(string deviceUri, string alarmUri)
    {
      if (string.IsNullOrEmpty(deviceUri) || string.IsNullOrEmpty(alarmUri))
        return false;

      QueryContext qctx;

      lock (_queryContextMap)
      {
        if (_queryContextMap.TryGetValue(alarmUri, out qctx))
        {
          if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
          {
            Log.Write(LogDictionary.Category.CcspAdapter, string.Format("CcspAlarmDiscoveryHelper:Execute()-> Duplicate execute on Uri = [{0}]", alarmUri));
          }
          return false;
        }
      }

      Device device = _dataModel.Retrieve<Device>(deviceUri);
      Alarm alarm = _dataModel.Retrieve<Alarm>(alarmUri);

      if (device == null || alarm == null)
      {
        return false;
      }

      qctx = new QueryContext(device, alarm);

      // The context is added before sending so a fast reply already finds it; the add checks
      // again, as another thread may have added the same alarm since the check above.
      lock (_queryContextMap)
      {
        if (!_queryContextMap.TryAdd(alarm.Uri, qctx))
        {
          return false;
        }
      }

      int txnId = NewTransactionId(alarmUri);

      string[] propPath = CcspUriParser.ToArray(alarm.Uri);

      if (_ccspClient.Send(txnId, propPath, CmdType.Query, PropType.NULL, null, AlarmQueryResponseHandler))
      {
        return true;
      }

      RemoveFromQueryContextTxnIdMap(alarmUri, txnId);
      return false;

    }
    
    /// <summary>
    /// Handles a query reply. The transaction id must map to exactly the URI the reply names;
    /// otherwise both records for that id are dropped and a QueryUriMismatch error is reported. The
    /// id is released before the context lookup, so after this point only the context map still
    /// holds the request.
    /// </summary>
    private void AlarmQueryResponseHandler(string alarmUri, PropertyDictionary properties, int transactionId)
    {
      string saveUri;
      bool known;
      lock (_txnIdUriMap)
      {
        known = _txnIdUriMap.TryGetValue(transactionId, out saveUri);
      }
      if (!known || saveUri != alarmUri)
      {
        if (known)
        {
          RemoveFromQueryContextTxnIdMap(saveUri, transactionId);
        }
        NotifyError(saveUri, new CcspError(ErrorMessage.QueryUriMismatch));
        return;
      }

      RemoveFromTxnIdUriMap(transactionId);

      QueryContext qctx = null;

      lock (_queryContextMap)
      {
        if (!_queryContextMap.TryGetValue(alarmUri, out qctx) || qctx == null)
        {
          if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
          {
            Log.Write(LogDictionary.Category.CcspAdapter, string.Format("CcspAlarmDiscoveryHelper:AlarmQueryResponseHandler()-> Failed to get query context for alarm uri [{0}]", alarmUri));
          }

          NotifyError(alarmUri, new CcspError(ErrorMessage.NullQueryContext));
          return;
        }
      }

      Alarm alarm = qctx.Alarm as Alarm;
      if (alarm == null)
      {
        NotifyError(alarmUri, new CcspError(ErrorMessage.AlarmNull));
        return;
      }

      // When the reply carries a GUI hint string, its 'R' item is added to the reply's properties
      // as the reference parameter URI, so the model update below stores it with the other values.
      string gui_hint_string = CcspGuiHintPropertyParser.GetGuiHintString(properties);
      if (!string.IsNullOrEmpty(gui_hint_string))
      {
        string arg_param_uri = CcspGuiHintPropertyParser.GetAlarmSpecificGuiHintItem(gui_hint_string, 'R');
        properties.Add(BindingDictionary.Alarm.ReferenceParamUri, arg_param_uri);
      }

      _dataModel.Update<Alarm>(alarmUri, properties);

      // QueryCompleted is set only once the reply's properties have been written to the model.
      alarm.QueryCompleted = true;

      // The context is removed before the callback, so an Execute for this alarm made from inside
      // the callback is not rejected as a duplicate.
      RemoveFromQueryContextMap(alarmUri);

      if (_OnAlarmQueryCompleted != null)
      {
        _OnAlarmQueryCompleted(alarmUri, RequestType.Alarm, alarm);
      }
    }
  }
}
