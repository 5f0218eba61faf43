using System;
using System.ComponentModel;

namespace Jalvelin.VALRETEC.Toolkit.Silverlight.Controls
{
	public class CcsListItem : ICcsListItem<Object, Object>, INotifyPropertyChanged
	{
		#region declare fields
		private object m_Key;
		private object m_Value;
		#endregion

		#region Public Properties
		/// <summary>
		/// The item index key type, int and bool are supported. if string passed, then it will automatically check the type
		/// </summary>
		public object Key
		{
			get
			{
				return m_Key;
			}
			set
			{
				// A string key is stored as the first type it converts to: int, then bool, else
				// the string itself. For example "42" becomes 42, "True" becomes true, and "abc"
				// stays a string.
				if (value is string)
				{
					try
					{
						m_Key = Convert.ToInt32(value);
					}
					catch(Exception )
					{
						try
						{
							m_Key = Convert.ToBoolean(value);
						}
						catch (Exception )
						{
							m_Key = value;
						}
					}
				}
				else
				{
					m_Key = value;
					NotifyPropertyChanged("Key");
				}
			}
		}

		/// <summary>
		/// Represents the underlying value of this index item instance
		/// </summary>
		public object Value
		{
			get
			{
				return m_Value;
			}
			set
			{
				m_Value = value;
				NotifyPropertyChanged("Value");
			}
		}
		#endregion

		#region declare constructor, overrides
		public CcsListItem()
		{

		}

		public CcsListItem(object key, object value)
		{
			Key		= key;
			Value	= value;
		}
		#endregion

		#region implement PropertyChanged
		public event PropertyChangedEventHandler PropertyChanged;

		protected void NotifyPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
		#endregion
	}
}
