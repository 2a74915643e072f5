using System;
using System.Diagnostics;
using System.Text;
using System.Timers;
using System.Windows;

namespace ControlLibGui
{
    public partial class CommandModeWindow
    {
        private readonly Timer _timer;

        public CommandModeWindow()
        {
            // Device parameters come from the shared DTM set by HrActiveX.Init, so this window
            // assumes Init has already run; otherwise GlobalHrDtm is null here.
            HrActiveX.GlobalHrDtm.DeviceParameters.InitializeConfigurationItemList();
            InitializeComponent();
            DataContext = HrActiveX.DeviceParameters;
            if (!HrActiveX.GlobalHrDtm.Communicator.IsConnected)
            {
                MessageBox.Show("No communication to device.");
            }
            // Created disabled and only started from TestButton_Click; 1000 ms gives one pH and
            // oxygen poll per second.
            _timer = new Timer(1000) { Enabled = false };
            _timer.Elapsed += TimerElapsed;
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Parse failures land in the catch below and are only traced, so a bad address or
                // quantity sends nothing.
                int startAddress = int.Parse(StartAdressTf.Text);
                int quantity = int.Parse(QuantityTf.Text);
                // The old debug result is cleared first so a failed Command call leaves no stale
                // reply displayed as current.
                HrActiveX.GlobalHrDtm.DeviceParameters.ClearDebugCommand();
                string reply = HrActiveX.GlobalHrDtm.Communicator.Command("DEBUG_PARAMS", startAddress, quantity, null);
                HrActiveX.GlobalHrDtm.DeviceParameters.SetDebugCommand(reply);
            }
            catch (Exception x)
            {
                Trace.WriteLine(x);
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int address = int.Parse(wStartAdressTf.Text);
                string hexBuffer = wOutputBinTf.Text;

                // Text in the string box wins over the hex box: its ASCII bytes are sent as
                // hex, e.g. "AB" becomes "4142".
                if (wOutputStringTf.Text.Length > 0)
                {
                    var bytes = new ASCIIEncoding().GetBytes(wOutputStringTf.Text);
                    hexBuffer = BitConverter.ToString(bytes).Replace("-", "");
                }
                // Quantity -1 and a hex payload mark this call as a write rather than a read.
                HrActiveX.GlobalHrDtm.Communicator.Command("", address, -1, hexBuffer);
            }
            catch (Exception)
            {
                // ignored
            }
        }

        private void ClearErrorLog_Click(object sender, RoutedEventArgs e)
        {
            HrActiveX.DeviceParameters.ClearError();
        }

        private void TestButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_timer.Enabled)
            {
                _timer.Start();
                TestButton.Content = "Stoppen";
            }
            else
            {
                _timer.Stop();
                TestButton.Content = "Starten";
            }
        }

        /// <summary>
        /// Elapsed fires on a thread-pool thread, not the WPF dispatcher thread.
        /// </summary>
        public void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            HrActiveX.DeviceParameters.ReadParameters("S2pH");
            HrActiveX.DeviceParameters.ReadParameters("S1OxyPartialPressure");
        }
    }
}
