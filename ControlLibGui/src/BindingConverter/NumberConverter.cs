/*
 * Formats bound values as text and parses edited text back into numbers. With the parameter
 * "status", Convert looks the value's text up in MeasurementStatus and returns its label.
 * Otherwise any non-null value becomes its ToString(). ConvertBack chooses float or uint parsing
 * from the parameter's text.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Collections.Generic;
using System.Diagnostics;

namespace ControlLibGui.BindingConverter {
	public class NumberConverter : IValueConverter
	{

		public Dictionary<string,string> MeasurementStatus=new Dictionary<string, string>() {
			{"00", "unbekannt" },
			{"0C", "BAD_DEVICE" },
			{"10", "BAD" },
			{"11", "BAD_LOW" },
			{"12", "BAD_HIGH" },
			{"13", "BAD_CONST" },
			{"3F", "BAD_BITMASK" },
			{"44", "UNC_LUV" },
			{"4C", "UNC_INITIAL" },
			{"58", "UNC" },
			{"59", "UNC_LOW" },
			{"5A", "UNC_HIGH" },
			{"80", "OK" },
			{"83", "OK_CONST" },
			{"A4", "GOOD_MAINT" }};
		
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			{
				if (parameter != null && parameter.Equals("status"))
				{
					if (value!=null)
					{
						// The lookup uses the value's exact ToString(), so an unlisted code falls
						// through and comes back as plain text.
						if (MeasurementStatus.ContainsKey(value.ToString())) {return MeasurementStatus[value.ToString()];}
					} else
					{
						return "";
					}
							
				}
			}
			if (parameter != null && parameter.GetType()==typeof(UInt16))
			{
				Trace.WriteLine(parameter);
			}
			
			if (value!=null) return value.ToString();
				return value;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{try {
				// A null parameter or value throws here and lands in the empty catch, as does any
				// other failure; an unmatched parameter text also ends at the final return of the
				// input.
				switch (parameter.ToString())
				{
					case "float":
						// Text containing a dot is returned unparsed, so only dot-free text such
						// as "3" becomes the float 3.
						if (value.ToString().Contains(".")) {return value;}
						var floatResult = float.TryParse(value.ToString(), out float floatOutPut);
						return floatResult? floatOutPut:value;
					case "uint":
						var uintResult = uint.TryParse(value.ToString(), out uint outPut);
						return  uintResult? outPut:value; 
				}
			} catch (Exception) {}
			return value;
		}
	}
}
