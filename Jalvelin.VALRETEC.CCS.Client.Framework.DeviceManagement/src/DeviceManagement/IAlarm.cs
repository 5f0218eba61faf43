/*
 * Read-only view of one device alarm with change notification. It exposes identity (Uri, Name,
 * Id), the owning device, current and previous AlarmLevel, settings such as Priority, Trigger and
 * Clear, and a set of ...Visible flags for each setting.
 */
using System;
using System.ComponentModel;
using System.Windows.Media;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement
{
    /// <summary>
    /// Alarm severity in order None, Minor, Major, with default values 0, 1 and 2.
    /// </summary>
    public enum AlarmLevel
    {
        None,
        Minor,
        Major
    }

    public interface IAlarm : INotifyPropertyChanged
    {
        string Uri { get;}
        string Name { get;}
        bool Active { get; }
        int Id { get; }
        string Data { get; }
        IDevice Device { get; }
        /// <summary>
        /// A WPF brush: unless frozen, it may only be used on the thread that created it.
        /// </summary>
        SolidColorBrush AlarmRowColor {get;}
        bool PriorityOrErrorLevelChanged { get; }
        AlarmLevel PreviousErrorLevel { get; }
        AlarmLevel ErrorLevel { get; }
        string TimeIssued { get; }
        int Count {get;}
        int Priority { get;}
        double Trigger { get;}
        double Clear { get;  }
        bool Disable {get;}
        int DisableInt {get;}

        bool Acknowledge {get;}
        bool Mute {get;}
        string RefParamUri {get;}
        bool Hidden {get;}
        bool AssertVisible {get;}
        bool DisableVisible {get;}
        bool AcknowledgeVisible {get;}
        bool PriorityVisible {get;}
        bool MuteVisible {get;}
        bool TriggerVisible {get;}
        bool ClearVisible {get;}
        bool CountVisible {get;}

    }
}
