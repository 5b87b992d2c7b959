/*
 * Details of one card payment. Every property is stored under its key (PosDataKeys), so reading a
 * property and reading Value(key) always give the same text.
 */
using System.Collections.Generic;

namespace Interfaces.PosTerminal.Models;

/// <summary>
/// All values live in one dictionary keyed by property name, so SetValue with a PosDataKeys key
/// changes the matching property, and any other key is kept and readable only through Value.
/// </summary>
public class PaymentInfo
{
    /// <summary>
    /// The default string comparer is ordinal and case-sensitive, so "cardNumber" and "CardNumber"
    /// are different keys.
    /// </summary>
    private readonly Dictionary<string, string> _values = new();

    /// <summary>
    /// A key never set reads as null, not as an empty string; a null key makes TryGetValue throw
    /// ArgumentNullException.
    /// </summary>
    public string Value(string key) => _values.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// A later set overwrites the earlier value; storing null reads back the same as never setting
    /// it.
    /// </summary>
    public void SetValue(string key, string value) => _values[key] = value;

    /// <summary>
    /// Keys come from nameof, so renaming a property also renames its key; PosDataKeys builds its
    /// list with nameof and follows the rename.
    /// </summary>
    public string CardHolderName { get => Value(nameof(CardHolderName)); set => SetValue(nameof(CardHolderName), value); }
    public string CardNumber { get => Value(nameof(CardNumber)); set => SetValue(nameof(CardNumber), value); }
    public string TransactionRrn { get => Value(nameof(TransactionRrn)); set => SetValue(nameof(TransactionRrn), value); }
    public string Amount { get => Value(nameof(Amount)); set => SetValue(nameof(Amount), value); }
    public string AuthCode { get => Value(nameof(AuthCode)); set => SetValue(nameof(AuthCode), value); }
    public string CurrencyCode { get => Value(nameof(CurrencyCode)); set => SetValue(nameof(CurrencyCode), value); }
    public string ExpDate { get => Value(nameof(ExpDate)); set => SetValue(nameof(ExpDate), value); }
    public string InvoiceNum { get => Value(nameof(InvoiceNum)); set => SetValue(nameof(InvoiceNum), value); }
    public string IssuerName { get => Value(nameof(IssuerName)); set => SetValue(nameof(IssuerName), value); }
    public string PosTerminalId { get => Value(nameof(PosTerminalId)); set => SetValue(nameof(PosTerminalId), value); }
    public string PosMerchantId { get => Value(nameof(PosMerchantId)); set => SetValue(nameof(PosMerchantId), value); }
    public string ResponseCode { get => Value(nameof(ResponseCode)); set => SetValue(nameof(ResponseCode), value); }
    public string ResultCode { get => Value(nameof(ResultCode)); set => SetValue(nameof(ResultCode), value); }
    public string LastErrorCode { get => Value(nameof(LastErrorCode)); set => SetValue(nameof(LastErrorCode), value); }
    public string ErrorDescription { get => Value(nameof(ErrorDescription)); set => SetValue(nameof(ErrorDescription), value); }
    public string PosSerial { get => Value(nameof(PosSerial)); set => SetValue(nameof(PosSerial), value); }
}
