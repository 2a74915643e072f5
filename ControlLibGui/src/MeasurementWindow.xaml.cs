/*
 * A WPF panel that reads, writes and starts measurements on the device behind the shared DTM, all
 * through its DeviceParameters configuration and its Communicator. The constructor builds the
 * configuration item list, binds it as the DataContext, warns when there is no connection and then
 * aligns the byte order. Read handlers collect the parameter controls of a panel, remove duplicate
 * commands and read them from the device. Write handlers set configuration values, write them, and
 * show any exception message in a box. The "ByteOrder" parameter and Communicator.IsBigEndian are
 * kept in step before and after reads, resets and byte order writes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DTMServer;
using System.Reflection;
using System.Configuration;
using System.Diagnostics;

namespace ControlLibGui {
	using static HrActiveX;
	/// <summary>
	/// Interaction logic for MeasurementWindow.xaml
	/// </summary>
	public partial class MeasurementWindow : UserControl {
        public static readonly Assembly Asm = GlobalHrDtm.Asm;

        // The DTM that Init handed over for this window; a later Init for another device does not
        // change it.
        private readonly HrDtm _dtm = GlobalHrDtm;
        /// <summary>
        /// Each access goes through _dtm, so every handler here works on the one parameter set of
        /// that DTM.
        /// </summary>
        private DeviceParameters DeviceParameters { get { return _dtm.DeviceParameters; } }

		public MeasurementWindow() {
			// The item list is built before the XAML loads and before the DataContext is set, so
			// the bindings see a filled configuration.
			DeviceParameters.InitializeConfigurationItemList();
			InitializeComponent();
            DataContext = DeviceParameters;
            IsPrivateEnabled = false;

            // This is only a warning: construction goes on and AdjustByteOrder still tries to read
            // from the device.
            if (!_dtm.Communicator.IsConnected) {
                    MessageBox.Show("No communication to device.");
            }
            AdjustByteOrder();
		}


        public bool IsPrivateEnabled { get; set; }
        
        /// <summary>
        /// Reads "ByteOrder" from the device and sets the communicator from it. Any nonzero value
        /// means big-endian and is stored back as 1; for example, a read of 5 gives IsBigEndian
        /// true and Value 1. A null value means little-endian. Without the key, the communicator is
        /// left as it is.
        /// </summary>
        public void AdjustByteOrder() {
            if (DeviceParameters.Configuration.ContainsKey("ByteOrder")) {
                DeviceParameters.ReadParameters("ByteOrder");
                Trace.TraceInformation("ByteOrder: {0}\n", DeviceParameters.Configuration["ByteOrder"].Value);
                if (DeviceParameters.Configuration["ByteOrder"].Value != null) {
                    uint val = (uint)DeviceParameters.Configuration["ByteOrder"].Value;
                    _dtm.Communicator.IsBigEndian = (val != 0);
                    if (val != 0)
                        DeviceParameters.Configuration["ByteOrder"].Value = (uint)1;
                }
                else
                    _dtm.Communicator.IsBigEndian = false;
            }
        }

		/// <summary>
		/// The button's CommandParameter must be a UIElementCollection, such as a panel's Children.
		/// Elements that are not ParameterControls, names missing from the configuration and items
		/// that are not readable are skipped.
		/// </summary>
		private void Read_Click(object sender, RoutedEventArgs e) {
            Button bt = sender as Button;
            if (bt == null) return;
            UIElementCollection UIEColl = bt.CommandParameter as UIElementCollection;
            if (UIEColl == null) return;

            Dictionary<string, string> channelParameters = new Dictionary<string, string>();
            Dictionary<string, string> deviceParameters = new Dictionary<string, string>();

            foreach (var item in UIEColl) {
                Controls.ParameterControl control = item as Controls.ParameterControl;
                if (control == null) continue;
                string parametername = control.ParameterName;
                bool isChannelParameter = control.IsChannelParamater;
                if (!DeviceParameters.Configuration.ContainsKey(parametername)) continue;
                // The byte order is refreshed in the middle of the loop, so the reads issued below
                // use the device's current order.
                if (parametername == "ByteOrder")         // If byte order has been changed,
                    AdjustByteOrder();                    // Adjust DD communicator, so reading process can now use the right byte order.
                string command = DeviceParameters.Configuration[parametername].CommandName;
                if (!DeviceParameters.Configuration[parametername].IsReadable) continue;

                // Keyed by command name: when several parameters share a command, only the first
                // parameter name seen is read. Channel and device parameters are kept in separate
                // maps.
                if (isChannelParameter && !channelParameters.ContainsKey(command))
                    channelParameters.Add(command, parametername);

                if (!isChannelParameter && !deviceParameters.ContainsKey(command))
                    deviceParameters.Add(command, parametername);
            }


            // All channel reads run before any device read.
            foreach (string cmd in channelParameters.Keys) {
                if (cmd == null) continue;
                DeviceParameters.ReadChannelParameters(channelParameters[cmd]);
            }

            foreach (string cmd in deviceParameters.Keys) {
                if (cmd == null) continue;
                DeviceParameters.ReadParameters(deviceParameters[cmd]);
            }
		}

        /// <summary>
        /// Meas_Click and Button_Click_1 differ only in the second argument: true here, false
        /// there. A CommandParameter that is not a string is passed on as null.
        /// </summary>
        private void Meas_Click(object sender, RoutedEventArgs e) {
            Button bt = sender as Button;
            if (bt == null) return;
            DeviceParameters.StartMeasurement(bt.CommandParameter as string, true);
        }

        private void Button_Click_1(object sender, RoutedEventArgs e) {
            Button bt = sender as Button;
            if (bt == null) return;
            DeviceParameters.StartMeasurement(bt.CommandParameter as string, false);
        }


        private void SetSu_Click(object sender, RoutedEventArgs e) {
            Button bt = sender as Button;
            if (bt == null) return;

            var txt = bt.CommandParameter as string;
            if (txt == null) return;

            // The text must parse as a uint. This line is outside the try, so a non-numeric
            // parameter throws out of the handler.
            DeviceParameters.Configuration["User"].Value = uint.Parse(txt);
            if (txt.Equals("0")) {
                // User "0" gets a fixed passcode. Any other user gets passcode 0, and Garaus,
                // RedLed and UartVoltage are zeroed too.
                DeviceParameters.Configuration["UserPasscode"].Value = (uint)0x2E1C0E23;
            }
            else {
                DeviceParameters.Configuration["UserPasscode"].Value = (uint)0;
                DeviceParameters.Configuration["Garaus"].Value = (uint)0;
                DeviceParameters.Configuration["RedLed"].Value = (uint)0;
                DeviceParameters.Configuration["UartVoltage"].Value = (uint)0;
            }
            try {
                // Only "User" is written; the other values changed above stay local. The read
                // through ReadGarausBt's panel then reloads them from the device.
                DeviceParameters.WriteChannelParameter("User");
                Read_Click(ReadGarausBt, null);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        private void WriteGaraus_Click(object sender, RoutedEventArgs e) {
            try {
                // Baudrate is written first, and only when it has a value. A failed write stops
                // the writes that follow it.
                if (DeviceParameters.Configuration["Baudrate"].Value != null)
                    DeviceParameters.WriteChannelParameter("Baudrate");

                DeviceParameters.WriteChannelParameter("Garaus");
                DeviceParameters.WriteChannelParameter("RedLed");
                DeviceParameters.WriteChannelParameter("UartVoltage");
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        private void WriteBaud_Click(object sender, RoutedEventArgs e) {
            try {
                if (DeviceParameters.Configuration["Baudrate"].Value != null) {
                    DeviceParameters.WriteChannelParameter("Baudrate");
                    // The hint appears only after a successful write. A null Baudrate does nothing
                    // and shows no message.
                    MessageBox.Show("Baud rate successfully changed.\n\nNext steps \n" +
                        "1. Close MemoRail Parameter DTM,\n2. Change baud rate of communication DTM,\n3. Reconnect MemoRail\n", "Information");
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }

        }

        private void Reset_Click(object sender, RoutedEventArgs e) {
            try {
                DeviceParameters.Configuration["ResetCode"].Value = (uint)0x58;
                DeviceParameters.WriteChannelParameter("ResetCode");
                // After the reset, the byte order is read again so the communicator matches the
                // device.
                AdjustByteOrder();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        private void Bootloader_Click(object sender, RoutedEventArgs e) {
            try {
                // Fixed code values are written the same way here and in Factory_Click. Failures
                // only show the exception message.
                DeviceParameters.Configuration["RebootCode"].Value = (uint)888888;
                DeviceParameters.WriteChannelParameter("RebootCode");
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }

         
        }

        private void Factory_Click(object sender, RoutedEventArgs e) {
            try {
                DeviceParameters.Configuration["FactoryCode"].Value = (uint)0;
                DeviceParameters.WriteChannelParameter("FactoryCode");
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }

            
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Any selection change re-reads the panel bound to Bt1.
            Read_Click(Bt1, null);
        }

        /// <summary>
        /// Reads the AssemblyConfigurationAttribute of Asm. If the attribute is missing,
        /// GetCustomAttribute returns null and this throws.
        /// </summary>
        public static string Configuration { get { return ((AssemblyConfigurationAttribute)Attribute.GetCustomAttribute(Asm, typeof(AssemblyConfigurationAttribute))).Configuration; } }
        public static string Version { get { Version v = GlobalHrDtm.Asm.GetName().Version; return string.Format("{0}.{1}.{2} (Build {3}) {4}", v.Major, v.Minor, v.Build, v.Revision, Configuration); } }

        private void SetByteOrder_Click(object sender, RoutedEventArgs e) {
            if (DeviceParameters.Configuration["ByteOrder"].Value == null) return;
            // The write goes out with the old byte order. The communicator switches only after the
            // write returns, and not when it failed.
            try {
                DeviceParameters.WriteChannelParameter("ByteOrder");
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); return; }
            // Any nonzero value selects big-endian. Unlike AdjustByteOrder, the stored value is
            // not normalized to 1.
            uint val = (uint)DeviceParameters.Configuration["ByteOrder"].Value;
            _dtm.Communicator.IsBigEndian = (val != 0);
        }


	}
}
