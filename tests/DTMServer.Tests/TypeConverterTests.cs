/*
 * Checks TypeConverter's hex conversions in both byte orders, passing each value through a
 * simulated device round trip.
 */
using System;
using DTMServer;
using Xunit;

namespace DTMServer.Tests
{
	public class TypeConverterTests
	{
		/// <summary>
		/// What the converters get back after a device round trip: the communicator swaps the
		/// register bytes on write and on read, and a big-endian device's response once more.
		/// </summary>
		private static string AsRead(string written, bool littleEndian)
		{
			return littleEndian ? written : TypeConverter.SwapRegisterValues(written);
		}

		[Fact]
		public void SwapRegisterValuesSwapsTheBytesOfEachRegisterAndLeavesShortStrings()
		{
			// Each four-character register has its two bytes swapped; a string shorter than one
			// register, and null, come back unchanged.
			Assert.Equal("34127856", TypeConverter.SwapRegisterValues("12345678"));
			Assert.Equal("80", TypeConverter.SwapRegisterValues("80"));
			Assert.Null(TypeConverter.SwapRegisterValues(null));
		}

		[Theory]
		[InlineData(true, "3412", "78563412")]
		[InlineData(false, "1234", "12345678")]
		public void UnsignedValuesTakeTheByteOrder(bool littleEndian, string hex16, string hex32)
		{
			Assert.Equal(hex16, TypeConverter.UIntToHexString(0x1234, littleEndian));
			// 0x12345 needs more than 16 bits, so the 16-bit conversion overflows.
			Assert.Throws<OverflowException>(() => TypeConverter.UIntToHexString(0x12345, littleEndian));
			Assert.Equal(hex32, TypeConverter.UInt32ToHexString(0x12345678, littleEndian));
			Assert.Equal(0x1234u, TypeConverter.HexStringToUInt(AsRead(hex16, littleEndian), littleEndian));
			Assert.Equal(0x12345678u, TypeConverter.HexStringToUInt(AsRead(hex32, littleEndian), littleEndian));
		}

		[Theory]
		[InlineData(true, "0000e040")]
		[InlineData(false, "40e00000")]
		public void FloatsTakeTheByteOrder(bool littleEndian, string hex)
		{
			// 7 has the float bits 0x40E00000; the little-endian text lists its bytes lowest
			// first.
			Assert.Equal(hex, TypeConverter.FloatToHexString(7f, littleEndian));
			Assert.Equal(7f, TypeConverter.HexStringToFloat(AsRead(hex, littleEndian), littleEndian));
		}

		[Fact]
		public void AsciiIsSentWithEachCharacterPairReversed()
		{
			// Each character pair is reversed on the way out, "AB" going as 42 41, while reading
			// with the flag set turns 41424344 back into "ABCD".
			Assert.Equal("42414443", TypeConverter.AsciiToHexString("ABCD"));
			Assert.Equal("ABCD", TypeConverter.HexStringToAscii("41424344", true));
		}
	}
}
