/*
 * Holds an integer device parameter bounded by a minimum and a maximum, with a decimal count that
 * scales the display value and a units string. Update merges incoming properties in a fixed order:
 * enabled state, base fields, range, decimals, value, units, and finally a RangeChanged notice.
 * After the enabled state, the range or the value changes, CheckIfExecutable recomputes whether
 * the change command may run. The command is executable only when the parameter is enabled and the
 * value lies within the inclusive bounds. Absolute values go to the device through
 * OnChangeValueCommand, and steps of +1 or -1 go through AdjustValueCommand.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.ComponentModel;

using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using Jalvelin.VALRETEC.CCS.Client.Framework.LogService;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Parameters
{
	public class ParameterRange : Parameter, IParameterRange
	{
		#region Fields

		protected int _minimum = 0;
		protected int _maximum = 0;
		protected int _decimal = 0;
		protected string _units = null;

		protected ICommand _adjustValueCommand = null;

		#endregion
	
		#region Constructors

		internal ParameterRange():base()
		{
			// The command is created here, so AdjustValueCommand is never null.
			_adjustValueCommand = new DelegateCommand<object>(OnAdjustValueCommand);
		}

		#endregion

		#region Property (IParameterRange)

		public int Minimum
		{
			get { lock (Access) { return _minimum; } }
		}

		public int Maximum
		{
			get { lock (Access) { return _maximum; } }
		}

		public int Decimal
		{
			get { lock (Access) { return _decimal; } }
		}

		public string Units
		{
			get { lock (Access) { return _units; } }
		}

		#endregion

		#region Property (ICommand)

		public ICommand AdjustValueCommand
		{
			get { lock (Access) { return _adjustValueCommand; } }
		}

		#endregion

		#region Handler (Commands)

		internal void OnAdjustValueCommand(object parameter)
		{
			if (parameter == null)
				return;

			// The unboxing cast throws InvalidCastException for anything that is not a boxed int.
			// A 0 sends +1 and a 1 sends -1; any other number is ignored.
			switch ((int)parameter)
			{
				case 0: // increment
					DeviceManager.Instance.Assign(_uri, 1, true);
					break;
				case 1: // decrement
					DeviceManager.Instance.Assign(_uri, -1, true);
					break;
				default:
					break;
			}
		}

		internal override void OnChangeValueCommand(object parameter)
		{
			lock (Access)
			{
				if (parameter == null)
					return;

				SetErrorData(null);
				// Both sides compare as int?. A parameter that is not an int becomes null: it is
				// sent when the current value is an int, and skipped when the current value is
				// null.
				if ((parameter as int?) != (_value as int?))
				{
					if (_requiresSyncSet)
						StartParameterSyncSet(parameter);
					else
						DeviceManager.Instance.Assign(_uri, parameter);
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
				if ((int)timeSinceLastPoll.TotalSeconds < PollingTime.MIN_POLL_TIMESPAN)
					return;

				DeviceManager.Instance.Poll(_uri, PropType.INTVALUE.ToString());
				_timeOfLastPoll = DateTime.Now.Ticks;
			}
		}

		#endregion

		#region IParameter Members

        internal override void Update(string uri, PropertyDictionary properties, bool bForceUpdate = false)
		{
			lock (Access)
			{
				bool new_enabled = false;
				// The enabled state feeds CheckIfExecutable, so the executable state is recomputed
				// as soon as it changes.
				if (properties.TryGetValue<bool>(BindingDictionary.Parameter.IsEnabled, out new_enabled) && _isEnabled != new_enabled)
				{
					_isEnabled = new_enabled;
					CheckIfExecutable();
					NotifyPropertyChanged(BindingDictionary.Parameter.IsEnabled);
				}

				base.Update(uri, properties, false);

				bool is_range_changed = false;

				// Step 1: Get the new range values
				int new_max;
				// A missing bound keeps its current value, and only a bound that differs flags a
				// range change.
				if (properties.TryGetValue<int>(BindingDictionary.ParameterRange.Maximum, out new_max))
				{
					if (new_max != _maximum)
						is_range_changed = true;
				}
				else
					new_max = _maximum;

				int new_min;
				if (properties.TryGetValue<int>(BindingDictionary.ParameterRange.Minimum, out new_min))
				{
					if (new_min != _minimum)
						is_range_changed = true;
				}
				else
					new_min = _minimum;

				if (is_range_changed)
				{
					// Step 2: Check for min max range inversion
					if (new_min > new_max)
					{
						if (new_max < 0)
						{
							// zero based positive range means infinity, not invalid.
							new_max = int.MaxValue;
						}
						else
						{
							Log.Write(LogDictionary.Category.CcspAdapter, string.Format("Invalid min-max range, swapping min-max values. Uri({0}), Min({1}), Max({2}), Value({3})", uri, new_min, new_max, _value));
							int swap = new_min;
							new_min = new_max;
							new_max = swap;
						}
					}

					// Step 3: Set the new range
					bool is_setting_min = (_minimum > new_max);

					_maximum = new_max;
					_minimum = new_min;
					CheckIfExecutable();

					if (is_setting_min)
					{
						NotifyPropertyChanged(BindingDictionary.ParameterRange.Minimum);
						NotifyPropertyChanged(BindingDictionary.ParameterRange.Maximum);
					}
					else
					{
						NotifyPropertyChanged(BindingDictionary.ParameterRange.Maximum);
						NotifyPropertyChanged(BindingDictionary.ParameterRange.Minimum);
					}
				}

				int new_decimal;
				if (properties.TryGetValue<int>(BindingDictionary.ParameterRange.Decimal, out new_decimal) && _decimal != new_decimal)
				{
					_decimal = new_decimal;
					NotifyPropertyChanged(BindingDictionary.ParameterRange.Decimal);
					// The display value is notified because the decimal count scales it.
					NotifyPropertyChanged(BindingDictionary.Parameter.DisplayValue);
				}

				int new_value;
				
				if (properties.TryGetValue<int>(BindingDictionary.Parameter.Value, out new_value))
				{
					// A forced update resets the value even when it equals the current one, which
					// also re-sends the notifications.
					if (bForceUpdate)
                    {
                        SetValue(new_value);
                    } 
                    else if (new_value != (_value as int?))
                    {
						SetValue(new_value);
					}
				}

				string new_units;
				if (properties.TryGetValue<string>(BindingDictionary.ParameterRange.Units, out new_units) && _units != new_units)
				{
					_units = new_units;
					NotifyPropertyChanged(BindingDictionary.ParameterRange.Units);
				}

				// The range notice goes out last, after the value and units from the same
				// dictionary have been applied.
				if (is_range_changed)
					NotifyPropertyChanged(BindingDictionary.ParameterRange.RangeChanged);
			}
		}

		#endregion

		#region IParameter Members

		private void SetValue(int? value)
		{
			lock (Access)
			{
				ResetErrorValue();
				_value = value;

				// For example, a value of 1234 with 2 decimals displays as 12.34.
				if (_decimal != 0)
					_displayValue = Convert.ToDouble(_value) / Math.Pow(10, _decimal);
				else
					_displayValue = Convert.ToDouble(value);

				CheckIfExecutable();
				NotifyPropertyChanged(BindingDictionary.Parameter.Value);
				NotifyPropertyChanged(BindingDictionary.Parameter.DisplayValue);
			}
		}

		private void ResetErrorValue()
		{
			// Should Restore previous valid value if it is an error now
			if (ErrorData != null)
			{
				SetErrorData(null);
				_value = null;
				NotifyPropertyChanged(BindingDictionary.Parameter.Value);
				NotifyPropertyChanged(BindingDictionary.Parameter.DisplayValue);
			}
		}

		private void CheckIfExecutable()
		{
			lock (Access)
			{
				int? intValue = _value as int?;
				// The bounds are inclusive. With a range of 0 to 100, a value of 100 is executable
				// and 101 is not; a null value never is.
				if (_isEnabled && intValue != null && intValue >= _minimum && intValue <= _maximum) 
					_changeValueCommand.IsExecutable = true;
				else
					_changeValueCommand.IsExecutable = false;
			}
		}
		#endregion
	}
}
