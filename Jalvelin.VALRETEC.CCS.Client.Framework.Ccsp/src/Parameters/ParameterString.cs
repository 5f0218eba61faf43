/*
 * Holds a text device parameter whose display value can carry a prefix taken from the WebLinkInfo
 * property. Update reads the prefix before the value, so a value that arrives in the same
 * dictionary is already displayed with it. The stored value always stays the device's text, and it
 * is what comparisons and writes use. User edits are sent unchanged through OnChangeValueCommand,
 * polling requests the string property, and the hyperlink command opens Value in a navigation
 * window.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.ComponentModel;

using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using Jalvelin.VALRETEC.CCS.Client.Framework.LogService;
 
namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Parameters
{
	public class ParameterString : Parameter, IParameterString
	{
		#region Fields

		protected ICommand _clickHyperlinkButtonCommand;

		protected string _prefix = string.Empty;

		#endregion

		#region Constructors

		internal ParameterString() : base()
		{
			_prefix = string.Empty;
			_clickHyperlinkButtonCommand = new DelegateCommand<object>(OnClickHyperlinkButtonCommand);
		}

		#endregion

		#region Property (IParameterString)

		public ICommand ClickHyperlinkButtonCommand
		{
			get { return _clickHyperlinkButtonCommand; }
		}

		#endregion

		#region Property (IParameter)

		internal override void Update(string uri, PropertyDictionary properties, bool bForceUpdate = false)
		{
			lock (Access)
			{
				// for the web link - handle it properly
				string webLinkInfo;
				// A null prefix leaves the previous one in place. An empty string keeps its effect
				// off, since SetValue tests with IsNullOrEmpty.
				if (properties.TryGetValue<string>(Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement.BindingDictionary.ParameterString.WebLinkInfo, out webLinkInfo) && webLinkInfo != null)
				{
					_prefix = webLinkInfo;
				}

				base.Update(uri, properties, false);

				string new_value;
				if (properties.TryGetValue<string>(BindingDictionary.Parameter.Value, out new_value))
                {

					// A forced update sets the value even when it equals the current text.
					if (bForceUpdate) { SetValue(new_value); return; }
					// A null text from the device compares like any other.
					if (new_value != (_value as string))
						SetValue(new_value);

				}
			}
		}

		private void SetValue(string value)
		{
			lock (Access)
			{
				ResetErrorValue();

				// WebLinkInfo
				if (String.IsNullOrEmpty(_prefix))
				{
					_value = value;
					_displayValue = value;
				}
				else
				{
					// The display value includes the prefix, so the hyperlink opens the full
					// address; the value stays the device's, as it is compared and written back.
					_value = value;
					_displayValue = _prefix + value;
				}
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

		#endregion

		#region Handler (Commands)

		internal override void OnChangeValueCommand(object parameter)
		{
			lock (Access)
			{
				SetErrorData(null);
				string propValue = _value as string;
				// The comparison is against the device's value, without the prefix.
				if (parameter != null && (parameter as string) != propValue)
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

				// The string property is polled here, where the integer parameters poll INTVALUE.
				DeviceManager.Instance.Poll(_uri, PropType.STRVALUE.ToString());
				_timeOfLastPoll = DateTime.Now.Ticks;
			}
		}

		internal void OnClickHyperlinkButtonCommand(object parameter)
		{
			try
			{
				System.Windows.Navigation.NavigationWindow wnd = new System.Windows.Navigation.NavigationWindow();
				// The Uri constructor throws for null or non-absolute text. Such failures are
				// logged only when logging is enabled for the category, and they are never raised
				// to the caller.
				wnd.Source = new Uri(Value as string);
				wnd.Show();
			}
			catch(Exception ex)
			{
				if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
				{
					string s = string.Format("ParameterString:OnClickHyperlinkButtonCommand() -> Error: {0}", ex.Message);
					Log.Write(LogDictionary.Category.CcspAdapter, s);
				}
			}
		}

		#endregion
	}
}
