/*
 * Asks a device for its alarm topology over a CcspClient and turns the returned bytes into Alarm
 * entries in the data model. Execute registers a QueryContext under the device URI, records a
 * transaction id for it and sends an Invoke for ALARM_TOPOLOGY. AlarmTopologyResponseHandler
 * checks the id against the URI, decodes one alarm per four-byte slot, adds and updates each in
 * the model, flags the device as done and passes the new alarms to the completion callback.
 * Failures and an inactive device are reported through the error callback with
 * RequestType.AlarmTopology.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Alarms;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.AppModel;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Devices;
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using Jalvelin.VALRETEC.CCS.Client.Framework.LogService;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp
{
  internal class CcspAlarmTopologyDiscoveryHelper
  {
    private CcspClient _ccspClient;
    /// <summary>
    /// Pending topology queries keyed by device URI, so each device has at most one in flight.
    /// </summary>
    private readonly Dictionary<string, QueryContext> _queryContextMap = new Dictionary<string, QueryContext>();
    /// <summary>
    /// Maps each outstanding transaction id to the device URI it was sent for.
    /// </summary>
    private readonly Dictionary<int, string> _txnIdUriMap = new Dictionary<int, string>();
    private OnAlarmTopologyQueryComplete _OnAlarmTopologyQueryCompleted;
    private OnError _OnAlarmQueryError;

    private Model _dataModel;

    #region QueryContext

    private class QueryContext
    {
      public IDevice Device { get; private set; }

      public QueryContext(IDevice device)
      {
        this.Device = device;
      }
    }

    #endregion

    public CcspAlarmTopologyDiscoveryHelper(Model model, CcspClient ccspClient, OnAlarmTopologyQueryComplete callback, OnError error)
    {
      _dataModel = model;
      _ccspClient = ccspClient;
      _OnAlarmTopologyQueryCompleted = callback;
      _OnAlarmQueryError = error;
    }

    /// <summary>
    /// Drops the pending query for the given device, if there is one, and reports it as a
    /// DeviceInactive error. The lookup and the removal share one lock, so two concurrent calls
    /// cannot both report the same context.
    /// </summary>
    public void HandleDeviceInactive(string deviceUri)
    {
      QueryContext qctx = null;
      lock (_queryContextMap)
      {
        _queryContextMap.TryGetValue(deviceUri, out qctx);
        _queryContextMap.Remove(deviceUri);
      }

      if (qctx != null)
      {
        NotifyError(qctx.Device.Uri, new CcspError(ErrorMessage.DeviceInactive));
      }
    }

    public void Dump()
    {
      StringBuilder sb = new StringBuilder(1024);

      sb.Append("Dumping CcspAlarmTopologyDiscoveryHelper");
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

    private int NewTransactionId(string uri)
    {
      int txnId = _ccspClient.NewTransactionId();
      lock (_txnIdUriMap)
      {
        _txnIdUriMap.Add(txnId, uri);
      }

      return txnId;
    }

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
        _OnAlarmQueryError(uri, RequestType.AlarmTopology, null, error);
      }
    }

    /// <summary>
    /// Starts a topology query for one device and returns whether it was sent. False is returned
    /// for an empty URI, a device already pending, a device the model does not hold, a lost race on
    /// the add, or a failed send, which also undoes both map entries.
    /// </summary>
    public bool Execute(string uri)
    {
      if (string.IsNullOrEmpty(uri))
        return false;

      QueryContext qctx;

      lock (_queryContextMap)
      {
        if (_queryContextMap.TryGetValue(uri, out qctx))
        {
          if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
          {
            Log.Write(LogDictionary.Category.CcspAdapter, string.Format("CcspAlarmTopologyDiscoveryHelper:Execute()-> Duplicate execute on Uri = [{0}]", uri));
          }
          return false;
        }
      }

      Device device = _dataModel.Retrieve<Device>(uri);

      if (device == null)
      {
        return false;
      }

      qctx = new QueryContext(device);

      // The add checks again, as another thread may have added the same device since the check
      // above.
      lock (_queryContextMap)
      {
        if (!_queryContextMap.TryAdd(device.Uri, qctx))
        {
          return false;
        }
      }

      int txnId = NewTransactionId(uri);

      string[] propPath = CcspUriParser.ToArray(uri);

      if (_ccspClient.Send(txnId, propPath, CmdType.Invoke, PropType.ALARM_TOPOLOGY, null, AlarmTopologyResponseHandler))
      {
        return true;
      }

      RemoveFromQueryContextTxnIdMap(device.Uri, txnId);
      return false;
    }

    /// <summary>
    /// Handles the topology reply. An id that is unknown or maps to another URI gives a
    /// QueryUriMismatch error. Otherwise the id is released, and every later error return removes
    /// the context itself before reporting.
    /// </summary>
    private void AlarmTopologyResponseHandler(string uri, PropertyDictionary properties, int transactionId)
    {
      string saveUri;
      bool known;
      lock (_txnIdUriMap)
      {
        known = _txnIdUriMap.TryGetValue(transactionId, out saveUri);
      }
      if (!known || saveUri != uri)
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
        if (!_queryContextMap.TryGetValue(uri, out qctx) || qctx == null)
        {
          if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
          {
            Log.Write(LogDictionary.Category.CcspAdapter, string.Format("CcspAlarmTopologyDiscoveryHelper:AlarmTopologyResponseHandler()-> Failed to get query context [{0}]", uri));
          }

          NotifyError(uri, new CcspError(ErrorMessage.NullQueryContext));
          return;
        }
      }

      byte[] bytes;

      byte[][] propValue;
      // Only the first byte array of the ALARM_TOPOLOGY property is decoded; a missing property or
      // an empty array ends the query with AlarmTopologyWrong.
      if (properties.TryGetValue<byte[][]>(PropType.ALARM_TOPOLOGY.ToString(), out propValue) && propValue.Length > 0)
      {
        bytes = propValue[0];
      }
      else
      {
        RemoveFromQueryContextMap(uri);
        NotifyError(uri, new CcspError(ErrorMessage.AlarmTopologyWrong));
        return;
      }

      int num_inactive = 0;
      int num_unack = 0;
      int num_active = 0;
      int num_deactive = 0;
      int num_muted = 0;

      var device = qctx.Device as Device;

      if (device == null)
      {
        RemoveFromQueryContextMap(uri);
        NotifyError(uri, new CcspError(ErrorMessage.DeviceNotFound));
        return;
      }

      // The second element of the parsed URI must have at least three dot-separated parts. Alarm
      // URIs then sit under base U.1 for a device URI U, so the slot at offset 8 becomes U.1.2.
      string[] uri_parts = CcspUriParser.ToArray(uri)[1].Split(ConstantDictionary.Dot);
      string base_uri = "";
      if (uri_parts.Count() >= 3) //Uri with format like: 0.1.1 only need append .1
      {
        base_uri = uri + ConstantDictionary.Dot + "1";
      }
      else
      {
        if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
        {
          Log.Write(LogDictionary.Category.CcspAdapter, string.Format("CcspAlarmTopologyDiscoveryHelper:AlarmTopologyResponseHandler()-> Wrong uri format [{0}]", uri));
        }

        RemoveFromQueryContextMap(uri);
        NotifyError(uri, new CcspError(ErrorMessage.QueryUriWrongFormat));
        return;
      }

      List<IAlarm> issued_alarms = new List<IAlarm>();

      // Each slot is four bytes, and a remainder shorter than a slot is ignored: 10 bytes give
      // slots at offsets 0 and 4 only.
      for (int offset = 0; offset + 4 <= bytes.Length; offset += 4)
      {
        // Bit value 8 of the flag byte marks the slot inactive. Such a slot gets no Alarm, but the
        // index still advances, so later alarms keep their slot number as Id and URI suffix.
        if ((bytes[offset + 1] & 8) != 0)
        {
          ++num_inactive;

          continue;
        }

        Alarm alarm = new Alarm();

        PropertyDictionary pd = new PropertyDictionary();

        // Flag byte bits: 1 goes to Hidden as a bool; 2 to Active, 4 to Acknowledge, 16 to Disable
        // and 32 to Mute, each as 0 or 1. A flag byte of 0x06 gives Active 1 and Acknowledge 1.
        pd.Add(BindingDictionary.Alarm.Hidden, (bytes[offset + 1] & 1) != 0);
        pd.Add(BindingDictionary.Alarm.Device, device);

        string alarm_uri = base_uri + ConstantDictionary.Dot + (offset / 4);
        pd.Add(BindingDictionary.Alarm.Id, offset / 4);
        
        // Byte 0 is the priority, in the range 0 to 255.
        int priority = bytes[offset] & 255;
        pd.Add(BindingDictionary.Alarm.Priority, priority);

        int state_value = (bytes[offset + 1] & 2) >> 1;
        bool active = state_value != 0;
        if (state_value != 0)
        {
          ++num_active;
        }
        pd.Add(BindingDictionary.Alarm.Active, state_value);

        state_value = (bytes[offset + 1] & 4) >> 2;
        if (state_value != 0)
        {
          ++num_unack;
        }
        pd.Add(BindingDictionary.Alarm.Acknowledge, state_value);
        
        state_value = (bytes[offset + 1] & 16) >> 4;
        if (state_value != 0)
        {
          ++num_deactive;
        }
        pd.Add(BindingDictionary.Alarm.Disable, state_value);
        
        state_value = (bytes[offset + 1] & 32) >> 5;
        if (state_value != 0)
        {
          ++num_muted;
        }

        pd.Add(BindingDictionary.Alarm.Mute, state_value);

        // Bytes 2 and 3 form a big-endian count: 0x01 and 0x02 give 258.
        int count = (bytes[offset + 2] << 8) + bytes[offset + 3];
        pd.Add(BindingDictionary.Alarm.Count, count);

        //Time Issued can't get at this moment, UX team required show "Please Check Fault Log" when TimeIssued is empty, so temporarily assign manually here
        if (active)
        {
          string issued_time = "Please Check Fault Log";
          pd.Add(BindingDictionary.Alarm.TimeIssued, issued_time);
        }

        // The empty Alarm is added under its URI first and then filled by the update, so the model
        // holds the entry before its properties are applied.
        _dataModel.Add<Alarm>(alarm_uri, alarm);

        _dataModel.Update<Alarm>(alarm_uri, pd);

        issued_alarms.Add(alarm);
      }

      // Completion is flagged and the context removed only after all slots are parsed; an error
      // return above removes the context itself.
      device.QueryAlarmTopologyCompleted = true;

      // The context is removed under device.Uri, the key Execute added it under.
      RemoveFromQueryContextMap(device.Uri);

      if (_OnAlarmTopologyQueryCompleted != null)
      {
        // The callback gets the alarms in slot order with inactive slots left out. The list is
        // empty when every slot was inactive or the array held fewer than four bytes.
        _OnAlarmTopologyQueryCompleted(uri, RequestType.AlarmTopology, issued_alarms);
      }
    }
  }
}
