/*
 * Fills the empty fields of a target PaymentInfo from a source, key by key over
 * PosDataKeys.PaymentInfoKeys. Non-empty target values and empty source values are left alone, and
 * a null target is ignored.
 */
using Interfaces.PosTerminal.Models;
using Garvifen.BusinessObjects.DataKeys;

namespace PosTerminal.Extensions
{
	internal static class PaymentInfoExtensions
    {
		public static void CopyTo(this PaymentInfo source, PaymentInfo target)
		{
			if (target == null)
				return;

			foreach (var k in PosDataKeys.PaymentInfoKeys)
			{
				if (string.IsNullOrEmpty(target.Value(k)))
				{
					var val = source.Value(k);
					if (!string.IsNullOrEmpty(val))
					{
						target.SetValue(k, val);
					}
				}
			}
		}
	}
}
