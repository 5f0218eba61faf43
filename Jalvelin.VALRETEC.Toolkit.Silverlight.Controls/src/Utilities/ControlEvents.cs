using System;

namespace Jalvelin.VALRETEC.Toolkit.Silverlight.Controls.Utilities
{
	/// <summary>
	/// A change of a control's value, with the new value.
	/// </summary>
	public class ValueChangedEventArgs<T> : EventArgs
	{
		public T Value { get; private set; }

		public ValueChangedEventArgs(T value)
		{
			Value = value;
		}
	}

	public delegate void GenericEventHandler<T>(object sender, ValueChangedEventArgs<T> e);

	/// <summary>
	/// Marks a control whose events and actions a host can wire up.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ImplementsControlEventsAttribute : Attribute
	{
	}

	/// <summary>
	/// Names a property of a base control that serves as an action of this control.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class InheiritedControlEventsActionAttribute : Attribute
	{
		public Type BaseType { get; private set; }
		public string PropertyName { get; private set; }

		public InheiritedControlEventsActionAttribute(Type baseType, string propertyName)
		{
			BaseType = baseType;
			PropertyName = propertyName;
		}
	}

	/// <summary>
	/// Marks a property a host can set as an action.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class ControlEventsActionAttribute : Attribute
	{
	}

	/// <summary>
	/// Marks an event a host can listen to.
	/// </summary>
	[AttributeUsage(AttributeTargets.Event)]
	public sealed class ControlEventsEventAttribute : Attribute
	{
	}
}
