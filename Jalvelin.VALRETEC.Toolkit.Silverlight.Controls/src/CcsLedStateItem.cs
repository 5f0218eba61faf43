/*
 * Adds a brush and an enabled flag to a list item, with each setter raising a change notification
 * only when the stored value actually changes.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace Jalvelin.VALRETEC.Toolkit.Silverlight.Controls
{
	/// <summary>
	/// Represents the control "CcsLedStateItem"
	/// </summary>
	public class CcsLedStateItem : CcsListItem
	{
		// Member definitions
		Brush m_Color;
		bool m_bEnabled;

		// Color
		public Brush Color
		{
			get { return m_Color; }
			set
			{
				if (m_Color != value)
				{
					m_Color = value;
					NotifyPropertyChanged("Color");
				}
			}
		}

		// IsEnabled
		public bool IsEnabled
		{
			get { return m_bEnabled; }
			set
			{
				if (m_bEnabled != value)
				{
					m_bEnabled = value;
					NotifyPropertyChanged("IsEnabled");
				}
			}
		}

		// constructor
		public CcsLedStateItem()
		{
		}

		// constructor
		public CcsLedStateItem(object value, object visualElement, Brush color, bool bEnabled)
			: base(value, visualElement)
		{
			// Goes through the setters, so notifications fire only for non-default arguments; a
			// null brush or false flag leaves the fields unchanged and raises nothing.
			Color = color;
			IsEnabled = bEnabled;
		}

		// end of CcsLedStateItem
	}
}
