using System;
using System.Collections.Generic;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.LogService
{
    //******************************************************************
    public delegate void LogCommandCallback(string response);

    //******************************************************************
    public static class Log
    {
        #region Fields
        //--------------------------------------------------------------
        private static string _frameUri = "";
        private static string _webUri   = "";

        //--------------------------------------------------------------
        // Log transmitter and receiver
        private static Sender _sender     = null;
        private static Receiver _receiver = null;

        //-- Settings from log server -------------------------
        // Enable/disable
        private static object _enableLock = new object();
        private static bool _isEnabled    = true;

        // Categories
        private static uint _enabledCategories = (uint)LogDictionary.Category.All;

        //-- Registered probes ----------------------------
        private static Dictionary<string, IProbe> _probeRegistry = new Dictionary<string, IProbe>();

        //-- DebugProbe switch -------------------------------
        private static bool _debugProbe = false;
        public static bool DebugProbe
        {
            get { return _debugProbe; }
            set { _debugProbe = value; }
        }
        #endregion

        #region Interface Methods
        /// <summary>
        /// Initialize log
        /// </summary>
        public static void Initialize(string webUri, string frameUri)
        {
            _webUri   = webUri;
            _frameUri = frameUri;

            // Create Receiver
            _receiver = new Receiver(_webUri);
            _receiver.ProcessLogCommand += OnReceiveCommand;

            // Start Receiver
            if (!_receiver.Start())
            {
                // When the receiver fails to start, no sender is created, and Write then ignores
                // every call.
                return;
            }

            // Create Sender
            _sender = new Sender(_webUri, _frameUri);
            _sender.ProcessLogCommand += OnReceiveCommand;

            // Set instance id of Sender as Receiver instance id
            _sender.InstanceId = _receiver.InstanceId;

            // Start Sender
            _sender.Start();
        }

        //-----------------------------------------------
        /// <summary>
        /// Check if log can write log data. User can write debug code using this method
        /// </summary>
        /// <param name="logCategory"></param>
        /// <returns></returns>
        public static bool CanWrite(LogDictionary.Category logCategory)
        {
            lock (_enableLock)
            {
                // A category passes only if its bit is set in the filter, so None never passes and
                // All passes whenever logging is enabled.
                return _isEnabled && ((_enabledCategories & (uint)logCategory) != (uint)LogDictionary.Category.None);
            }
        }

        //-----------------------------------------------
        /// <summary>
        /// Log message
        /// </summary>
        /// <param name="category"></param>
        /// <param name="message"></param>
        public static void Write(LogDictionary.Category category, string message)
        {
            // If sender is not created, ignore Write call
            lock (_enableLock)
            {
                // The check and the send share the lock, so a Stop or Filter command cannot change
                // the state halfway through a single write. Writes before Initialize has created
                // the sender are dropped.
                if (_isEnabled && ((_enabledCategories & (uint)category) != (uint)LogDictionary.Category.None) && (_sender != null))
                {
                    _sender.SendLogMessage(category, message);
                }
            }
        }
        #endregion

        #region Log Command Processing
        /// <summary>
        /// Receive command from log server
        /// </summary>
        /// <param name="response"></param>
        public static void OnReceiveCommand(string response)
        {
            if (String.IsNullOrEmpty(response))
            {
                return;
            }

            bool bDump = false;
            lock (_enableLock)
            {
                // Commands have the form "name@argument". Only Filter reads the second token, and
                // a Filter without one throws an out-of-range exception.
                string[] tokens = response.Split('@');

                //------------------------------------------
                // Command - Start/Stop
                if (tokens[0] == LogDictionary.Command.Start)
                {
                    _isEnabled = true;
                }
                else if (tokens[0] == LogDictionary.Command.Stop)
                {
                    _isEnabled = false;
                }

                //------------------------------------------
                // Command - Category Filter
                else if (tokens[0] == LogDictionary.Command.Filter)
                {
                    // The filter is the decimal value of the category bitmask. Sending "Filter@6"
                    // enables CcspAdapter (2) and CcsFtpAdapter (4). A value that is not a number
                    // or does not fit in a uint throws here.
                    _enabledCategories = Convert.ToUInt32(tokens[1]);
                }

                //------------------------------------------
                // Command - Data Dump
                else if (tokens[0] == LogDictionary.Command.Dump)
                {
                    // Dump runs after the enable lock is released, so probes that call Write while
                    // dumping do not wait on it.
                    bDump = true;
                }

                //------------------------------------------
                // Command - On/Off DebugProbe
                else if (tokens[0] == LogDictionary.Command.ProbeOn)
                {
                    _debugProbe = true;
                }
                else if (tokens[0] == LogDictionary.Command.ProbeOff)
                {
                    _debugProbe = false;
                }
            }

            //------------------------------------------
            // Process Dump iteratively
            if (bDump)
            {
                // Dump holds the registry lock and walks a copy of it, so neither another thread
                // nor a probe's Dump that adds or removes a probe can break the loop.
                lock (_probeRegistry)
                {
                    foreach (KeyValuePair<string, IProbe> pair in new List<KeyValuePair<string, IProbe>>(_probeRegistry))
                    {
                        IProbe probe = pair.Value;
                        if (probe != null)
                        {
                            probe.Dump();
                        }
                    }
                }
            }
        }
        #endregion

        #region Add/Remove Probe
        /// <summary>
        /// Add a probe to registry to monitor the internal state
        /// </summary>
        /// <param name="probe"></param>
        public static void AddProbe(string name, IProbe probe)
        {
            if (String.IsNullOrEmpty(name) || (probe == null))
            {
                return;
            }

            lock (_probeRegistry)
            {
                // A duplicate name makes Add throw. The exception is swallowed, so the first probe
                // registered under that name is kept.
                try
                {
                    _probeRegistry.Add(name, probe);
                }
                catch { }
            }
        }

        /// <summary>
        /// Remove the probe from Probe Registry
        /// </summary>
        public static void RemoveProbe(string name)
        {
            if (String.IsNullOrEmpty(name))
            {
                return;
            }

            lock (_probeRegistry)
            {
                _probeRegistry.Remove(name);
            }
        }
        #endregion
    }
}
