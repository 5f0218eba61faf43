/*
 * Keeps the client-side state of one alarm and raises property-change notifications as device
 * updates arrive. Notify accepts only a PropertyDictionary. It runs Update queued on the WPF
 * dispatcher when HasBinding() returns true, and inline otherwise. Update copies each key present
 * into its backing field under the Access lock, maps priority to an error level, scales the
 * trigger and clear thresholds and decodes a hex visibility mask. Row color follows Active,
 * Acknowledge and ErrorLevel and is recomputed through the same dispatcher helper. The value
 * getters lock the same Access object that the writers use.
 */
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Alarms
{
    public class Alarm : NotifyPropertyChangedBase, IAlarm
    {
        #region Fields
        protected string _uri;
        protected string _name;
        /// <summary>
        /// Stored as the raw integer received; the Active getter maps it to a bool.
        /// </summary>
        protected int _active;
        protected int _id;
        protected IDevice _device;
        protected bool _queryCompleted;
        protected SolidColorBrush _alarmRowColor;
        /// <summary>
        /// Reset to false at the start of every Update and set only when a priority replaces one
        /// already received, so it describes just the latest update.
        /// </summary>
        protected bool _priorityOrErrorLevelChanged;
        /// <summary>
        /// Holds the level ErrorLevel had before its last reassignment from a priority change; both
        /// start at None.
        /// </summary>
        protected AlarmLevel _previousErrorLevel;
        protected AlarmLevel _errorLevel;
        protected int _priority;
        /// <summary>
        /// Trigger and clear hold the received integer divided by ten, e.g. 125 becomes 12.5; -1.0
        /// means nothing has been received yet.
        /// </summary>
        protected double _trigger;
        protected double _clear;
        /// <summary>
        /// Disable, acknowledge and mute are also kept as raw integers and exposed as bools;
        /// DisableInt returns the raw disable value.
        /// </summary>
        protected int _disable;
        protected int _acknowledge;
        protected int _mute;
        protected int _count;
        protected string _data;
        protected string _timeIssued;
        /// <summary>
        /// Single lock shared by the value getters, Update, QueryCompleted and the row-color code;
        /// it is handed out through Access, so code outside this class can take the same lock.
        /// </summary>
        protected object _access = new object();
        protected string _refParamUri;
        protected bool _hidden;
        /// <summary>
        /// These visibility flags stay true until a PropertyVisibilities string containing a ';P'
        /// mask is received.
        /// </summary>
        protected bool _assertVisible = true;
        protected bool _disableVisible = true;
        protected bool _acknowledgeVisible = true;
        protected bool _priorityVisible = true;
        protected bool _muteVisible = true;
        protected bool _triggerVisible = true;
        protected bool _clearVisible = true;
        protected bool _countVisible = true;

        #endregion

        #region Properties
        public object Access
        {
            get
            {
                return _access;
            }
        }

        public string Uri
        {
            get
            {
                lock (Access)
                {
                    return _uri;
                }
            }
        }

        public string Name
        {
            get
            {
                lock (Access)
                {
                    return _name;
                }
            }
        }

        public bool Active
        {
            get
            {
                lock (Access)
                {
                    return _active != 0 ? true : false;
                }
            }
        }

        public int Id
        {
            get
            {
                lock (Access)
                {
                    return _id;
                }
            }
        }

        public IDevice Device
        {
            get
            {
                lock (Access)
                {
                    return _device;
                }
            }
        }

        public bool QueryCompleted
        {
            get
            {
                lock (Access)
                {
                    return _queryCompleted;
                }
            }
            // Unlike the fields written by Update, this setter raises no property-change
            // notification.
            set
            {
                lock (Access)
                {
                    if (_queryCompleted != value)
                    {
                        _queryCompleted = value;
                    }
                }
            }
        }

        /// <summary>
        /// Written only by SetAlarmRowColor and null until the first row-color recompute runs.
        /// </summary>
        public SolidColorBrush AlarmRowColor
        {
            get
            {
                lock (Access)
                {
                    return _alarmRowColor;
                }
            }
        }

        public bool PriorityOrErrorLevelChanged
        {
            get
            {
                lock (Access)
                {
                    return _priorityOrErrorLevelChanged;
                }
            }
        }

        public AlarmLevel PreviousErrorLevel
        {
            get
            {
                lock (Access)
                {
                    return _previousErrorLevel;
                }
            }
        }

        public AlarmLevel ErrorLevel
        {
            get
            {
                lock (Access)
                {
                    return _errorLevel;
                }
            }
        }

        public int Priority
        {
            get
            {
                lock (Access)
                {
                    return _priority;
                }
            }
        }

        public double Trigger
        {
            get
            {
                lock (Access)
                {
                    return _trigger;
                }
            }
        }

        public double Clear
        {
            get
            {
                lock (Access)
                {
                    return _clear;
                }
            }
        }

        /// <summary>
        /// Returns the raw disable integer, including the -1 set at construction, while Disable
        /// collapses it to nonzero versus zero.
        /// </summary>
        public int DisableInt
        {
            get
            {
                lock (Access)
                {
                    return _disable;
                }
            }
        }

        public bool Disable
        {
            get
            {
                lock (Access)
                {
                    return _disable != 0 ? true : false;
                }
            }
        }

        public bool Acknowledge
        {
            get
            {
                lock (Access)
                {
                    return _acknowledge != 0 ? true : false;
                }
            }
        }

        public bool Mute
        {
            get
            {
                lock (Access)
                {
                    return _mute != 0 ? true : false;
                }
            }
        }
        
        public int Count
        {
            get
            {
                lock (Access)
                {
                    return _count;
                }
            }
        }

        public string Data
        {
            get
            {
                lock (Access)
                {
                    return _data;
                }
            }
        }

        public string TimeIssued
        {
            get
            {
                lock (Access)
                {
                    return _timeIssued;
                }
            }
        }

        public bool AssertVisible
        {
            get
            {
                lock (Access)
                {
                    return _assertVisible;
                }
            }
        }

        public bool DisableVisible
        {
            get
            {
                lock (Access)
                {
                    return _disableVisible;
                }
            }
        }

        public bool AcknowledgeVisible
        {
            get
            {
                lock (Access)
                {
                    return _acknowledgeVisible;
                }
            }
        }

        public bool PriorityVisible
        {
            get
            {
                lock (Access)
                {
                    return _priorityVisible;
                }
            }
        }

        public bool MuteVisible
        {
            get
            {
                lock (Access)
                {
                    return _muteVisible;
                }
            }
        }

        public bool TriggerVisible
        {
            get
            {
                lock (Access)
                {
                    return _triggerVisible;
                }
            }
        }

        public bool ClearVisible
        {
            get
            {
                lock (Access)
                {
                    return _clearVisible;
                }
            }
        }

        public bool CountVisible
        {
            get
            {
                lock (Access)
                {
                    return _countVisible;
                }
            }
        }

        public string RefParamUri
        {
            get
            {
                lock (Access)
                {
                    return _refParamUri;
                }
            }
        }

        public bool Hidden
        {
            get
            {
                lock (Access)
                {
                    return _hidden;
                }
            }
        }
        #endregion

        #region Methods
        #region Constructors
        /// <summary>
        /// Every value starts at -1, None or empty to mark it as not yet received; Update relies on
        /// the -1 priority to tell the first priority from a later change.
        /// </summary>
        internal Alarm()
        {
            _uri = string.Empty;
            _name = string.Empty;
            _active = -1;
            _id = -1;
            _device = null;
            // Goes through the property setter, which takes the Access lock.
            this.QueryCompleted = false;
            _priorityOrErrorLevelChanged = false;
            _previousErrorLevel = AlarmLevel.None;
            _errorLevel = AlarmLevel.None;
            _priority = -1;
            _trigger = -1.0;
            _clear = -1.0;
            _disable = -1;
            _acknowledge = -1;
            _mute = -1;
            _count = -1;
            _refParamUri = "";
            _hidden = false;
        }
        #endregion

        #region Helper methods
        /// <summary>
        /// Queues the action asynchronously on the WPF dispatcher when an Application with a
        /// dispatcher exists; otherwise runs it synchronously on the calling thread, so the
        /// ordering callers see depends on the host.
        /// </summary>
        internal static void BeginInvoke(Action a)
        {
            if (Application.Current != null && Application.Current.Dispatcher != null)
            {
                Application.Current.Dispatcher.BeginInvoke(a);
                return;
            }
            a.DynamicInvoke();
            return;
        }

        /// <summary>
        /// Same routing as the Action overload, passing args through; Notify uses it to hand the
        /// uri and dictionary to Update.
        /// </summary>
        internal static void BeginInvoke(Delegate d, params object[] args)
        {
            if (Application.Current != null && Application.Current.Dispatcher != null)
            {
                Application.Current.Dispatcher.BeginInvoke(d, args);
                return;
            }
            d.DynamicInvoke(args);
            return;
        }

        /// <summary>Object update procedure.</summary>
        /// <param name="uri">Object URI.</param>
        /// <param name="newData">Object properties.</param>
        internal void Notify(string uri, object newData)
        {
            // A null or non-PropertyDictionary payload is ignored without error.
            PropertyDictionary properties = newData as PropertyDictionary;
            if (properties == null)
            {
                return;
            }

            // When HasBinding() is true, Update is queued on the dispatcher and its notifications
            // are raised there; otherwise the fields are updated before Notify returns.
            if (HasBinding())
            {
                BeginInvoke(new Action<string, PropertyDictionary>(this.Update), uri, properties);
            }
            else
            {
                this.Update(uri, properties);
            }
        }

        /// <summary>
        /// Applies only the keys present in the dictionary; absent keys leave their fields
        /// untouched. Each changed value raises a notification named by the matching
        /// BindingDictionary.Alarm key.
        /// </summary>
        private void Update(string uri, PropertyDictionary properties)
        {
            // The URI is replaced outside the lock, before any property is read.
            if (uri != _uri)
            {
                _uri = uri;
            }

            if (properties == null)
            {
                return;
            }

            lock (Access)
            {
                _priorityOrErrorLevelChanged = false;
                string valS;
                if (properties.TryGetValue<string>(BindingDictionary.Alarm.Name, out valS))
                {
                    if (valS != _name)
                    {
                        _name = valS;
                        this.NotifyPropertyChanged(BindingDictionary.Alarm.Name);
                    }
                }
                IDevice device = null;
                if (properties.TryGetValue<IDevice>(BindingDictionary.Alarm.Device, out device))
                {
                    if (device != _device)
                    {
                        _device = device;
                        this.NotifyPropertyChanged(BindingDictionary.Alarm.Device);
                    }
                }
                int val32;
                if (properties.TryGetValue<int>(BindingDictionary.Alarm.Active, out val32))
                {
                    if (val32 != _active)
                    {
                        _active = val32;
                        this.NotifyPropertyChanged(BindingDictionary.Alarm.Active);
                        // The row-color recompute is routed through BeginInvoke, so it may run
                        // after Update finishes and then reads whatever values are current.
                        // Without a dispatcher it runs inline and re-enters the Access lock, which
                        // Monitor allows on the same thread.
                        this.UpdateActiveAlarmRowColor();
                    }
                }
                if (properties.TryGetValue<int>(BindingDictionary.Alarm.Id, out val32))
                {
                    if (val32 != _id)
                    {
                        _id = val32;
                        this.NotifyPropertyChanged(BindingDictionary.Alarm.Id);
                    }
                }
                if (properties.TryGetValue<int>(BindingDictionary.Alarm.Priority, out val32))
                {
                    // A zero priority ends Update here. Every key handled below (trigger, clear,
                    // count, disable, acknowledge, mute, data, time, visibilities, reference URI,
                    // hidden) is skipped for this dictionary, while keys already applied above
                    // stay.
                    if (val32 == 0)
                    {
                        return;//very rare case; documentation states valid priorities are 1-10
                    }
                    if (val32 != _priority)
                    {
                        // The first priority after construction replaces the -1 sentinel and does
                        // not count as a change.
                        if (_priority != -1)
                        {
                            _priorityOrErrorLevelChanged = true;
                        }
                        _priority = val32;
                        this.NotifyPropertyChanged(BindingDictionary.Alarm.Priority);
                        // Priorities 1 to 5 map to Minor and 6 to 10 to Major; e.g. 7 gives Major.
                        // Other values, such as 12 or -3, update Priority but keep the current
                        // error level.
                        if ((_priority >= 1) && (_priority <= 5))
                        {
                            // PreviousErrorLevel is reassigned even when the level stays the same,
                            // e.g. priority 2 then 3 leaves both levels Minor.
                            _previousErrorLevel = _errorLevel;
                            _errorLevel = AlarmLevel.Minor;
                        }
                        else if ((_priority > 5) && (_priority <= 10))
                        {
                            _previousErrorLevel = _errorLevel;
                            _errorLevel = AlarmLevel.Major;
                        }
                    }
                    // The ErrorLevel notification and row-color recompute run whenever a nonzero
                    // priority key is present, even if the priority did not change.
                    this.NotifyPropertyChanged(BindingDictionary.Alarm.ErrorLevel);
                    this.UpdateActiveAlarmRowColor();
                }
                if (properties.TryGetValue<int>(BindingDictionary.Alarm.Trigger, out val32))
                {
                    // Compared after the same division it is stored with, e.g. raw 125 against
                    // 12.5, so an unchanged raw value raises no notification.
                    if ((val32 / 10.0) != _trigger)
                    {
                        _trigger = val32 / 10.0;
                        this.NotifyPropertyChanged(BindingDictionary.Alarm.Trigger);
                    }
                }
                if (properties.TryGetValue<int>(BindingDictionary.Alarm.Clear, out val32))
                {
                    if ((val32 / 10.0) != _clear)
                    {
                        _clear = val32 / 10.0;
                        this.NotifyPropertyChanged(BindingDictionary.Alarm.Clear);
                    }
                }
                if (properties.TryGetValue<int>(BindingDictionary.Alarm.Count, out val32))
                {
                    if (val32 != _count)
                    {
                        _count = val32;
                        this.NotifyPropertyChanged(BindingDictionary.Alarm.Count);
                    }
                }
                if (properties.TryGetValue<int>(BindingDictionary.Alarm.Disable, out val32))
                {
                    // Disable and Acknowledge are assigned and notified even when the value is
                    // unchanged; Acknowledge also triggers a row-color recompute because it
                    // selects the orange color.
                    _disable = val32;
                    this.NotifyPropertyChanged(BindingDictionary.Alarm.Disable);
                }
                if (properties.TryGetValue<int>(BindingDictionary.Alarm.Acknowledge, out val32))
                {
                    _acknowledge = val32;
                    this.NotifyPropertyChanged(BindingDictionary.Alarm.Acknowledge);
                    this.UpdateActiveAlarmRowColor();
                }
                if (properties.TryGetValue<int>(BindingDictionary.Alarm.Mute, out val32))
                {
                    if (val32 != _mute)
                    {
                        _mute = val32;
                        this.NotifyPropertyChanged(BindingDictionary.Alarm.Mute);
                    }
                }
                if (properties.TryGetValue<string>(BindingDictionary.Alarm.Data, out valS))
                {
                    if (valS != _data)
                    {
                        _data = valS;
                        this.NotifyPropertyChanged(BindingDictionary.Alarm.Data);
                    }
                }
                if (properties.TryGetValue<string>(BindingDictionary.Alarm.TimeIssued, out valS))
                {
                    if (valS != _timeIssued)
                    {
                        _timeIssued = valS;
                        this.NotifyPropertyChanged(BindingDictionary.Alarm.TimeIssued);
                    }
                }
                if (properties.TryGetValue<string>(BindingDictionary.Alarm.PropertyVisibilities, out valS))
                {
                    // The mask is the text after the first ';P', parsed as hexadecimal, e.g.
                    // 'x;P1F' gives 0x1F. Each visibility flag is true when its AlarmProperty bit
                    // is set. A string without ';P' changes nothing.
                    if (valS != null)
                    {
                        int positionOfValue = valS.IndexOf(";" + "P");
                        if (positionOfValue != -1)
                        {
                            string subString = valS.Substring(positionOfValue + 2);
                            if (subString != null)
                            {
                                // int.Parse throws FormatException when the remainder is empty or
                                // holds anything besides hex digits and surrounding whitespace,
                                // and OverflowException when it is too long for an int. The
                                // exception leaves Update with the later keys unapplied; the lock
                                // is released.
                                int int32 = int.Parse(subString, NumberStyles.HexNumber);
                                // All eight flags are rewritten and notified together whenever a
                                // mask is parsed.
                                _assertVisible = (AlarmProperty.Assert & int32) != 0;
                                this.NotifyPropertyChanged(BindingDictionary.Alarm.AssertVisible);
                                _disableVisible = (AlarmProperty.Disable & int32) != 0;
                                this.NotifyPropertyChanged(BindingDictionary.Alarm.DisableVisible);
                                _acknowledgeVisible = (AlarmProperty.Acknowledge & int32) != 0;
                                this.NotifyPropertyChanged(BindingDictionary.Alarm.AcknowledgeVisible);
                                _priorityVisible = (AlarmProperty.Priority & int32) != 0;
                                this.NotifyPropertyChanged(BindingDictionary.Alarm.PriorityVisible);
                                _muteVisible = (AlarmProperty.Mute & int32) != 0;
                                this.NotifyPropertyChanged(BindingDictionary.Alarm.MuteVisible);
                                _triggerVisible = (AlarmProperty.Trigger & int32) != 0;
                                this.NotifyPropertyChanged(BindingDictionary.Alarm.TriggerVisible);
                                _clearVisible = (AlarmProperty.Clear & int32) != 0;
                                this.NotifyPropertyChanged(BindingDictionary.Alarm.ClearVisible);
                                _countVisible = (AlarmProperty.Count & int32) != 0;
                                this.NotifyPropertyChanged(BindingDictionary.Alarm.CountVisible);
                            }

                        }
                    }
                }
                if (properties.TryGetValue<string>(BindingDictionary.Alarm.ReferenceParamUri, out valS))
                {
                    if (valS != _refParamUri)
                    {
                        _refParamUri = valS;
                        this.NotifyPropertyChanged(BindingDictionary.Alarm.ReferenceParamUri);
                    }
                }
                bool val;
                // Hidden is read as a bool, unlike the integer-backed flags above.
                if (properties.TryGetValue<bool>(BindingDictionary.Alarm.Hidden, out val))
                {
                    if (val != _hidden)
                    {
                        _hidden = val;
                        this.NotifyPropertyChanged(BindingDictionary.Alarm.Hidden);
                    }
                }
            }
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Inactive rows become Transparent, active acknowledged rows Orange, and active
        /// unacknowledged rows Red for Major or Yellow for Minor. An active unacknowledged alarm at
        /// level None keeps its previous color. The choice reads the getters inside the callback,
        /// so it reflects state when the callback runs, not when it was queued.
        /// </summary>
        private void UpdateActiveAlarmRowColor()
        {
            BeginInvoke(() =>
            {
                lock (Access)
                {
                    if (this.Active)
                    {
                        if (this.Acknowledge)
                        {
                            this.SetAlarmRowColor(new SolidColorBrush(Colors.Orange));
                        }
                        else
                        {
                            switch (this.ErrorLevel)
                            {
                                case AlarmLevel.Major:
                                    {
                                        this.SetAlarmRowColor(new SolidColorBrush(Colors.Red));
                                        break;
                                    }
                                case AlarmLevel.Minor:
                                    {
                                        this.SetAlarmRowColor(new SolidColorBrush(Colors.Yellow));
                                        break;
                                    }
                            }
                        }
                    }
                    else
                    {
                        this.SetAlarmRowColor(new SolidColorBrush(Colors.Transparent));
                    }
                }
            });
        }

        /// <summary>
        /// Brushes are compared by reference and every caller passes a new SolidColorBrush, so each
        /// call stores the brush and raises the AlarmRowColor notification.
        /// </summary>
        private void SetAlarmRowColor(SolidColorBrush color)
        {

            lock (Access)
            {

                if (_alarmRowColor != color)
                {
                    _alarmRowColor = color;
                    this.NotifyPropertyChanged(BindingDictionary.Alarm.AlarmRowColor);
                }
            }
        }
        #endregion
        #endregion
    }
}
