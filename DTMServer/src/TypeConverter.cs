/*
 * Converts between hex strings holding Modbus register data, four hex digits per 16-bit register,
 * and text, integers and floats. SwapRegisterValues exchanges the two byte pairs inside each
 * register and underlies most of the conversions, while the littleEndian flag picks the byte or
 * register order each method uses. Float conversions go through BitConverter, so the examples
 * below assume a little-endian machine.
 */
using System;

namespace DTMServer
{
	public class TypeConverter
	{
		/// <summary>
		/// Each two hex digits become one character, e.g. "4142" gives "AB"; an odd-length input
		/// makes Substring throw.
		/// </summary>
		public static string HexStringToAscii(string input, bool littleEndian)
		{
			if (input == null)
				return null;

			// the input should be twice of required
			string _nextString = "";

			for (int i = 0; i < input.Length; i += 2)
			{
				string _nextChar = input.Substring(i, 2);
				_nextString += Convert.ToChar(Convert.ToUInt32(_nextChar, 16)).ToString();
			}

			return _nextString;
		}

		/// <summary>
		/// With littleEndian false the register bytes are swapped first: "803F0000" becomes
		/// "3F800000" and yields 1.0. With it true the parsed bytes are reversed: "0000803F" gives
		/// the bytes 3F 80 00 00, reversed to 00 00 80 3F, which is again 1.0.
		/// </summary>
		public static float HexStringToFloat(string input, bool littleEndian)
		{
			if (!littleEndian)
			{
				input = SwapRegisterValues(input);
			}

			UInt32 b = UInt32.Parse(input,
			                        System.Globalization.NumberStyles.AllowHexSpecifier);
			byte[] bytes = BitConverter.GetBytes(b);
			if (littleEndian)
				Array.Reverse(bytes);

			return BitConverter.ToSingle(bytes, 0);
		}

		/// <summary>
		/// "3412" swaps to "1234", which is 4660. With littleEndian and eight digits the two
		/// registers are also exchanged: "34127856" swaps to "12345678" and then becomes
		/// "56781234".
		/// </summary>
		public static UInt32 HexStringToUInt(string input, bool littleEndian)
		{
			string swpInput = SwapRegisterValues(input);

			if (littleEndian && input.Length == 8)
			{
				swpInput = swpInput.Substring(4, 4) + swpInput.Substring(0, 4);
			}


			return UInt32.Parse(swpInput,
			                    System.Globalization.NumberStyles.AllowHexSpecifier);
		}

		public static string HexStringToHex(string input, bool littleEndian)
		{
			return SwapRegisterValues(input);
		}

		/// <summary>
		/// Characters are taken in pairs with each pair reversed, e.g. "AB" encodes 'B' then 'A' as
		/// "4241"; bytes come from the system default encoding, and an odd-length input throws at
		/// val[i + 1].
		/// </summary>
		public static string AsciiToHexString(string val)
		{
			string _nextString = "";

			for (int i = 0; i < val.Length; i += 2)
			{
				byte[] letters = System.Text.Encoding.Default.GetBytes(new[] {val[i + 1], val[i]});
				_nextString += BitConverter.ToString(letters);
			}

			return _nextString.Replace("-", "");
		}

		public static string UIntToHexString(UInt32 val, bool littleEndian)
		{
			// One register holds 4 digits: a value above 0xFFFF throws an OverflowException.
			string newVal = checked((UInt16)val).ToString("X4");
			// With littleEndian the bytes are swapped: 0x1234 gives "1234" and then "3412".
			if (littleEndian)
				newVal = SwapRegisterValues(newVal);
			return newVal;
		}

		public static string UInt32ToHexString(UInt32 val, bool littleEndian)
		{
			string ret = val.ToString("X8");

			// The bytes inside each register are swapped, then the registers are read from last to
			// first: 0x12345678 gives "12345678", then "34127856", then "78563412".
			if (littleEndian)
			{
				string ret2 = "";
				ret = SwapRegisterValues(ret);
				for (int i = (ret.Length); i >= 4; i -= 4)
					ret2 += ret.Substring(i - 4, 4);
				return ret2;
			}
			else
				return ret;
		}

		public static string FloatToHexString(float val, bool littleEndian)
		{
			// The result uses lowercase digits; 1.0 with littleEndian false reverses 00 00 80 3F
			// to "3f800000".
			byte[] floatBytes = BitConverter.GetBytes(val);

			if (!littleEndian)
				Array.Reverse(floatBytes);

			System.Text.StringBuilder sb = new System.Text.StringBuilder(floatBytes.Length*2);
			for (int i = 0; i < floatBytes.Length; i++)
			{
				sb.AppendFormat("{0:x2}", floatBytes[i]);
			}
			return sb.ToString();
		}

		public static string SwapRegisterValues(string inString)
		{
			if (inString == null)
				return null;

			// Strings shorter than one register come back unchanged; longer ones must have a
			// length that is a multiple of 4, or indexing past the end throws.
			if (inString.Length < 4)
				return inString;


			string retStr = "";

			// Each group of four digits "abcd" becomes "cdab", so "12345678" gives "34127856".
			for (int i = 0; i < inString.Length; i += 4)
			{
				retStr += inString[i + 2];
				retStr += inString[i + 3];
				retStr += inString[i];
				retStr += inString[i + 1];
			}
			return retStr;
		}
	}
}
