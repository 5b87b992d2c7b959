/*
 * Checks terminal response codes: any integer text, or one of a few letter codes matched without
 * regard to case, counts as valid, but only the exact text 00 counts as approved.
 */
using System.Collections.Generic;
using System.Linq;

namespace PosTerminal.PAX
{
	public static class PaxRCode
	{
		public static bool IsValid(string code)
		{
			return int.TryParse(code, out _)
				|| _validCodes.Contains(code, System.StringComparer.InvariantCultureIgnoreCase);
		}

		public static bool IsApproved(string rCode)
		{
			return _ok.Equals(rCode);
		}

		private static readonly string _ok = "00";
		private static ICollection<string> _validCodes = new HashSet<string>
		{
			"OFF",
			"Y1",
			"Y2",
			"Y3"
		};
	}
}
