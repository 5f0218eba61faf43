/*
 * Holds a device parameter whose value is one of an enumerated set. The device supplies three
 * things: a label array, a list of enabled indices, and an integer value. Update stores the arrays
 * as they arrive, and BuildItemsAndNotify turns them into KeyedString items that pair each enabled
 * index with its label. SetEnumValueAndNotify then selects the item whose key equals the integer
 * as the current value. Items exist only after both arrays have arrived, and a value is resolved
 * only when items exist and an integer has been read. User selections go back to the device as
 * keys through OnChangeValueCommand, and every field is read and written under the Access lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using Jalvelin.VALRETEC.CCS.Client.Framework.LogService;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Parameters
{
	public class ParameterEnum : Parameter, IParameterEnum
	{
		#region Fields

		protected KeyedString[] _items = null;
		protected int[] _enumEnable = null;
		protected string[] _enumLabels = null;
		/// <summary>
		/// The value -1 means no integer has been read yet, and SetEnumValueAndNotify does nothing
		/// while it holds.
		/// </summary>
		protected int _intValue = -1;		// Internal value to compare the reading from different poll.

		#endregion

		#region Constructors

		internal ParameterEnum()
		{
		}

		#endregion

		#region Property (IParameterEnum)

		public int IntValue
		{
			get { lock (Access) { return _intValue; } }
		}

		public IEnumerable<IParameterKeyedString> Items
		{
			// This is a hack to workaround the IParameterKeyedString that doesn't have a way to set the key value.
			get { lock (Access) { return _items; } }
		}

		public IEnumerable<int> EnumEnable
		{
			get { lock (Access) { return _enumEnable; } }
		}

		public IEnumerable<string> EnumLabels
		{
			get { lock (Access) { return _enumLabels; } }
		}

		#endregion

		#region Handler (Commands)

		internal override void OnChangeValueCommand(object parameter)
		{
			lock (Access)
			{
				SetErrorData(null);

                KeyedString compareTo = _value as KeyedString;
                // The casts to object make this a reference comparison, so only the same item
                // instance as the current value is skipped. A parameter that is not a KeyedString
                // also returns here when the current value is not a KeyedString either.
                if ((object)(parameter as KeyedString) == (object)compareTo)
				{
					return;
				}

				switch (_preferControlType)
				{
					case ControlType.ComboBox:
						KeyedString keyedString = parameter as KeyedString;
						if (keyedString != null)
						{
							if (_requiresSyncSet)
								StartParameterSyncSet(keyedString.Key);
							else
								DeviceManager.Instance.Assign(_uri, keyedString.Key);
						}
						break;
					case ControlType.CheckBox:
						// A toggle sends the key of the last built item, or of the first when the
						// last is selected already, and only when at least two items are built.
						if (_items != null && _items.Length > 1)
						{
							// For example, with items keyed 0, 2 and 5, a current key of 5 sends
							// 0, and any other current value, or none, sends 5.
							KeyedString toggled = (compareTo != null && compareTo.Key == _items[_items.Length - 1].Key) ? _items[0] : _items[_items.Length - 1];
							if (_requiresSyncSet)
								StartParameterSyncSet(toggled.Key);
							else
								DeviceManager.Instance.Assign(_uri, toggled.Key);
						}
						break;
					default:
						if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
							Log.Write(LogDictionary.Category.CcspAdapter, string.Format("ParameterEnum:OnChangeValueCommand()-> Wrong control type {0}", _preferControlType.ToString()));
						break;
				}
			}
		}

		internal override void OnPollValueCommand(object parameter)
		{
			lock (Access)
			{
				if (!IsNoisy)
					return;

				// Do not poll if the time is below threshold
				TimeSpan timeSinceLastPoll = new TimeSpan(DateTime.Now.Ticks - _timeOfLastPoll);
				// The seconds are truncated before the compare, so 1.9 seconds since the last poll
				// counts as 1.
				if ((int)timeSinceLastPoll.TotalSeconds < PollingTime.MIN_POLL_TIMESPAN)
					return;

				// The integer property is polled because the selection is resolved from the
				// integer key read in Update.
				DeviceManager.Instance.Poll(_uri, PropType.INTVALUE.ToString());
				_timeOfLastPoll = DateTime.Now.Ticks;
			}
		}

		#endregion

		#region IParameter Members

		/// <summary>
		/// Anything that is not a ParameterEnum, null included, throws ArgumentException.
		/// </summary>
		public int CompareTo(object obj)
		{
			ParameterEnum objP = obj as ParameterEnum;
			if (objP == null)
				throw new ArgumentException("Invalid Type");
			return CompareTo((IParameterEnum)objP);
		}

		#endregion

		#region IParameterEnum Members

		public int CompareTo(IParameterEnum other)
		{
			// Returns 0 when this parameter has no KeyedString value, whatever the other holds.
			// This method takes no lock.
			KeyedString parameterValue = Value as KeyedString;
			if (parameterValue != null)
				return parameterValue.CompareTo(other.Value as KeyedString);
			return 0;
		}

		internal override void Update(string uri, PropertyDictionary properties, bool bForceUpdate = false)
		{
			lock (Access)
			{
				string[] new_enumLabel;
				// An empty label array is ignored, so the previous labels stay in use.
				if (properties.TryGetValue<string[]>(BindingDictionary.ParameterEnum.EnumLabels, out new_enumLabel) && new_enumLabel.Length > 0)
				{
					_enumLabels = new_enumLabel;
					BuildItemsAndNotify();
					SetEnumValueAndNotify();

					// When labels arrive for a uri other than this parameter's own Uri, only the
					// labels are applied. The base fields, the enable list and the value in that
					// dictionary are not applied.
					if (!string.IsNullOrEmpty(Uri) && uri != Uri)
						return;
				}

				base.Update(uri, properties, false);

				int[] new_enumEnable;
				// An empty enable list is ignored here, so the items built from the previous list
				// remain.
				if (properties.TryGetValue<int[]>(BindingDictionary.ParameterEnum.EnumEnable, out new_enumEnable) && new_enumEnable.Length > 0)
				{
     				_enumEnable = new_enumEnable;
					BuildItemsAndNotify();
					SetEnumValueAndNotify();
				}

				// Update Property <IntValue>
				int new_intvalue;
				// The value is re-resolved when the integer changes or when forced. For example, a
				// repeated reading of 3 is skipped unless bForceUpdate is true.
				if (properties.TryGetValue<int>(BindingDictionary.Parameter.Value, out new_intvalue) && (_intValue != new_intvalue || bForceUpdate))
				{
					_intValue = new_intvalue;
					SetEnumValueAndNotify();
				}
			}
		}

		/// <summary>
		/// Callers send the change notifications; this method only swaps the fields.
		/// </summary>
		private void SetValue(object value)
		{
			lock (Access)
			{
				ResetErrorValue();

				if (value == null)
				{
					_value = null;
					_displayValue = null;
					return;
				}
				
                KeyedString compareTo = _value as KeyedString;
                // The same item instance leaves the fields untouched. A different instance with an
                // equal key still replaces them.
                if ((object)(value as KeyedString) != (object)compareTo)
				{
					_value = value;

					_displayValue = value;						// Added for ParameterEnum which is not directly upported by XAML combobox
				}
			}
		}

		/// <summary>
		/// When an error is showing, this clears the error and the value and notifies bindings, so
		/// the error display is dropped before any new value is stored.
		/// </summary>
		private void ResetErrorValue()
		{
			// Should Restore previous valid value if it is an error now
			if (ErrorData != null)
			{
				SetErrorData(null);
				_value = null;
				NotifyPropertyChanged(BindingDictionary.ParameterEnum.Items);
				NotifyPropertyChanged(BindingDictionary.Parameter.Value);
				NotifyPropertyChanged(BindingDictionary.Parameter.DisplayValue);
			}
		}

		private void BuildItemsAndNotify()
		{
			if (_enumEnable == null || _enumLabels == null)
				return;

			Action<ParameterEnum> RemoveItems = delegate (ParameterEnum p)
			{
				p._items = null;

				// This is a hack to clean up the displayed Enum value.
				p.SetValue(null);
				p.NotifyPropertyChanged(BindingDictionary.ParameterEnum.Items);
				p.NotifyPropertyChanged(BindingDictionary.Parameter.Value);
				p.NotifyPropertyChanged(BindingDictionary.Parameter.DisplayValue);
			};

			if (_enumEnable.Length == 0 && _items != null)
			{
				RemoveItems(this);
				return;
			}

			KeyedString[] newItems = new KeyedString[_enumEnable.Length];
			try
			{
				// Each enabled index serves as both the key and the label index. For example,
				// enable {0,2} with labels {"Off","Low","High"} gives (0,"Off") and (2,"High"). An
				// index outside the label array throws; the catch below then logs it and removes
				// any existing items.
				for (int i = 0; i < _enumEnable.Length; ++i)
					newItems[i] = new KeyedString(_enumEnable[i], _enumLabels[_enumEnable[i]]);
			}
			catch (Exception ex)
			{
				if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
					Log.Write(LogDictionary.Category.CcspAdapter, string.Format("ParameterEnum:BuildItemsAndUpdate()-> Creating items: Parameter({0}), {1}", _uri, ex.Message));

				if (_items != null)
					RemoveItems(this);
				return;
			}

			// The item array is replaced only after every item has been built, so a failed build
			// never leaves a partial list.
			_items = newItems;
			NotifyPropertyChanged(BindingDictionary.ParameterEnum.Items);
		}

		private void SetEnumValueAndNotify()
		{
			if (_items == null || _intValue == -1)
				return;

			// A key that is not among the enabled items yields null, and SetValue(null) then
			// clears both the value and the display value.
			KeyedString enumVal = _items.FirstOrDefault(x => x.Key == _intValue);
			SetValue(enumVal);

			NotifyPropertyChanged(BindingDictionary.ParameterEnum.IntValue);
			NotifyPropertyChanged(BindingDictionary.Parameter.Value);
			NotifyPropertyChanged(BindingDictionary.Parameter.DisplayValue);
		}

		#endregion
	}
}
