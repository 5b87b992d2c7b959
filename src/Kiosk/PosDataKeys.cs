/*
 * Keys of the values a PaymentInfo holds. The drivers walk PaymentInfoKeys to merge one payment
 * record into another, so it lists every key.
 */
using Interfaces.PosTerminal.Models;

namespace Garvifen.BusinessObjects.DataKeys;

public static class PosDataKeys
{
    public static readonly string[] PaymentInfoKeys =
    {
        nameof(PaymentInfo.CardHolderName), nameof(PaymentInfo.CardNumber), nameof(PaymentInfo.TransactionRrn),
        nameof(PaymentInfo.Amount), nameof(PaymentInfo.AuthCode), nameof(PaymentInfo.CurrencyCode),
        nameof(PaymentInfo.ExpDate), nameof(PaymentInfo.InvoiceNum), nameof(PaymentInfo.IssuerName),
        nameof(PaymentInfo.PosTerminalId), nameof(PaymentInfo.PosMerchantId), nameof(PaymentInfo.ResponseCode),
        nameof(PaymentInfo.ResultCode), nameof(PaymentInfo.LastErrorCode), nameof(PaymentInfo.ErrorDescription),
        nameof(PaymentInfo.PosSerial)
    };
}
