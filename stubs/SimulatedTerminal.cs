/*
 * Stand-in, not a maker's code: the simulated card terminal behind the three terminal libraries'
 * stand-ins (ECRCommXLib, InpasEcrCom, VerifoneEcrLib). It keeps the link, the pending purchase,
 * the day's booked sales, the counters of RRN, auth code and invoice, and a serial number, and
 * answers from what it is sent. The card in its reader is a fixed test card, which a customer
 * takes 4 s to present; Cancel ends that wait unread. An amount of zero or less is declined with
 * response code 13; COM port 0 does not exist.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace Stubs;

internal sealed class Sale
{
    public decimal Amount;
    public string Currency;
    public string MerchantId;
    public string ResponseCode;
    public string Rrn;
    public string AuthCode;
    public uint Invoice;
    public string Pan;
    public string CardHolder;
    public string ExpMonth;
    public string ExpYear;
    public string Issuer;

    public bool Approved => ResponseCode == SimulatedTerminal.Approved;
}

internal sealed class SimulatedTerminal
{
    public const string Approved = "00";
    public const string InvalidAmount = "13";

    private const int CardReadMilliseconds = 4000;
    private const string CardPan = "4111111111111111";
    private static readonly object LogLocker = new();

    private readonly ManualResetEventSlim _cancelled = new(false);

    private uint _rrn;
    private uint _authCode;
    private uint _invoice;
    private uint _dayCount;
    private decimal _dayAmount;

    public string Serial { get; } = Random.Shared.Next(10000000, 99999999).ToString();

    public string TerminalId => $"T{Serial}";

    public bool IsOpen { get; private set; }

    public string LogPath { get; set; }

    public Sale Pending { get; private set; }

    public bool Open(int comPort) => IsOpen = comPort > 0;

    public bool Open(string ipAddress, int port) => IsOpen = IPAddress.TryParse(ipAddress, out _) && port > 0;

    public void Close() => IsOpen = false;

    /// <summary>
    /// Reads the card and authorizes the amount (major units); an approved sale waits in Pending
    /// until it is booked or cancelled.
    /// </summary>
    public Sale Authorize(decimal amount, string currency, int merchant)
    {
        var sale = new Sale
        {
            Amount = amount,
            Currency = currency,
            MerchantId = merchant.ToString("D8"),
            Invoice = ++_invoice,
            Rrn = (++_rrn).ToString("D12"),
            ResponseCode = amount > 0 ? Approved : InvalidAmount
        };
        if (!sale.Approved)
        {
            return sale;
        }
        sale.Pan = $"{CardPan[..6]}{new string('*', CardPan.Length - 10)}{CardPan[^4..]}";
        sale.CardHolder = "TEST/CARDHOLDER";
        sale.ExpMonth = "12";
        sale.ExpYear = $"{DateTime.Now.Year % 100 + 3}";
        sale.Issuer = "VISA";
        sale.AuthCode = (++_authCode).ToString("D6");
        return Pending = sale;
    }

    /// <summary>
    /// Waits while the customer presents the card; false when Cancel ends the wait first.
    /// </summary>
    public bool ReadCard()
    {
        _cancelled.Reset();
        return !_cancelled.Wait(CardReadMilliseconds);
    }

    public bool Book()
    {
        if (Pending == null)
        {
            return false;
        }
        _dayCount++;
        _dayAmount += Pending.Amount;
        Pending = null;
        return true;
    }

    public void Cancel()
    {
        Pending = null;
        _cancelled.Set();
    }

    /// <summary>
    /// Returns the day's booked sales and starts a new day.
    /// </summary>
    public (uint Count, decimal Amount) CloseDay()
    {
        var totals = (_dayCount, _dayAmount);
        _dayCount = 0;
        _dayAmount = 0;
        return totals;
    }

    public void Log(string line)
    {
        if (string.IsNullOrEmpty(LogPath))
        {
            return;
        }
        lock (LogLocker)
        {
            File.AppendAllText(LogPath, $"{DateTime.Now:HH:mm:ss.fff} {line}{Environment.NewLine}");
        }
    }
}
