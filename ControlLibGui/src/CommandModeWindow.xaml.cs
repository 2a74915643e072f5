using System;
using System.Diagnostics;
using System.Text;
using System.Timers;
using System.Windows;
using DTMServer;

namespace ControlLibGui
{
    public partial class CommandModeWindow
    {
        private readonly Timer _timer;
        // The DTM that Init handed over for this window.
        private readonly HrDtm _dtm = HrActiveX.GlobalHrDtm;

        public CommandModeWindow()
        {
            // Device parameters come from the DTM set by HrActiveX.Init, so this window
            // assumes Init has already run; otherwise GlobalHrDtm is null here.
            _dtm.DeviceParameters.InitializeConfigurationItemList();
            InitializeComponent();
            DataContext = _dtm.DeviceParameters;
            if (!_dtm.Communicator.IsConnected)
            {
                MessageBox.Show("No communication to device.");
            }
            // Created disabled and only started from TestButton_Click; 1000 ms gives one pH and
            // oxygen poll per second.
            _timer = new Timer(1000) { Enabled = false };
            _timer.Elapsed += TimerElapsed;
            // Polling pauses while the window is unloaded and goes on when it is loaded again.
            Unloaded += (sender, e) => _timer.Stop();
            Loaded += (sender, e) => _timer.Enabled = Equals(TestButton.Content, "Stoppen");
        }

        private void Read_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Parse failures land in the catch below and are only traced, so a bad address or
                // quantity sends nothing.
                int startAddress = int.Parse(StartAdressTf.Text);
                int quantity = int.Parse(QuantityTf.Text);
                // The old debug result is cleared first so a failed Command call leaves no stale
                // reply displayed as current.
                _dtm.DeviceParameters.ClearDebugCommand();
                string reply = _dtm.Communicator.Command("DEBUG_PARAMS", startAddress, quantity, null);
                _dtm.DeviceParameters.SetDebugCommand(reply);
            }
            catch (Exception x)
            {
                Trace.WriteLine(x);
            }
        }

        private void Write_Click(object sender, RoutedEventArgs e)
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
                _dtm.Communicator.Command("", address, -1, hexBuffer);
            }
            catch (Exception x)
            {
                _dtm.DeviceParameters.AddError(x.Message);
            }
        }

        private void ClearErrorLog_Click(object sender, RoutedEventArgs e)
        {
            _dtm.DeviceParameters.ClearError();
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
            _dtm.DeviceParameters.ReadParameters("S2pH");
            _dtm.DeviceParameters.ReadParameters("S1OxyPartialPressure");
        }
    }
}
