/*
 * Wraps the integer status the Ecr object returns. Zero or above is success; a negative value is
 * an error whose high half, without the sign bit, gives the source and whose low half gives the
 * subcode. For example, 0x80050005 yields source 5 and subcode 5, so ErrorCode is E:0005:0005.
 * Implicit conversions let a result be used directly as an int or a bool.
 */
namespace PosTerminal.PAX
{
	public readonly struct PaxResult
	{
		public PaxResult(int value)
		{
			Value = value;
		}

		public int Value { get; }

		public string ErrorCode
		{
			get
			{
				return !IsSuccess ? $"E:{ErrorSource:X4}:{ErrorSubcode:X4}" : null;
			}
		}

		public string ErrorDescription
		{
			get
			{
				return !IsSuccess ? $"{PaxResultErrorDescription.GetDescription(ErrorSource, ErrorSubcode)} ({ErrorCode})" : null;
			}
		}

		private int ErrorSource => (Value >> 0x10) & 0x7FFF;
		private int ErrorSubcode => Value & 0xFFFF;

		public bool IsSuccess => Value >= 0;
		public bool IsError => !IsSuccess;

		public static PaxResult Cancelled = new PaxResult(-2147155964);

		public static implicit operator PaxResult(int source) => new PaxResult(source);
		public static implicit operator int(PaxResult result) => result.Value;
		public static implicit operator bool(PaxResult result) => result.IsSuccess;
		
		public override string ToString() { return $"{Value}"; }
	}
}
