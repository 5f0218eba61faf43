using System.Windows.Input;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement
{
    /// <summary>
    /// Minimum, Maximum and Decimal are ints. Use AdjustValueCommand to step the value by a delta
    /// instead of setting it.
    /// </summary>
    public interface IParameterRange : IParameter
    {
        /// <summary>
        /// Gets the miniumum value.
        /// </summary>
        int Minimum { get; }

        /// <summary>
        /// Gets the maximum value.
        /// </summary>
        int Maximum { get; }

        /// <summary>
        /// Gets the decimal of value.
        /// </summary>
        int Decimal { get; }

        /// <summary>
        /// Gets the unit of value.
        /// </summary>
        string Units { get; }

        /// <summary>
        /// Gets the command to change value by a delta value.
        /// Used by custom composition UI to implement relative value change such as value diaplayed 
        /// as "increase by 3 frames".
        /// </summary>
        ICommand AdjustValueCommand { get; }

    }
}
