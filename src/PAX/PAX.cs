/*
 * Declares the callback that Ecr.Exec carries as its user argument, and a GetValue helper that
 * returns trimmed text, or null when the underlying call returns zero or less.
 */
using InpasEcrCom;

namespace PosTerminal.PAX
{
	internal delegate PaxResult PaxCallback(PaxResult result, PaxState state);

	internal static class PaxExtensions
	{
		public static string GetValue(this Ecr ecr, string field)
		{
			return ecr.GetValue(field, out string val) <= 0 ? null : val.Trim();
		}
	}
}
