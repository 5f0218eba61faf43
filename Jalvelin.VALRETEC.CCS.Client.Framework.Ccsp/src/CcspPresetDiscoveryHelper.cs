using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Devices;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.AppModel;
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using Jalvelin.VALRETEC.CCS.Client.Framework.LogService;
namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp
{
    internal class CcspPresetDiscoveryHelper
    {
        public CcspPresetDiscoveryHelper(Model dataModel, CcspClient ccspClient, 
            OnPresetQueryComplete callback, OnError error)
        {
            _ccspClient = ccspClient;
            _OnPresetQueryCompleted = callback;
            _dataModel = dataModel;
            _OnPresetQueryError = error;
        }

        private int NewTransactionId()
        {
            return _ccspClient.NewTransactionId();
        }

        public bool Execute(string deviceUri, string presetUri, string command, object presetData)
        {
            if (string.IsNullOrEmpty(deviceUri) || string.IsNullOrEmpty(presetUri)
                || string.IsNullOrEmpty(command))
            {
                if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
                {
                    Log.Write(LogDictionary.Category.CcspAdapter,
                        string.Format("CcspPresetDiscoveryHelper:Execute()-> Bad arguments Preset Uri = [{0}] Query Type = [{1}]",
                        presetUri, command));
                }
                return false;
            }

            Device device = _dataModel.Retrieve<Device>(deviceUri);
            if (device == null)
            {
                return false;
            }

            string slotUri = "";
            string presetId = "-1";
          

            OnPropertyChange cb;
            if (command == PresetCommand.ClientRead || command == PresetCommand.ClientWrite)
            {
                cb = ClientPresetResponseHandler;
            }
            else
            {
                string[] parts = presetUri.Substring(deviceUri.Length + 1).Split('.');

                if (parts.Count() < 1)
                {
                    return false;
                }

                string deviceCode = parts[0];

                //Get Preset Id from preset uri
                if (parts.Count() > 1)
                {
                    presetId = parts[1];
                }

                if (deviceCode == "AllDevice")
                {
                    slotUri = "Slot";
                    cb = AllPresetResponseHandler;
                }
                else if (deviceCode == "System")
                {
                    slotUri = "Sys";
                    cb = SystemPresetResponseHandler;
                }
                else
                {
                    parts = device.Uri.Split('.');
                    string slotId = parts[parts.Count() - 1];
                    slotUri = "Slot" + slotId;
                    cb = DevicePresetResponseHandler;
                }

                deviceUri = CcspUriParser.ToElements(deviceUri).Item1 + ":1";
            }


            int transactionId = -1;

            bool sent = true;

            lock (_queryContextMap)
            {
                //List
                if (command == PresetCommand.List)
                {
                    string[] values = new string[] { slotUri };

                    transactionId = NewTransactionId();

                    sent = _ccspClient.Send(transactionId,
                            CcspUriParser.ToArray(deviceUri),
                            CmdType.Invoke,
                            PropType.SERVER_PRESET_LIST,
                            values, cb);
                }
                //Save
                else if (command == PresetCommand.Save)
                {
                    string[] values = new string[] { slotUri, presetId, (string)presetData };

                    transactionId = NewTransactionId();

                    sent = _ccspClient.Send(transactionId,
                                CcspUriParser.ToArray(deviceUri),
                                CmdType.Invoke,
                                PropType.SERVER_PRESET_SAVE,
                                values, cb);
                }
                //Load
                else if (command == PresetCommand.Load)
                {
                    string[] values = new string[] { slotUri, presetId };

                    transactionId = NewTransactionId();

                    sent = _ccspClient.Send(transactionId,
                                CcspUriParser.ToArray(deviceUri),
                                CmdType.Invoke,
                                PropType.SERVER_PRESET_LOAD,
                                values, cb);
                }
                //Delete
                else if (command == PresetCommand.Delete)
                {
                    string[] values = new string[] { slotUri, presetId };

                    transactionId = NewTransactionId();

                    sent = _ccspClient.Send(transactionId,
                                CcspUriParser.ToArray(deviceUri),
                                CmdType.Invoke,
                                PropType.SERVER_PRESET_DELETE,
                                values, cb);
                }
                //Rename
                else if (command == PresetCommand.Rename)
                {
                    string[] values = new string[] { slotUri, presetId, (string)presetData };

                    transactionId = NewTransactionId();
                    sent = _ccspClient.Send(transactionId,
                        CcspUriParser.ToArray(deviceUri),
                        CmdType.Invoke,
                        PropType.SERVER_PRESET_RENAME,
                        values, cb);
                }
                //Metadata
                else if (command == PresetCommand.Metadata)
                {
                    string[] values = new string[] { slotUri, presetId };

                    transactionId = NewTransactionId();

                    sent = _ccspClient.Send(transactionId,
                        CcspUriParser.ToArray(deviceUri),
                        CmdType.Invoke,
                        PropType.SERVER_PRESET_METADATA,
                        values, cb);
                }
                //Client read
                else if (command == PresetCommand.ClientRead)
                {   
                    transactionId = NewTransactionId();

                    sent = _ccspClient.Send(transactionId,
                        CcspUriParser.ToArray(deviceUri),
                        CmdType.Invoke,
                        PropType.PRESET_READ,
                        null , cb);                   
                }
                else if( command == PresetCommand.ClientWrite)
                {
                    byte[][] data = new byte[1][];
                    data[0] = (byte[])presetData;

                    transactionId = NewTransactionId();
                    
                    sent = _ccspClient.Send(transactionId,
                        CcspUriParser.ToArray(deviceUri),
                        CmdType.Invoke,
                        PropType.PRESET_WRITE,
                        data, cb);
                }

                if (sent == true)
                {
                    QueryContext queryContext = new QueryContext(device, presetUri, command);
                    _queryContextMap.Add(transactionId, queryContext);
                }
                else
                {
#if DEBUG
                    if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
                        Log.Write(LogDictionary.Category.CcspAdapter, "PresetDiscoveryHelper:Execute():WeSend() failed");
#endif
                    return false;
                }
            
            }//lock

            return true;
        }

        private void SystemPresetResponseHandler(string deviceUri, PropertyDictionary properties, int transactionId)
        {
            PresetResponseHandler("System", properties, transactionId);
        }

        private void DevicePresetResponseHandler(string deviceUri, PropertyDictionary properties, int transactionId)
        {
            PresetResponseHandler("Device", properties, transactionId);
        }

        private void AllPresetResponseHandler(string deviceUri, PropertyDictionary properties, int transactionId)
        {
            PresetResponseHandler("AllDevice", properties, transactionId);
        }

        private void PresetResponseHandler(string presetType, PropertyDictionary properties, int transactionId)
        {
            if (properties.ContainsKey(PropType.SERVER_PRESET_LIST.ToString()))
            {
                PresetListResponseHandler(presetType, properties, transactionId);
            }

            if (properties.ContainsKey(PropType.SERVER_PRESET_METADATA.ToString()))
            {
                PresetMetadataResponseHandler(presetType, properties, transactionId);
            }
            else
            {
                PresetOperationResponseHandler(presetType, properties, transactionId);
            }
        }

        private bool PresetListResponseHandler(string presetType, PropertyDictionary properties, int transactionId)
        {
            QueryContext queryContext;
            Device modelDevice = null;

            lock (_queryContextMap)
            {
                if (!_queryContextMap.TryGetValue(transactionId, out queryContext))
                {
                    return false; //not found the cache for this query
                }
                modelDevice = queryContext.ModelDevice;
                _queryContextMap.Remove(transactionId);
            }

            if (modelDevice == null)
            {
                return false;
            }

            string presetUri = queryContext.PresetUri;

            //Successful response
            PresetList presetList = new PresetList();
            string errMsg = "";
            string command = PresetCommand.List;

            byte[][] parts;
            if (properties.TryGetValue<byte[][]>(PropType.SERVER_PRESET_LIST.ToString(), out parts))
            {
                if (parts != null)
                {
                    for (int i = 0; i < parts.Count(); i++)
                    {
                        string line = System.Text.Encoding.UTF8.GetString(parts[i], 0, parts[i].Length);
                        if (!string.IsNullOrEmpty(line))
                        {
                            string[] values = line.Split(',');
                            if (3 <= values.Count())
                            {
                                Preset preset = new Preset();
                                preset.Id = Convert.ToInt32(values[1]);
                                preset.Name = values[2];
                                preset.Uri = presetUri + "." + values[1];
                                presetList.Add(preset);
                            }
                        }//if (!string.IsNullOrEmpty(line))
                    }//for (int i = 0; i < parts.Count(); i++)
                    presetList.Sort();
                    _dataModel.Remove<PresetList>(presetUri);
                    _dataModel.Add<PresetList>(presetUri, presetList);

                    _OnPresetQueryCompleted(presetUri, command, presetList);

                    return true;

                }//if (parts != null)
                
            }//if (properties.TryGetValue<byte[][]>(PropType.SERVER_PRESET_LIST.ToString(), out parts))
            
            //check Error        
            object errVal;
            if( properties.TryGetValue<object>(PropType.ERROR.ToString(), out errVal))
            {
                errMsg = CcspPresetDiscoveryHelper.ErrorMsgListPreset.Format();
                _OnPresetQueryCompleted(queryContext.PresetUri, queryContext.Command, errMsg);

                return true;
            }

            errMsg = CcspPresetDiscoveryHelper.ErrorMsgInvalidRsp.Format(queryContext.Command);
            _OnPresetQueryCompleted(queryContext.PresetUri, queryContext.Command, errMsg);
            return true;
        }

        private bool PresetMetadataResponseHandler(string presetType, PropertyDictionary properties, int transactionId)
        {
            QueryContext queryContext;
            Device modelDevice = null;

            lock (_queryContextMap)
            {
                if (!_queryContextMap.TryGetValue(transactionId, out queryContext))
                {
                    return false; //not found the cache for this query
                }
                modelDevice = queryContext.ModelDevice;
                _queryContextMap.Remove(transactionId);
            }

            if (modelDevice == null)
            {
                return false;
            }

            string presetUri = queryContext.PresetUri;

            //Successful response
            PresetList presetList = new PresetList();
            string errMsg = "";
            string command = PresetCommand.Metadata;
            byte[][] parts;
            if (properties.TryGetValue<byte[][]>(PropType.SERVER_PRESET_METADATA.ToString(), out parts) && parts != null)
            {                
                string desc = System.Text.Encoding.UTF8.GetString(parts[0], 0, parts[0].Length);
                string pid = System.Text.Encoding.UTF8.GetString(parts[1], 0, parts[1].Length);
                string name = System.Text.Encoding.UTF8.GetString(parts[2], 0, parts[2].Length);
                string time = System.Text.Encoding.UTF8.GetString(parts[3], 0, parts[3].Length);

                Preset preset = new Preset();
                preset.Id = Convert.ToInt32(pid);
                preset.Name = name;
                preset.Metadata = pid + ",\n" + name + ",\n" + desc + ",\n" + time;
                preset.Uri = presetUri;
                presetList.Add(preset);

                _OnPresetQueryCompleted(presetUri, command, presetList);

                return true;
            }
            
            //check Error        
            object errVal;
            if (properties.TryGetValue<object>(PropType.ERROR.ToString(), out errVal))
            {
                errMsg = CcspPresetDiscoveryHelper.ErrorMsgPresetMetadata.Format();
                _OnPresetQueryCompleted(queryContext.PresetUri, queryContext.Command, errMsg);

                return true;
            }

            errMsg = CcspPresetDiscoveryHelper.ErrorMsgInvalidRsp.Format(queryContext.Command);
            _OnPresetQueryCompleted(queryContext.PresetUri, queryContext.Command, errMsg);
            return true;
                       
        }
        private bool PresetOperationResponseHandler(string presetType, PropertyDictionary properties, int transactionId)
        {
            QueryContext queryContext;
            Device modelDevice = null;

            lock (_queryContextMap)
            {
                if (!_queryContextMap.TryGetValue(transactionId, out queryContext))
                {
                    return false; //not found the cache for this query
                }
                modelDevice = queryContext.ModelDevice;
                _queryContextMap.Remove(transactionId);
            }

            if (modelDevice == null)
            {
                return false;
            }

            string presetUri = queryContext.PresetUri;
            string errMsg = "";
            string command = "";

            byte[][] parts;

            if(properties.TryGetValue<byte[][]>(PropType.SERVER_PRESET_SAVE.ToString(), out parts))
            {
                command = PresetCommand.Save;
            }
            else if(properties.TryGetValue<byte[][]>(PropType.SERVER_PRESET_LOAD.ToString(), out parts))
            {
                command = PresetCommand.Load;
            }
            else if (properties.TryGetValue<byte[][]>(PropType.SERVER_PRESET_RENAME.ToString(), out parts))
            {
                command = PresetCommand.Rename;
            }
            else if (properties.TryGetValue<byte[][]>(PropType.SERVER_PRESET_DELETE.ToString(), out parts))
            {
                command = PresetCommand.Delete;
            }
            else
            {
                object err;
                if (properties.TryGetValue<object>(PropType.ERROR.ToString(), 
                    out err))
                {
                    if (queryContext.Command == PresetCommand.Save)
                    {
                        if (presetType == "System")
                        {
                            errMsg = CcspPresetDiscoveryHelper.ErrorMsgSaveSystemPreset.Format();
                        }
                        else
                        {
                            errMsg = CcspPresetDiscoveryHelper.ErrorMsgSaveDevicePreset.Format();
                        }
                    }
                    else
                    {
                        errMsg = CcspPresetDiscoveryHelper.ErrorMsgOprnPreset.Format(queryContext.Command);
                    }
                    _OnPresetQueryCompleted(queryContext.PresetUri, queryContext.Command, errMsg);

                    return true;
                }
            }

            if(parts != null && parts.Count() == 1)
            {
                string line = System.Text.Encoding.UTF8.GetString(parts[0], 0, parts[0].Length);
                if (!string.IsNullOrEmpty(line))
                {
                    string[] values = line.Split(',');
                    if (3 == values.Count())
                    {
                        PresetList presetList = new PresetList();
                        Preset preset = new Preset();
                        preset.Id = Convert.ToInt32(values[1]);
                        preset.Name = values[2];
                        preset.Uri = presetUri;
                       
                        presetList.Add(preset);

                        _OnPresetQueryCompleted(presetUri, command, presetList);

                        return true;
                    }
                }//if (!string.IsNullOrEmpty(line))
            }//part != null

            //Error
            errMsg = CcspPresetDiscoveryHelper.ErrorMsgInvalidRsp.Format(queryContext.Command);
            _OnPresetQueryCompleted(queryContext.PresetUri, queryContext.Command, errMsg);

            return true;
        }

        private void ClientPresetResponseHandler(string deviceUri, PropertyDictionary properties, int transactionId)
        {
            QueryContext queryContext;
            //Search the queroy context using the transaction Id
            lock (_queryContextMap)
            {
                if (!_queryContextMap.TryGetValue(transactionId, out queryContext))
                {
                    return; //not found the cache for this query
                }
                _queryContextMap.Remove(transactionId);
            }

            int err = Utility.CheckForError(properties);
           
            if (queryContext.Command == PresetCommand.ClientRead)
            {
                if (err != 0)
                {
                    NotifyError(deviceUri, queryContext.Command, new CcspError(string.Format(ErrorMessage.FailToReadClientPreset, deviceUri, err)));
                    return;
                }
                byte[][] data;
                if (properties.TryGetValue<byte[][]>(PropType.PRESET_READ.ToString(), out data))
                {
                    _OnPresetQueryCompleted(deviceUri, queryContext.Command, data[0]);
                }
                else
                {
                    NotifyError(deviceUri, queryContext.Command, new CcspError(string.Format(ErrorMessage.FailToReadClientPreset, deviceUri, err)));
                }
            }
            else if (queryContext.Command == PresetCommand.ClientWrite)
            {
                if (err != 0)
                {
                    NotifyError(deviceUri, queryContext.Command, new CcspError(string.Format(ErrorMessage.FailToWriteClientPreset, deviceUri, err)));
                    return;
                }
                
               _OnPresetQueryCompleted(deviceUri, queryContext.Command, null);
            }

            return;
        }

        private void NotifyError(string uri, string command, Exception error)
        {
            if (_OnPresetQueryError != null)
            {
                _OnPresetQueryError(uri, RequestType.Preset, command, error);
            }
        }


        #region Error Message
        class ErrorMsgOprnPreset
        {
            public static string Format(string command)
            {
                string cmd = command.ToLowerInvariant();

                string errMsg = string.Format("Failed to {0} the preset.\nThe preset might have been deleted",
                    cmd);

                if (command == PresetCommand.Rename)
                {            
                    errMsg += " or a preset with the same name already exists";
                    errMsg += ".\nPlease refresh the preset list before you try again.";

                }
                else if (command == PresetCommand.Load)
                {
                    errMsg += " or the device is currently under upgrade process";
                    errMsg += ".\nPlease refresh the preset list and wait until the upgrade process completes before you try again.";
                }

                return errMsg;
            }
        }

        class ErrorMsgListPreset
        {
            public static string Format()
            {                
              return "Failed to retrieve the preset list.";
            }
        }

        class ErrorMsgPresetMetadata
        {
            public static string Format()
            {
                string errMsg = string.Format("Failed to retrieve the preset metadata.\n" +
                "The preset might have been deleted.\n" +
                 "Please refresh the preset list before you try again.");

                return errMsg;
            }
        }

        class ErrorMsgSaveSystemPreset
        {
            public static string Format()
            {
                string errMsg = string.Format("Failed to create new preset.\n" +
                    "You may have exceeded the maximum number of 20 system presets, a preset with the same name might already exist, or a device might be currently under upgrade process.\n" +
                "Please refresh the System Presets list and wait until the upgrade process completes before you try again.");

                return errMsg;
            }
        }

        class ErrorMsgSaveDevicePreset
        {
            public static string Format()
            {
                string errMsg = string.Format("Failed to create new preset.\n" +
                    "You may have exceeded the maximum number of 100 module presets, a preset with the same name might already exist, or the device might be currently under upgrade process.\n" +
                "Please refresh the All Module Presets list and wait until the upgrade process completes before you try again.");

                return errMsg;
            }
        }

        class ErrorMsgInvalidRsp
        {
            public static string Format(string command)
            {
                if (command == PresetCommand.Metadata)
                {
                    string errMsg = string.Format("Failed to retrieve the preset metadata.\n" +
                    "Invalid module response.");
                    
                    return errMsg;
                }
                else if (command == PresetCommand.List)
                {
                    string errMsg = string.Format("Failed to retrieve the preset list.\n" +
                        "Invalid module response.");
                    
                    return errMsg;
                }
                else if (command == PresetCommand.Save)
                {
                    string errMsg = string.Format("Failed to create new preset.\n" +
                       "Invalid module response.");
                   
                    return errMsg;
                }
                else
                {
                    string cmd = command.ToLowerInvariant();

                    string errMsg = string.Format("Failed to {0} the preset.\n" +
                           "Invalid module response.", cmd);

                    return errMsg;
                }
            }
        }
        #endregion

        //Context for each query. Once response is received, this will allow us to
        //fill in rest of data before passing back to UI
        class QueryContext
        {
            public PresetList PresetList { get; set; }
            public Device ModelDevice { get; set; }
            public string PresetUri { get; set; }
            public string Command { get; set; }

            public QueryContext(Device device, string presetUri, string command)
            {
                ModelDevice = device;
                PresetUri = presetUri;
                Command = command;
            }
        }

        CcspClient _ccspClient;
        OnPresetQueryComplete _OnPresetQueryCompleted;
        Model _dataModel;
        OnError _OnPresetQueryError;
        Dictionary<int, QueryContext> _queryContextMap = new Dictionary<int,QueryContext>();

        public void Dump()
        {
            StringBuilder message = new StringBuilder(1024);
            message.Append("Dumping CcspPresetDiscoveryHelper");

            lock (_queryContextMap)
            {
                foreach (var q in _queryContextMap)
                {
                    message.AppendFormat("\n\tDevice-Uri: {0} Command{1}", q.Value.ModelDevice.Uri, q.Value.Command);
                }
            }

            Log.Write(LogDictionary.Category.CcspAdapter, message.ToString());
        }             
    }

    #region Method Calls

    internal class CcspMethodCallHelper
    {
        #region Error Message
        class ErrorMethodCall
        {
            public static string Format(string command)
            {
                return string.Format("Method call failed: {0}.", command);
            }
        }
        #endregion

        public CcspMethodCallHelper(Model dataModel, CcspClient ccspClient, OnMethodCallComplete callback)
        {
            _ccspClient = ccspClient;
            _OnMethodCallComplete = callback;
            _dataModel = dataModel;
        }

        public bool Execute(string uri, string command, object commandArgs)
        {
            if (string.IsNullOrEmpty(uri) || string.IsNullOrEmpty(command))
            {
                if (Log.CanWrite(Jalvelin.VALRETEC.CCS.Client.Framework.LogService.LogDictionary.Category.CcspAdapter))
                {
                    Log.Write(Jalvelin.VALRETEC.CCS.Client.Framework.LogService.LogDictionary.Category.CcspAdapter,
                        string.Format("CcspMethodCallHelper:Execute()-> Bad arguments Device Uri = [{0}], Method name = [{1}]",
                        uri, command));
                }
                return false;
            }

            Device device = _dataModel.Retrieve<Device>(uri);
            if (device == null)
            {
                return false;
            }

            PropType cmdType = PropType.NULL;

            cmdType = Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.CcspDictionary.StrToProp(command);
            if (cmdType == PropType.NULL)
            {
                return false;
            }

            int transactionId;
            lock (_queryContextMap)
            {
                transactionId = _ccspClient.NewTransactionId();

                if (_ccspClient.Send(transactionId,
                    CcspUriParser.ToArray(uri),
                    CmdType.Invoke,
                    cmdType,
                    commandArgs,
                    MethodCallResponseHandler))
                {
                    QueryContext queryContext = new QueryContext(device, command);
                    _queryContextMap.Add(transactionId, queryContext);
                }
                else
                {
#if DEBUG
                    if (Log.CanWrite(Jalvelin.VALRETEC.CCS.Client.Framework.LogService.LogDictionary.Category.CcspAdapter))
                        Log.Write(Jalvelin.VALRETEC.CCS.Client.Framework.LogService.LogDictionary.Category.CcspAdapter, "MethodCallHelper:Execute():WeSend() failed");
#endif
                    return false;
                }
            }//lock

            return true;
        }

        private void MethodCallResponseHandler(string uri, PropertyDictionary properties, int transactionId)
        {
            if (properties.ContainsKey(PropType.SERVER_PRESET_LIST.ToString()))
            {
                return;
            }

            QueryContext queryContext;
            Device modelDevice = null;

            lock (_queryContextMap)
            {
                if (!_queryContextMap.TryGetValue(transactionId, out queryContext))
                {
                    return; //not found the cache for this query
                }
                modelDevice = queryContext.ModelDevice;
                _queryContextMap.Remove(transactionId);
            }

            if (modelDevice == null)
            {
                return;
            }
          
            if (Utility.CheckForError(properties) != 0)
            {
                _OnMethodCallComplete(uri, queryContext.Command, 
                    CcspMethodCallHelper.ErrorMethodCall.Format(queryContext.Command));
                return;
            }

            _OnMethodCallComplete(uri, queryContext.Command, properties);
            return;
        }

        //Context for each query. Once response is received, this will allow us to
        //fill in rest of data before passing back to UI
        class QueryContext
        {
            public Device ModelDevice { get; set; }
            public string Command { get; set; }

            public QueryContext(Device device, string command)
            {
                ModelDevice = device;
                Command = command;
            }
        }

        CcspClient _ccspClient;
        OnMethodCallComplete _OnMethodCallComplete;
        Model _dataModel;
        Dictionary<int, QueryContext> _queryContextMap = new Dictionary<int, QueryContext>();

        public void Dump()
        {
            StringBuilder message = new StringBuilder(1024);
            message.Append("Dumping CcspMethodCallHelper");

            lock (_queryContextMap)
            {
                foreach (var q in _queryContextMap)
                {
                    message.AppendFormat("\n\tDevice-Uri: {0} Command{1}", q.Value.ModelDevice.Uri, q.Value.Command);
                }
            }

            Log.Write(LogDictionary.Category.CcspAdapter, message.ToString());
        }
    }

    #endregion
}
