/*
 * Stand-in for the Ingenico terminal's ECRcommX library (a COM object on Windows), not the maker's
 * code: the members that PosIngenico uses, over a SimulatedTerminal. A command sets LastResult to
 * 2 (busy) and ends a moment later on another thread with 0 or 1 (error). Purchase walks
 * LastStatMsgCode through the payment states (1 waiting for card, 2 card read, 3 PIN entry,
 * 4 authorization, then 0) before it fills the card fields; the card is read 4 s after the
 * prompt. CommClose ends at once, and ends a running command with an error. Amounts are in minor
 * units, totals in major units.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Stubs;

namespace ECRCommXLib;

public interface IBPOS1Lib
{
    byte LastResult { get; }
    int LastStatMsgCode { get; }
    string TerminalInfo { get; }
    string CardHolder { get; }
    string PAN { get; }
    string RRN { get; }
    uint Amount { get; }
    string AuthCode { get; }
    string CurrencyCode { get; }
    string ExpDate { get; }
    uint InvoiceNum { get; }
    string IssuerName { get; }
    string TerminalID { get; }
    string MerchantID { get; }
    int ResponseCode { get; }
    decimal TotalsDebitAmt { get; }
    uint TotalsDebitNum { get; }
    decimal TotalsCreditAmt { get; }
    uint TotalsCreditNum { get; }
    decimal TotalsCancelledAmt { get; }
    uint TotalsCancelledNum { get; }
    void useLogging(int level, string path);
    void CommOpen(byte comPort, int baudRate);
    void CommOpenTCP(string ipAddress, string port);
    void CommClose();
    void Ping();
    void POSGetInfo();
    void CheckConnection(byte printReceipt);
    void Purchase(uint amount, uint addAmount, byte merchantId);
    void Confirm();
    void Cancel();
    void Settlement(byte merchantId);
}

public static class ECRcommXFactory
{
    public static IBPOS1Lib CreateLib() => new EcrCommX();
}

internal sealed class EcrCommX : IBPOS1Lib
{
    private const byte Ok = 0;
    private const byte Error = 1;
    private const byte Busy = 2;
    private const int StepMilliseconds = 150;
    private const int CardRead = 2;
    private static readonly int[] PaymentStates = { 1, 2, 3, 4 };

    private readonly SimulatedTerminal _terminal = new();
    private readonly object _sync = new();
    private int _command;
    private Sale _sale;

    public byte LastResult { get; private set; }
    public int LastStatMsgCode { get; private set; }
    public string TerminalInfo { get; private set; }
    public string CardHolder => _sale?.CardHolder;
    public string PAN => _sale?.Pan;
    public string RRN => _sale?.Rrn;
    public uint Amount => (uint)((_sale?.Amount ?? 0) * 100);
    public string AuthCode => _sale?.AuthCode;
    public string CurrencyCode => _sale?.Currency;
    public string ExpDate => _sale?.Pan == null ? null : $"{_sale.ExpMonth}/{_sale.ExpYear}";
    public uint InvoiceNum => _sale?.Invoice ?? 0;
    public string IssuerName => _sale?.Issuer;
    public string TerminalID => _terminal.TerminalId;
    public string MerchantID => _sale?.MerchantId;
    public int ResponseCode => int.Parse(_sale?.ResponseCode ?? "0");
    public decimal TotalsDebitAmt { get; private set; }
    public uint TotalsDebitNum { get; private set; }
    public decimal TotalsCreditAmt => 0;
    public uint TotalsCreditNum => 0;
    public decimal TotalsCancelledAmt => 0;
    public uint TotalsCancelledNum => 0;

    public void useLogging(int level, string path) => _terminal.LogPath = level > 0 ? path : null;

    public void CommOpen(byte comPort, int baudRate) => Run(() => _terminal.Open(comPort), linked: false);

    public void CommOpenTCP(string ipAddress, string port) =>
        Run(() => _terminal.Open(ipAddress, int.TryParse(port, out var number) ? number : 0), linked: false);

    public void CommClose()
    {
        lock (_sync)
        {
            _terminal.Log(nameof(CommClose));
            _command++;
            LastStatMsgCode = 0;
            _terminal.Close();
            LastResult = LastResult == Busy ? Error : Ok;
        }
    }

    public void Ping() => Run(() => true);

    public void POSGetInfo() => Run(() =>
    {
        TerminalInfo = _terminal.Serial;
        return true;
    });

    public void CheckConnection(byte printReceipt) => Run(() => true);

    public void Purchase(uint amount, uint addAmount, byte merchantId)
    {
        _sale = null;
        Run(() => (_sale = _terminal.Authorize((amount + addAmount) / 100m, "980", merchantId)).Approved, PaymentStates);
    }

    public void Confirm() => Run(() => _terminal.Book());

    /// <summary>
    /// The pending purchase is dropped at once, before the command ends.
    /// </summary>
    public void Cancel()
    {
        _terminal.Cancel();
        Run(() => true);
    }

    public void Settlement(byte merchantId) => Run(() =>
    {
        (TotalsDebitNum, TotalsDebitAmt) = _terminal.CloseDay();
        return true;
    });

    /// <summary>
    /// Sets LastResult to busy, then on another thread shows each state a moment and ends with Ok
    /// when work succeeds, else Error. A later command or CommClose supersedes it.
    /// </summary>
    private void Run(Func<bool> work, int[] states = null, bool linked = true, [CallerMemberName] string command = null)
    {
        int id;
        lock (_sync)
        {
            _terminal.Log(command);
            id = ++_command;
            LastResult = Busy;
        }
        new Thread(() =>
        {
            foreach (var state in (states ?? Array.Empty<int>()).Append(0))
            {
                if (!Step(id, state))
                {
                    return;
                }
            }
            lock (_sync)
            {
                if (id == _command)
                {
                    LastResult = (!linked || _terminal.IsOpen) && work() ? Ok : Error;
                }
            }
        }) { IsBackground = true }.Start();
    }

    private bool Step(int id, int state)
    {
        if (state == CardRead)
        {
            _terminal.ReadCard();
        }
        else
        {
            Thread.Sleep(StepMilliseconds);
        }
        lock (_sync)
        {
            if (id != _command)
            {
                return false;
            }
            LastStatMsgCode = state;
            return true;
        }
    }
}
