/*
 * Shows one device parameter as a labelled input whose visible box depends on the parameter's
 * value type. Setting ParameterName looks the item up in the shared DeviceParameters
 * configuration. A missing item hides the control; a found one becomes the DataContext and sets
 * IsReadOnly and ParameterType, which reveals the matching box. A bool type is shown as a checkbox
 * over the Bitmask bits of a uint value. Return writes the parameter to the device, and the
 * buttons read it, toggle auto refresh or store the current time.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DTMServer;

using System.ComponentModel;
using System.Threading;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;
using ControlLibGui.BindingConverter;
using System.Windows.Media.Animation;
using System.Diagnostics;

namespace ControlLibGui.Controls
{
	public partial class ParameterControl : UserControl
	{
		private string _parameterName = null;
		// The device parameters of the DTM that Init handed over when this control was built.
		private readonly DeviceParameters DeviceParameters = HrActiveX.DeviceParameters;
		public Boolean IsPrivateEnabled  {get;set;}
		/// <summary>
		/// Refresh starts off, and IsPrivateEnabled is only switched on when
		/// MeasurementWindow.Configuration is "Internal".
		/// </summary>
		public ParameterControl()
		{
			IsRefreshEnabled=false;
			IsChannelParamater=true;
			InitializeComponent();
			if (MeasurementWindow.Configuration == "Internal") {
				IsPrivateEnabled=true;
			}
		}

		public  string ParameterName { 
			get
			{
				return _parameterName;
			}
			// The name is stored before any check, so the getter returns it even when a null name
			// or missing configuration returns early.
			set
			{
				this._parameterName = value;
				if (this._parameterName == null) {return;}
				if (DeviceParameters.Configuration == null) {return;}
				if (!DeviceParameters.Configuration.ContainsKey(_parameterName)){
					Visibility = Visibility.Collapsed;
					this.DataContext = null;
				}
				else
				{
					IsReadOnly = !DeviceParameters.Configuration[value].IsWriteable;
					// ParameterType's setter reads _parameterName, which is already stored above,
					// so the bool subscription and the Now button depend on the name being set
					// first, as here.
					ParameterType = DeviceParameters.Configuration[value].ValueType;
					this.DataContext = DeviceParameters.Configuration[value];
					DebugParameterName.Visibility=Visibility.Collapsed;
					
					// A companion item named with a "Status" suffix on this parameter's name
					// drives the status label.
					if (DeviceParameters.Configuration.ContainsKey(_parameterName+"Status"))
					{
						StatusLabel.DataContext = DeviceParameters.Configuration[_parameterName+"Status"];
						StatusLabel.Visibility = Visibility.Visible;
					}
				}
			}
		
		}

		private Type _parameterType = null;
		public Type ParameterType { get
			{
				return _parameterType;
			}
			set
			{
				this._parameterType = value;
				if (this._parameterType == null) {return;}
				// Boxes are switched on per type; bool also collapses StringBox and UIntBox, and
				// Enum collapses UIntBox.
				if (this._parameterType == typeof(string) || value==typeof(HexString)) {this.StringBox.Visibility = Visibility.Visible;}
				if (this._parameterType == typeof(bool)) {
					this.BitmaskBox.Visibility = Visibility.Visible;
					this.StringBox.Visibility = this.UIntBox.Visibility = Visibility.Collapsed;
					if (this._parameterName != null && DeviceParameters.Configuration != null && DeviceParameters.Configuration.ContainsKey(this._parameterName)) {
					{
						// Subscribes so the checkbox follows the device value, once however often
						// the type is set.
						DeviceParameters.Configuration[this._parameterName].PropertyChanged -= ParameterControl_PropertyChanged;
						DeviceParameters.Configuration[this._parameterName].PropertyChanged += ParameterControl_PropertyChanged;
						
					}
				}
				}
				if (this._parameterType == typeof(System.Enum)) {this.EnumBox.Visibility = Visibility.Visible;this.UIntBox.Visibility = Visibility.Collapsed;}
				if (this._parameterType == typeof(uint)) {this.UIntBox.Visibility = Visibility.Visible;}
				if (this._parameterType == typeof(float)) {this.FloatBox.Visibility = Visibility.Visible;}
				if (this._parameterType == typeof(DateTime)) {
					this.DateTimeBox.Visibility = Visibility.Visible; 
					// The Now button only appears for a DateTime item that exists in the
					// configuration and is writeable.
					if (this._parameterName != null && DeviceParameters.Configuration != null && DeviceParameters.Configuration.ContainsKey(this._parameterName)
						&& DeviceParameters.Configuration[this._parameterName].IsWriteable)
					{this.NowBt.Visibility=Visibility.Visible;
				}
			}
		}
	}
	/// <summary>
	/// Set the bitmask bits in the parameter value
	/// </summary>
	private void BitmaskBox_Checked(object sender, RoutedEventArgs e)
	{
		IsTabStop=true;
		if (DeviceParameters.Configuration[_parameterName].Value == null) {return;}
		if (DeviceParameters.Configuration[_parameterName].Value is uint )
		{
			// Sets the Bitmask bits and keeps the others: value 0x05 with Bitmask 0x02 becomes
			// 0x07.
			DeviceParameters.Configuration[_parameterName].Value=(uint)DeviceParameters.Configuration[_parameterName].Value | Bitmask;
		} else {
			Trace.TraceError("wrong type for bitmask box");
		}
		
	}
	/// <summary>
	/// Clear the bitmask bits in the parameter value
	/// </summary>
	private void BitmaskBox_UnChecked(object sender, RoutedEventArgs e)
	{
		IsTabStop=false;
		if (DeviceParameters.Configuration[_parameterName].Value == null) {return;}
		// Clears only the Bitmask bits: 0x07 with Bitmask 0x02 becomes 0x05.
		DeviceParameters.Configuration[_parameterName].Value=(uint)DeviceParameters.Configuration[_parameterName].Value & ~Bitmask;
		
	}
	private void ParameterControl_PropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		var configItem = sender as DeviceConfigurationItem;
		if (configItem==null) {return;}
		if (configItem.Value==null) {return;}
		uint value = (uint)configItem.Value;
		// Checked only when every Bitmask bit is set: value 0x05 with Bitmask 0x06 gives 0x04, not
		// 0x06, so the box stays unchecked; a zero Bitmask always checks it.
		BitmaskBox.IsChecked= ((value& Bitmask) == Bitmask);
	}
	private string _parameterLabel=null;
	public string ParameterLabel { 
		get
		{
			return _parameterLabel;
		}
		set
		{
			this._parameterLabel = value;
			// One text feeds the plain label and both button labels.
			ParmaterLabel.Content= this.ParmaterLabelBt1.Content=this.ParmaterLabelBt2.Content=_parameterLabel;
			
		}
	}
	
	public uint Bitmask { get; set; }
	
	private XmlDataProvider _parameterEnum=null;
	public XmlDataProvider ParameterEnum
	{ 
		get
		{
			return _parameterEnum;
		}
		set
		{
			this._parameterEnum = value;
			// XPath "*" selects the child elements of the provider's data, each becoming one
			// EnumBox item.
			var binding = new Binding() { XPath = "*", Source = _parameterEnum };
			this.EnumBox.SetBinding(ComboBox.ItemsSourceProperty, binding);
			
		}
	}
	
	public bool IsRefreshEnabled  {get;set;}
	public bool IsAutoRefreshEnabled  {get;set;}
	public bool IsReadOnly  {get;set;}
	public bool IsChannelParamater {get;set;}

	private void EnterPressed(object sender, KeyEventArgs e)
	{
		if (IsReadOnly) {return;}
		var control = sender as Control;
		if (control==null){return;}
		
		string name = ParameterName;
		if (e.Key == Key.Return)	{
			try {
				// A failed write shows the exception message and skips the green flash.
				DeviceParameters.WriteChannelParameter(name);
			} catch (Exception ex) {
				MessageBox.Show(ex.Message);
				return;
			}
			Brush origColor = control.Background;
            control.Background = Brushes.LightGreen;
			// The worker sleeps 500 ms off the UI thread, then restores the saved background
			// through the Dispatcher, because the control belongs to the UI thread.
			var bw = new BackgroundWorker();
			bw.DoWork+=new DoWorkEventHandler((o, ee) => {
				// delay change
				Thread.Sleep(500);
				this.Dispatcher.Invoke( System.Windows.Threading.DispatcherPriority.Input ,
				                       new ThreadStart (() => control.Background = origColor));
				
			});
			bw.RunWorkerAsync();
			}
	}
	
	private void NowBt_Click(object sender, RoutedEventArgs e)
	{
		// Stores the local time as uint seconds since Date2000, the same form
		// DateTimeConverter.ConvertBack produces.
		DeviceParameters.Configuration[_parameterName].Value=(uint)((DateTime.Now.Ticks-ControlLibGui.BindingConverter.DateTimeConverter.Date2000.Ticks)/TimeSpan.TicksPerSecond);
		
	}

private void RefreshBt_Click(object sender, RoutedEventArgs e)
{
	DeviceParameters.ReadChannelParameters(ParameterName);
}

private void AutoRefreshBt_Click(object sender, RoutedEventArgs e)
{
	// The toggle's result picks the background: green while it returns true, transparent
	// otherwise.
	this.Background = DeviceParameters.ToggleAutoRefresh(ParameterName,true)? Brushes.Green:Brushes.Transparent;
	
	
}
}
}
