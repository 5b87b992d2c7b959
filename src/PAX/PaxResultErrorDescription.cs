/*
 * Turns the two halves of an error result into text of the form source: name. For example, source
 * 5 with subcode 5 becomes Comm: RxTimeout. Each source has its own subcode table, and subcodes
 * missing from a table fall back to a fixed message.
 */
namespace PosTerminal.PAX
{
	public static class PaxResultErrorDescription
	{
		private const string RET_STR_UNKNOWN_ERROR = "Unknown Error";

		public static string GetDescription(int source, int subcode)
		{
			// Any number can be cast. Source 0 yields null, which PaxResult.ErrorDescription turns
			// into text holding only the bracketed code; numbers above 6 reach the default branch
			// below.
			var s = (PaxErrorSource)source;

			return s == PaxErrorSource.None
				? null
				: $"{s}: {GetSubcodeDescription(s, subcode)}";
		}

		private static string GetSubcodeDescription(PaxErrorSource source, int subcode)
		{
			switch (source)
			{
				case PaxErrorSource.Main:
					return GetMainDescription(subcode);

				case PaxErrorSource.Data:
					return GetDataDescription(subcode);

				case PaxErrorSource.Log:
					return GetLogDescription(subcode);

				case PaxErrorSource.Packet:
					return GetPacketDescription(subcode);

				case PaxErrorSource.Comm:
					return GetCommDescription(subcode);

				case PaxErrorSource.CommSerial:
					return GetCommSerialDescription(subcode);

				// Reached for source numbers with no named member, such as 7, whatever the subcode
				// is.
				default:
					return "Unknown error";
			}
		}

		private static string GetMainDescription(int subcode)
		{
			// The same subcode number means different things under each source, so a subcode is
			// only meaningful together with its source.
			switch (subcode)
			{
				case 0: return "UnknownVar";
				case 1: return "UnknownPool";
				case 2: return "UnknownCmd";
				case 3: return "UnexpectedCmd";
				case 4: return "Busy";
				case 5: return "InternalException";
				case 6: return "InternalError";
				case 7: return "InvalidValue";
				case 8: return "InvalidOpType";
				case 9: return "EotReceived";
				case 10: return "UnexpectedRsp";
				case 11: return "WaitContinueTimeout";
				case 12: return "InvalidRsp";

				default:
					return RET_STR_UNKNOWN_ERROR;
			}
		}

		private static string GetDataDescription(int subcode)
		{
			switch (subcode)
			{
				case 0: return "VarNameIsEmpty";
				case 1: return "UnknownVar";

				default:
					return RET_STR_UNKNOWN_ERROR;
			}
		}

		private static string GetLogDescription(int subcode)
		{
			switch (subcode)
			{
				case 0: return "UnknownVar";
				case 1: return "LogCreate";
				case 2: return "InvalidLevel";
				case 3: return "PathNotSet";

				default:
					return RET_STR_UNKNOWN_ERROR;
			}
		}

		private static string GetPacketDescription(int subcode)
		{
			switch (subcode)
			{
				case 0: return "UnknownName";
				case 1: return "UnknownTag";
				case 2: return "NoBinSize";
				case 3: return "NoFS";
				case 4: return "InvalidBinSize";
				case 5: return "InternalException";
				case 6: return "InvalidLen";

				default:
					return RET_STR_UNKNOWN_ERROR;
			}
		}

		private static string GetCommDescription(int subcode)
		{
			switch (subcode)
			{
				case 0: return "TypeNotSpecified";
				case 1: return "InvalidCommType";
				case 2: return "InternalError";
				case 3: return "NoIo";
				case 4: return "UserCancel";
				case 5: return "RxTimeout";
				case 6: return "RxPktToBig";
				case 7: return "RxEot";
				case 8: return "UnexpectedPkt";
				case 9: return "InvalidRxCtrlSym";

				default:
					return RET_STR_UNKNOWN_ERROR;
			}
		}

		/// <summary>
		/// Covers the serial link that PosPAX configures in Open, so port and baud problems there
		/// show up under these names.
		/// </summary>
		private static string GetCommSerialDescription(int subcode)
		{
			switch (subcode)
			{
				case 0: return "NoPortName";
				case 1: return "NoBaudRate";
				case 2: return "InvalidBaudRate";
				case 3: return "InvalidCheckSignal";
				case 4: return "NotOpened";
				case 5: return "OpenError";
				case 6: return "UserCancel";
				case 7: return "WriteError";
				case 8: return "ReadError";

				default:
					return RET_STR_UNKNOWN_ERROR;
			}
		}

		/// <summary>
		/// Values match the source field of PaxResult, bits 16 to 30 of a negative result.
		/// </summary>
		private enum PaxErrorSource
		{
			None = 0x00,
			Main = 0x01,
			Data = 0x02,
			Log = 0x03,
			Packet = 0x04,
			Comm = 0x05,
			CommSerial = 0x06
		}
	}
}
