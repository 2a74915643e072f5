/*
 * Holds the register map of one device and moves parameter values between it and the device
 * through a Communicator. InitializeConfigurationItemList must run first. It loads the XML map
 * into Configuration, grouping parameters by command and giving each one a byte offset inside its
 * command's register block. A read sends one command for a group, and Response cuts the hex answer
 * into each member's typed value; a write rebuilds the whole block from the members' values. Two
 * one-second timers drive repeated measurement and auto refresh, and view-bound properties raise
 * change notifications.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Timers;
using DTMServer.ViewModel;
using System.Diagnostics;

namespace DTMServer
{
    public class DeviceParameters : ViewModelBase
    {
        /// <summary>
        /// The map that this instance's last InitializeConfigurationItemList call loaded, with the
        /// values of its own device.
        /// </summary>
        public ConfigurationItemList Configuration { get; private set; }
        
        /// <summary>
        /// Channel 1 is the default; any other value shifts channel registers up by 10000 in
        /// ChannelRegister.
        /// </summary>
        private int _activeChannel = 1;

        private readonly Communicator _Com;
        /// <summary>
        /// Measurement timer, toggled by StartMeasurement; each tick runs TimerElapsed.
        /// </summary>
        private readonly Timer _timer;

        /// <summary>
        /// Refresh timer, toggled by ToggleAutoRefresh; each tick rereads the group of
        /// _refreshParameter.
        /// </summary>
        private readonly Timer _refreshTimer;

        public string MeasurementLabel { get; set; }

        public bool Autopause { get; set; }

        public string ResponseBin { get; set; }
        public string ResponseAscii { get; set; }

        public string ErrorLog { get; set; }

        public int ActiveChannel
        {
            get { return _activeChannel; }
            set
            {
                _activeChannel = value;
                OnPropertyChanged("ActiveChannel");
            }
        }

        /// <summary>
        /// Set by StartMeasurement; TimerElapsed polls the parameters whose Dynamic tag equals this
        /// value or is X.
        /// </summary>
        private string _measurementType;

        private string _refreshParameter;

        public DeviceParameters(Communicator communicator)
        {
            _Com = communicator;
            _timer = new Timer{ Interval = 1000, Enabled = false };
            _refreshTimer = new Timer {Interval = 1000, Enabled = false};
          
            _timer.Elapsed += TimerElapsed;
            _refreshTimer.Elapsed += RefreshTimerElapsed;
            ErrorLog = "";

            MeasurementLabel = "Start";
        }

        /// <summary>
        /// Replaces Configuration on each call, so any values read before are dropped.
        /// </summary>
        public void InitializeConfigurationItemList()
        {
            Configuration = new ConfigurationItemList();
            const string xmlnsString = "ns0";

            var doc = new XmlDocument();
            var tempModbusXMLPath = Path.GetTempPath() + "MemoRail_Modbus.xml";
            var modbusXMLPath = Path.GetDirectoryName(Assembly.GetAssembly(GetType()).Location) +
                                "\\MemoRail_Modbus.xml";
            // A map file in the temp folder overwrites the one beside the assembly. If that copy
            // is refused, the older file beside the assembly is loaded instead.
            if (File.Exists(tempModbusXMLPath))
            {
                try
                {
                    File.Copy(tempModbusXMLPath, modbusXMLPath, true);
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            var r = new XmlTextReader(modbusXMLPath);
            // With no resolver, external entities in the map file are not fetched.
            r.XmlResolver = null;
            doc.Load(r);
            r.Close();

            foreach (XmlElement cmd in doc.GetElementsByTagName(xmlnsString + ":RegisterCommand"))
            {
                // Commands without RegisterStart, or with an unparsable start, are skipped. A
                // missing CommandName, Quantity or Access element throws instead, as does a
                // Quantity that does not parse.
                if (cmd == null || cmd.GetElementsByTagName(xmlnsString + ":RegisterStart").Count < 1)
                    continue;


                int start;
                if (!int.TryParse(cmd.GetElementsByTagName(xmlnsString + ":RegisterStart")[0].InnerText, out start))
                {
                    continue;
                }

                string commandName = cmd.GetElementsByTagName(xmlnsString + ":CommandName")[0].InnerText;
                // The start is appended so that commands with the same name at different registers
                // form separate groups, e.g. Status at 1000 becomes Status_1000.
                commandName = commandName + "_" + start;

                int qty = int.Parse(cmd.GetElementsByTagName(xmlnsString + ":Quantity")[0].InnerText);
                string access = cmd.GetElementsByTagName(xmlnsString + ":Access")[0].InnerText;

                // Offsets are byte positions inside the command's block, in the order the
                // parameters appear; sizes 4, 4 and 2 give offsets 0, 4 and 8.
                int offset = 0;
                foreach (XmlElement param in cmd.GetElementsByTagName(xmlnsString + ":Parameter"))
                {
                    if (param.GetElementsByTagName(xmlnsString + ":ParameterName").Count < 1)
                        continue;
                    var parameterName = param.GetElementsByTagName(xmlnsString + ":ParameterName")[0].InnerText;

                    var parameterLabel = param.GetElementsByTagName(xmlnsString + ":ParameterLabel").Count > 0 ? param.GetElementsByTagName(xmlnsString + ":ParameterLabel")[0].InnerText : "";
                    var paramType = param.GetElementsByTagName(xmlnsString + ":ParamType")[0].InnerText;
                    var bytes = int.Parse(param.GetElementsByTagName(xmlnsString + ":Bytes")[0].InnerText);
                    // Private is true only when the element exists and has text.
                    var isPrivate = param.GetElementsByTagName(xmlnsString + ":Private").Count > 0 ? !String.IsNullOrEmpty(param.GetElementsByTagName(xmlnsString + ":Private")[0].InnerText) : false;
                    var dynamic = param.GetElementsByTagName(xmlnsString + ":Dynamic").Count > 0
                                      ? param.GetElementsByTagName(xmlnsString + ":Dynamic")[0].InnerText
                                      : "";

                    // The first definition of a parameter name wins; a duplicate is skipped, but its
                    // bytes still count for the offsets of the parameters that follow it.
                    if (Configuration.ContainsKey(parameterName))
                    {
                        offset += bytes;
                        continue;
                    }

                    Type t = typeof (string);
                    // All three unsigned sizes map to uint, and Bytes keeps the width; an unknown
                    // type stays string.
                    switch (paramType.ToUpper())
                    {
                        case "ASCII":
                            t = typeof (string);
                            break;
                        case "FLOAT":
                            t = typeof (float);
                            break;
                        case "UINT8":
                        case "UINT32":
                        case "UINT16":
                            t = typeof (uint);
                            break;
                        case "HEX":
                            t = typeof (HexString);
                            break;
                    }


                    // Access is tested letter by letter, so "rw" makes the item both readable and
                    // writeable. Dynamic is stored upper case for the match in TimerElapsed.
                    Configuration.Add(parameterName, new DeviceConfigurationItem
                        {
                            CommandName = commandName,
                            IsEnabled = true,
                            ParameterName = parameterName,
                            ParameterLabel = parameterLabel,
                            CommandParameterName = parameterName,
                            RegisterQuantity = qty,
                            RegisterStart = start,
                            ValueType = t,
                            ParameterOffset = offset,
                            ParameterLength = bytes,
                            IsReadable = access.Contains("r"),
                            IsWriteable = access.Contains("w"),
                            IsPrivate = isPrivate,
                            Dynamic = dynamic.ToUpper()
                        });

                    offset += bytes;
                }
            }
        }

        public void ReadChannelParameters(string startParameterName)
        {
            // Throws for an unknown name. The value is cleared before the read, so a failed read
            // leaves it null.
            if (!Configuration.ContainsKey(startParameterName))
            {
                throw new Exception("missing parameter " + startParameterName);
            }

            var register = ChannelRegister(Configuration[startParameterName].RegisterStart);

            Configuration[startParameterName].Value = null;
            var response = _Com.Command(startParameterName, register, Configuration[startParameterName].RegisterQuantity, null);
            Response(startParameterName, register, response);
        }

        public void ReadParameters(string startParameterName)
        {
            if (!Configuration.ContainsKey(startParameterName))
            {
                throw new Exception("missing parameter " + startParameterName);
            }

            // Same as ReadChannelParameters, but sends the configured register start without
            // channel mapping.
            Configuration[startParameterName].Value = null;
            var response = _Com.Command(startParameterName, Configuration[startParameterName].RegisterStart, Configuration[startParameterName].RegisterQuantity, null);
            Response(startParameterName, Configuration[startParameterName].RegisterStart, response);
        }

        /// <summary>
        /// Rebuilds the whole register block from every parameter sharing this command and writes
        /// it as one value; a parameter whose value is null is written as zeros when a later one
        /// follows it, and left out at the end of the block. Throws when the write got no answer.
        /// </summary>
        public void WriteChannelParameter(string parameterName)
        {
            var register = ChannelRegister(Configuration[parameterName].RegisterStart);

            var hex = "";
            var gap = "";
            string commandName = Configuration[parameterName].CommandName;

            foreach (string parameter in Configuration.GetCommandParameters(commandName))
            {
                Type type = Configuration[parameter].ValueType;
                object value = Configuration[parameter].Value;
                int length = Configuration[parameter].ParameterLength;

                var hexString = "";
                if (value == null)
                {
                    // Zeros for a null value are held back and added only before the next non-null
                    // value, so trailing nulls shorten the block. For example, A (2 bytes, null)
                    // followed by B gives 0000 and then B's hex, while B followed by A gives B's
                    // hex alone.
                    gap += new string('0', length * 2);
                    continue;
                }

                if (type == typeof(uint))
                {
                    // Four-byte values use the 32-bit conversion and every other length uses the
                    // other one. As in every conversion here, the byte order flag is the inverse
                    // of IsBigEndian.
                    if (length == 4)
                        hexString = TypeConverter.UInt32ToHexString((uint)value, !_Com.IsBigEndian);
                    else
                        hexString = TypeConverter.UIntToHexString((uint)value, !_Com.IsBigEndian);
                }

                if (type == typeof(float))
                {
                    if (value.ToString().Contains("."))
                        throw new InvalidDataException("'.': invalid character.");
                    hexString = TypeConverter.FloatToHexString((float)value, !_Com.IsBigEndian);
                }

                if (type == typeof(HexString))
                {
                    hexString = value.ToString();
                }

                if (type == typeof(string))
                {
                    // Text is padded with spaces to its byte length before conversion.
                    hexString = TypeConverter.AsciiToHexString(value.ToString().PadRight(Configuration[parameter].ParameterLength));
                }

                hex += gap + hexString;
                gap = "";
            }

            // Quantity is -1 because the write path sends Output and never reads it. An empty
            // answer counts as written; only null throws.
            if (_Com.Command(parameterName, register, -1, hex) == null)
                throw new IOException(parameterName + " was not written.");
        }

        public void Response(string propertyName, int startRegister, string responseStr)
        {
            // An empty or null answer clears only the requested parameter; the others in its group
            // keep their values.
            if (string.IsNullOrEmpty(responseStr))
            {
                Configuration[propertyName].Value = null;
                return;
            }
            
            // For big-endian devices the register values are swapped once more here, on top of the
            // swap in Communicator.TransactionResponse.
            if (_Com.IsBigEndian)
            {
                responseStr = TypeConverter.SwapRegisterValues(responseStr);                
            }           

            // A conversion failure stops the remaining parameters and is traced as an error.
            try
            {
                string commandName = Configuration[propertyName].CommandName;
                foreach (string parameter in Configuration.GetCommandParameters(commandName))
                {
                    var offset = Configuration[parameter].ParameterOffset;
                    var length = Configuration[parameter].ParameterLength;
                    // There are two hex characters per byte: offset 4 and length 2 take characters
                    // 8 to 11, so the answer needs at least 12. A shorter answer skips that
                    // parameter with a warning.
                    if (responseStr.Length < (offset * 2) + (length * 2))
                    {
                        Trace.TraceWarning("Response to short for parameter: " + parameter);
                        continue;
                    }
                    var hex = responseStr.Substring(offset * 2, length * 2);

                    // The type set at load time picks the decoder, and each item has exactly one
                    // of these four types.
                    if (Configuration[parameter].ValueType == typeof(string))
                        Configuration[parameter].Value = TypeConverter.HexStringToAscii(hex, !_Com.IsBigEndian);
                    if (Configuration[parameter].ValueType == typeof(float))
                        Configuration[parameter].Value = TypeConverter.HexStringToFloat(hex, !_Com.IsBigEndian);
                    if (Configuration[parameter].ValueType == typeof(uint))
                        Configuration[parameter].Value = TypeConverter.HexStringToUInt(hex, !_Com.IsBigEndian);
                    if (Configuration[parameter].ValueType == typeof(HexString))
                        Configuration[parameter].Value = TypeConverter.HexStringToHex(hex, !_Com.IsBigEndian);
                    Trace.WriteLine(parameter + "(" + startRegister + "): " + Configuration[parameter].Value + "\n");
                }
            }
            catch (Exception e)
            {
                Trace.TraceError(propertyName + ": " + e.Message);
            }
        }

        public void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Each tagged parameter gets its own command, and Response decodes its whole group, so
            // a group is read once per tagged member.
            foreach (string parameter in Configuration.Keys)
            {
                if (Configuration[parameter].Dynamic == null)
                    continue;
                if(!Configuration[parameter].Dynamic.Equals(_measurementType) && !Configuration[parameter].Dynamic.Equals("X"))
                {
                    continue;
                }

                int register = ChannelRegister(Configuration[parameter].RegisterStart);
                var response = _Com.Command(parameter, register, Configuration[parameter].RegisterQuantity, null);

                // A null answer means no reply at all: Autopause is raised and the rest of this
                // tick is skipped.
                if (response == null)
                {
                    Autopause = true;
                    OnPropertyChanged("Autopause");
                    return;
                }
                // An empty answer means the device reported an error; the matching
                // name-plus-Status parameter, if one exists, is cleared.
                if (response == "" && Configuration.ContainsKey(parameter + "Status"))
                {
                    Configuration[parameter+"Status"].Value = null;
                }

                // Any non-null answer clears Autopause again.
                Autopause = false;
                OnPropertyChanged("Autopause");

                Response(parameter, register, response);
            }
        }

        public void RefreshTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Uses channel mapping, and throws if _refreshParameter is not in the map.
            ReadChannelParameters(_refreshParameter);
        }

        public void SetDebugCommand(string binValue)
        {
            ResponseBin = binValue;
            // The hex is decoded with the same inverted byte order flag as register text.
            ResponseAscii = TypeConverter.HexStringToAscii(ResponseBin, !_Com.IsBigEndian);

            OnPropertyChanged("ResponseBin");
            OnPropertyChanged("ResponseAscii");
        }

        public void ClearDebugCommand()
        {
            ResponseBin = ResponseAscii = "";
            OnPropertyChanged("ResponseBin");
            OnPropertyChanged("ResponseAscii");
        }

        public void ClearError()
        {
            ErrorLog = "";
            OnPropertyChanged("ErrorLog");

        }

        public void AddError(string error)
        {
            // Each error ends with a newline, so ErrorLog holds one error per line.
            ErrorLog = ErrorLog + error + "\n";
            OnPropertyChanged("ErrorLog");
        }

        public void StartMeasurement(string cmdParameter, bool repeat)
        {
            _measurementType = cmdParameter;

            // Without repeat, one polling pass runs at once on the calling thread; with repeat,
            // each call toggles the timer and the Start/Stop label.
            if (!repeat)
            {
                TimerElapsed(null, null);
            }
            else
            {
                if (!_timer.Enabled)
                {
                    _timer.Start();
                    MeasurementLabel = "Stop";
                }
                else
                {
                    _timer.Stop();
                    MeasurementLabel = "Start";
                    // Stopping also clears Autopause, so a pause from the last tick does not
                    // outlive the measurement.
                    Autopause = false;
                    OnPropertyChanged("Autopause");
                }

                OnPropertyChanged("MeasurementLabel");
            }
        }

        /// <summary>
        /// Each call flips the refresh timer and returns whether it now runs; the parameter is
        /// replaced even when the call stops the timer.
        /// </summary>
        public bool ToggleAutoRefresh(string cmdParameter, bool repeat)
        {
            _refreshParameter = cmdParameter;

            if (!_refreshTimer.Enabled)
            {
                _refreshTimer.Start();
            }
            else
            {
                _refreshTimer.Stop();
            }

            return _refreshTimer.Enabled;
        }

        private int ChannelRegister(int register)
        {
            // Registers 1000 to 1999 and 100 to 300 are never shifted; any other register gains
            // 10000 on channels other than 1, e.g. register 50 on channel 2 becomes 10050.
            if (1000 <= register && 2000 > register) // common register
                return register;
            if (100 <= register && 300 >= register) // aggregate register
                return register;
            return ActiveChannel == 1 ? register : register + 10000; // measuring channel dependant registers
        }
    }
}
