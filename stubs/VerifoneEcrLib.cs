/*
 * Stand-in for the Verifone terminal's library (a COM object on Windows, late-bound by
 * PosVerifone), not the maker's code: the members PosVerifone calls, over a SimulatedTerminal.
 * A command ends on another thread: the terminal's status texts first (OnMsgReceived), then
 * OnTrxComplete with its code (0 = OK, 13 = declined amount, 100 = no link, 101 = nothing to
 * confirm, 102 = aborted). An abort is answered before the call returns. A purchase shows the
 * card prompt and reads the card 4 s later; an abort during that wait completes the purchase with
 * 102, after the abort's own completion. Like the maker's library, it hands the terminal's
 * windows-1251 text on decoded with the host's ANSI code page. Counts are uint and amounts double.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Stubs;

namespace VerifoneEcrLib;

public class VerifoneEcr
{
    private const int TransportTcp = 2;
    private const int StepMilliseconds = 100;
    private const uint Ok = 0, Declined = 13, NoLink = 100, NothingToConfirm = 101, Aborted = 102;
    private static readonly string[] CardPrompt = { "ВСТАВТЕ КАРТКУ" };
    private static readonly string[] PaymentTexts = { "КАРТКУ ПРОЧИТАНО", "ВВЕДІТЬ ПІН", "АВТОРИЗАЦІЯ" };

    private readonly SimulatedTerminal _terminal = new();
    private bool _logging;
    private Sale _sale;

    static VerifoneEcr()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public event Action<uint> OnTrxComplete;

    public event Action<string> OnMsgReceived;

    public string PosIP { get; set; }
    public ushort PosPort { get; set; }
    public int TransportType { get; set; } = 1;

    public string CardName => _sale?.CardHolder;
    public string TrxPANp => _sale?.Pan;
    public string TrxRRNp => _sale?.Rrn;
    public string ApprovalCode => _sale?.AuthCode;
    public string IssuerName => _sale?.Issuer;
    public string TerminalID => _terminal.TerminalId;
    public string MerchantId => _sale?.MerchantId;
    public int CurrencyCode => int.Parse(_sale?.Currency ?? "0");
    public string CardExpireMonth => _sale?.ExpMonth;
    public string CardExpireYear => _sale?.ExpYear;
    public uint InvoceNumber => _sale?.Invoice ?? 0;
    public double LastTrxAmount { get; private set; }
    public double LastTrxAddAmount { get; private set; }
    public double LastTrxTotalAmount { get; private set; }
    public uint SalesCount { get; private set; }
    public uint RefundsCount => 0;
    public uint TotalTrxCount => SalesCount + RefundsCount;

    public void LoggingON() => _logging = true;

    public void PathToLogging(string directory) =>
        _terminal.LogPath = _logging ? Path.Combine(directory, $"Verifone.{DateTime.Now:yyyyMMdd}.log") : null;

    /// <summary>
    /// Opens the COM port given, or PosIP:PosPort when TransportType is TCP; throws when it can't.
    /// </summary>
    public void PosOpen(int comPort)
    {
        _terminal.Log($"{nameof(PosOpen)} {comPort}");
        if (!(TransportType == TransportTcp ? _terminal.Open(PosIP, PosPort) : _terminal.Open(comPort)))
        {
            throw new IOException("The terminal's port can't be opened");
        }
    }

    public void PosClose() => _terminal.Close();

    public string PosGetInfo() => _terminal.IsOpen ? _terminal.Serial : throw new IOException("The link is closed");

    public void PosPing() => Run(() => Ok);

    public void PosEchoTest() => Run(() =>
    {
        Show("ЕХО-ТЕСТ: СХВАЛЕНО");
        return Ok;
    });

    public void PosPurchaseMer(double amount, double addAmount, byte merchant)
    {
        _sale = null;
        Run(() =>
        {
            if (!_terminal.ReadCard())
            {
                return Aborted;
            }
            ShowEach(PaymentTexts);
            _sale = _terminal.Authorize((decimal)(amount + addAmount), "980", merchant);
            (LastTrxAmount, LastTrxAddAmount, LastTrxTotalAmount) = (amount, addAmount, amount + addAmount);
            Show(_sale.Approved ? "СХВАЛЕНО" : "ВІДХИЛЕНО");
            return _sale.Approved ? Ok : Declined;
        }, CardPrompt);
    }

    public void PosConfirm() => Run(() => _terminal.Book() ? Ok : NothingToConfirm);

    public void PosAbortTrx()
    {
        Run(() =>
        {
            Show("ОПЕРАЦІЮ СКАСОВАНО");
            return Aborted;
        }).Wait();
        _terminal.Cancel();
    }

    public void PosSettleReported() => Run(() =>
    {
        var (count, amount) = _terminal.CloseDay();
        SalesCount = count;
        LastTrxAmount = LastTrxTotalAmount = (double)amount;
        LastTrxAddAmount = 0;
        return Ok;
    });

    public void PosSettleReportedMer(byte merchant) => PosSettleReported();

    /// <summary>
    /// On a thread of its own: shows each text a moment, then completes with the code that work
    /// returns; on a closed link it shows so and completes with NoLink.
    /// </summary>
    private Task Run(Func<uint> work, string[] texts = null, [CallerMemberName] string command = null)
    {
        _terminal.Log(command);
        return Task.Factory.StartNew(() =>
        {
            if (!_terminal.IsOpen)
            {
                Show("НЕМАЄ ЗВ'ЯЗКУ");
                OnTrxComplete?.Invoke(NoLink);
                return;
            }
            ShowEach(texts ?? Array.Empty<string>());
            OnTrxComplete?.Invoke(work());
        }, TaskCreationOptions.LongRunning);
    }

    private void ShowEach(string[] texts)
    {
        foreach (var text in texts)
        {
            Show(text);
            Thread.Sleep(StepMilliseconds);
        }
    }

    private void Show(string text)
    {
        var ansi = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.ANSICodePage);
        OnMsgReceived?.Invoke(ansi.GetString(Encoding.GetEncoding("windows-1251").GetBytes(text)));
    }
}
