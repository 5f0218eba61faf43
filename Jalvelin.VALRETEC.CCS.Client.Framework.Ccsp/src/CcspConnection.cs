/*
 * Holds a connection's connected flag and status message and raises property-change notifications
 * for both. Each notification goes through the WPF dispatcher when an application is running, so
 * bound UI receives it on the dispatcher's thread.
 */
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using System;
using System.Windows;
using System.Windows.Threading;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp
{
    public class CcspConnection : NotifyPropertyChangedBase, IConnection
    {
        protected bool _isConnected;
        protected String _message;

        public bool IsConnected { get { return _isConnected; } }
        public String Message { get { return _message; } }

        internal CcspConnection()
        {
        }
        internal void NotifyPropertyChanged(string propertyName)
        {
            base.NotifyPropertyChanged(propertyName);
        }
        /// <summary>
        /// Queues the delegate asynchronously on the application dispatcher. When there is no
        /// application or no dispatcher, it runs the delegate synchronously on the caller's thread
        /// through DynamicInvoke.
        /// </summary>
        internal static void BeginInvoke(Delegate d, params object[] args)
        {
            if (Application.Current != null && Application.Current.Dispatcher != null)
            {
                Application.Current.Dispatcher.BeginInvoke(d, args);
            }
            else
            {
                d.DynamicInvoke(args);
            }
        }
        internal void SetConnection(bool isConnected)
        {
            // The field is written before the notification is queued. A listener that reads
            // IsConnected when the notification arrives therefore sees this value or a later one.
            _isConnected = isConnected;

            if (HasBinding())
            {
                BeginInvoke(new Action<string>(NotifyPropertyChanged), BindingDictionary.Connection.IsConnected);
            }
        }
        internal void SetMessage(string message)
        {
            _message = message;

            if (HasBinding())
            {
                BeginInvoke(new Action<string>(NotifyPropertyChanged), BindingDictionary.Connection.Message);
            }
        }

    }
}
