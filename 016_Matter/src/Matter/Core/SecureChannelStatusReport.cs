using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;

namespace Matter.Core
{
	/// <summary>
	/// The body of a Secure Channel status report: a little-endian general code, a protocol id with
	/// its protocol code, and optionally protocol-defined data (Matter 4.11.1).
	/// </summary>
	internal sealed record SecureChannelStatusReport(
		ushort GeneralCode,
		uint ProtocolId,
		ushort ProtocolCode,
		byte[] ProtocolData)
	{
		/// <summary>
		/// The fixed part is 8 bytes. Anything after it becomes ProtocolData, which may be empty.
		/// </summary>
		private const int Length = 2 /* general code */ + 4 /* protocol id */ + 2 /* protocol code */;
		private const uint SecureChannelProtocol = 0x0000_0000;

		// Matter 4.13 Status Code for Secure Channel Protocol.
		private const ushort InvalidParameter = 2;
		private const ushort Busy = 4;

		/// <summary>
		/// Success needs all three codes to be zero.
		/// </summary>
		internal bool IsSessionEstablished => GeneralCode == 0 && ProtocolId == SecureChannelProtocol && ProtocolCode == 0;

		/// <summary>
		/// This ignores the general code, so it holds whatever general code accompanies it.
		/// </summary>
		internal bool IsInvalidParameter => ProtocolId == SecureChannelProtocol && ProtocolCode == InvalidParameter;

		internal static SecureChannelStatusReport? Read(ReadOnlySpan<byte> payload)
		{
			// A truncated report yields null rather than an exception.
			if (payload.Length < Length)
			{
				return null;
			}
			return new SecureChannelStatusReport(
				BinaryPrimitives.ReadUInt16LittleEndian(payload),
				BinaryPrimitives.ReadUInt32LittleEndian(payload[2..]),
				BinaryPrimitives.ReadUInt16LittleEndian(payload[6..]),
				[.. payload[Length..]]);
		}

		/// <summary>
		/// Names the codes in a report so a failure reads as more than a number; when a busy device
		/// sent the time to wait, that wait is appended.
		/// </summary>
		public override string ToString()
		{
			var general = $"general code {GeneralName(GeneralCode)} ({GeneralCode})";
			// Codes of other protocols are not named, and their id is shown as eight hex digits.
			if (ProtocolId != SecureChannelProtocol)
			{
				return string.Create(CultureInfo.InvariantCulture, $"{general}, protocol 0x{ProtocolId:X8} code {ProtocolCode}");
			}
			var protocol = string.Create(CultureInfo.InvariantCulture, $"{general}, secure channel code {ProtocolName(ProtocolCode)} ({ProtocolCode})");
			// The wait is the first two data bytes, read as little-endian; for example 0xE8 0x03
			// reads as 1000 ms. Shorter data adds no wait.
			if (ProtocolCode == Busy && ProtocolData.Length >= 2)
			{
				return string.Create(CultureInfo.InvariantCulture, $"{protocol}, wait at least {BinaryPrimitives.ReadUInt16LittleEndian(ProtocolData)} ms");
			}
			return protocol;
		}

		private static string GeneralName(ushort code) => code switch
		{
			0 => "SUCCESS",
			1 => "FAILURE",
			2 => "BAD_PRECONDITION",
			3 => "OUT_OF_RANGE",
			4 => "BAD_REQUEST",
			5 => "UNSUPPORTED",
			6 => "UNEXPECTED",
			7 => "RESOURCE_EXHAUSTED",
			8 => "BUSY",
			9 => "TIMEOUT",
			10 => "CONTINUE",
			11 => "ABORTED",
			12 => "INVALID_ARGUMENT",
			13 => "NOT_FOUND",
			14 => "ALREADY_EXISTS",
			15 => "PERMISSION_DENIED",
			16 => "DATA_LOSS",
			_ => "unnamed",
		};

		private static string ProtocolName(ushort code) => code switch
		{
			0 => "SESSION_ESTABLISHMENT_SUCCESS",
			1 => "NO_SHARED_TRUST_ROOTS",
			2 => "INVALID_PARAMETER",
			3 => "CLOSE_SESSION",
			4 => "BUSY",
			_ => "unnamed",
		};
	}
}
