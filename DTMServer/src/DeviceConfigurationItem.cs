/*
 * Holds one device configuration parameter, with its value and register and offset layout data,
 * and raises PropertyChanged when Value or IsEnabled is assigned. Before each notification it
 * stores in PropertyChangedSource the name of the method that set the property, so handlers can
 * see who made the change. The other properties are plain auto-properties and raise no
 * notification.
 */
using System;
using System.Diagnostics;
using System.ComponentModel;

namespace DTMServer
{
    public class DeviceConfigurationItem : INotifyPropertyChanged
    {
        private object _value;
        private bool _isEnabled;

        public event PropertyChangedEventHandler PropertyChanged;

        public string PropertyChangedSource { get; set; }

        protected virtual void RaisePropertyChanged(string property)
        {
            // Skipping two frames passes over this method and the property setter, so frame 0 is
            // the code that assigned the property; this runs even without subscribers.
            string caller = new StackTrace(2).GetFrame(0).GetMethod().Name;
            // Copying the event to a local keeps an unsubscribe on another thread from nulling it
            // between check and call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                PropertyChangedEventArgs args = new PropertyChangedEventArgs(property);

                // Stash a hint in this instance as to who is performing the notification.
                PropertyChangedSource = caller;

                handler(this, args);
            }
        }

        public object Value
        {
            get { return _value; }
            set
            {
                // No equality check, so assigning an unchanged value still notifies.
                _value = value;
                RaisePropertyChanged("Value");
            }
        }

        public String ParameterName { get; set; }

        public bool IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                _isEnabled = value;
                RaisePropertyChanged("IsEnabled");
            }
        }

        public bool IsVisible { get; set; }

        public String CommandName { get; set; }

        public String CommandParameterName { get; set; }

        public Type ValueType { get; set; }

        public int RegisterStart { get; set; }

        public int RegisterQuantity { get; set; }

        public DeviceConfigurationItem[] MultiParam { get; set; }

        public int ParameterOffset { get; set; }

        public int ParameterLength { get; set; }

        public String Dynamic { get; set; }

        public bool IsReadable { get; set; }

        public bool IsWriteable { get; set; }

        public string ParameterLabel { get; set; }

        public bool IsPrivate { get; set; }
    }
}
