/*
 * Stand-in for the PAX terminal's InpasEcrCom library (a COM object on Windows), not the maker's
 * code: class Ecr over a SimulatedTerminal. Values are named text (comm.*, operation, req.*,
 * rsp.*); setting a pool such as "req" to "" clears its values. Exec checks the command against
 * the state, returns at once (0, or a negative error) and finishes on another thread, raising
 * onStateChanged for each state it passes and then onExecEnd with its result and the userArg.
 * Commands: 0 Open (Idle to Ready, needs comm.port COMn), 1 Start (Ready to WaitContinue, takes
 * operation), 2 Continue (runs the operation on the req.* values, back to Ready), 3 Cancel (to
 * Ready), 4 Close (to Idle). A sale reads the card 4 s after it starts; a Cancel while Continue
 * runs is accepted, passes ForcedCancel and ends the sale with Comm UserCancel, back to Ready.
 * An error is 0x80000000 | source << 16 | subcode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Stubs;

namespace InpasEcrCom;

public class Ecr : IDisposable
{
    private const int Idle = 0, Opening = 1, Ready = 2, WaitContinue = 3, OperationInit = 4, OperationStart = 5,
        ForcedCancel = 6, Closing = 8;
    private const int SourceMain = 1, SourceComm = 5, SourceCommSerial = 6;
    private const int UnexpectedCmd = 3, Busy = 4, InvalidValue = 7, InvalidOpType = 8, OpenError = 5, UserCancel = 4;
    private static readonly int[] Passing = { Opening, OperationInit, OperationStart, ForcedCancel, Closing };
    private static readonly string[] Operations = { "sale", "connection_check", "close_day", "get_term_ids", "sw_dl" };

    private readonly SimulatedTerminal _terminal = new();
    private readonly Dictionary<string, string> _values = new();
    private readonly object _sync = new();
    private int _state = Idle;
    private int? _running;
    private bool _cancelled;
    private object _cancelArg;

    public event Action<int> onStateChanged;

    public event Action<int, int, object> onExecEnd;

    public void SetValue(string name, string value)
    {
        lock (_sync)
        {
            if (value == "" && !name.Contains('.'))
            {
                foreach (var key in _values.Keys.Where(k => k.StartsWith(name + ".")).ToList())
                {
                    _values.Remove(key);
                }
                return;
            }
            _values[name] = value;
        }
        if (name == "log.path")
        {
            _terminal.LogPath = value;
        }
    }

    /// <summary>
    /// Returns the value's length, 0 when it is not set.
    /// </summary>
    public int GetValue(string name, out string value)
    {
        lock (_sync)
        {
            return _values.TryGetValue(name, out value) ? value.Length : 0;
        }
    }

    public int Exec(int command, object userArg)
    {
        lock (_sync)
        {
            _terminal.Log($"Exec {command} {Get("operation")}");
            if (_running != null)
            {
                // Only a Cancel (3) while Continue (2) runs an operation is taken; the running
                // command's end reports it.
                if (command != 3 || _running != 2)
                {
                    return Error(SourceMain, Busy);
                }
                (_cancelled, _cancelArg) = (true, userArg);
                _terminal.Cancel();
                return 0;
            }
            var allowed = command switch
            {
                0 => _state == Idle,
                1 => _state == Ready,
                2 => _state == WaitContinue,
                _ => _state is Ready or WaitContinue
            };
            if (!allowed)
            {
                return Error(SourceMain, UnexpectedCmd);
            }
            _running = command;
        }
        new Thread(() => Finish(command, userArg)) { IsBackground = true }.Start();
        return 0;
    }

    public void Dispose() => _terminal.Close();

    private void Finish(int command, object userArg)
    {
        onStateChanged?.Invoke(Passing[command]);
        var (result, state) = command switch
        {
            0 => (OpenPort(), _terminal.IsOpen ? Ready : Idle),
            1 => Operations.Contains(Get("operation")) ? (0, WaitContinue) : (Error(SourceMain, InvalidOpType), Ready),
            2 => (RunOperation(Get("operation")), Ready),
            3 => (0, Ready),
            _ => (Close(), Idle)
        };
        bool cancelled;
        object cancelArg;
        lock (_sync)
        {
            _state = state;
            _running = null;
            (cancelled, cancelArg, _cancelled) = (_cancelled, _cancelArg, false);
        }
        if (cancelled)
        {
            onStateChanged?.Invoke(ForcedCancel);
        }
        onStateChanged?.Invoke(state);
        onExecEnd?.Invoke(result, state, userArg);
        if (cancelled)
        {
            onExecEnd?.Invoke(0, state, cancelArg);
        }
    }

    private int OpenPort()
    {
        var port = Get("comm.port");
        var opened = port != null && port.StartsWith("COM") && int.TryParse(port[3..], out var number) && _terminal.Open(number);
        return opened ? 0 : Error(SourceCommSerial, OpenError);
    }

    private int Close()
    {
        _terminal.Close();
        return 0;
    }

    /// <summary>
    /// Runs the started operation on the req.* values and answers in fresh rsp.* values.
    /// </summary>
    private int RunOperation(string operation)
    {
        SetValue("rsp", "");
        switch (operation)
        {
            case "sale":
                if (!decimal.TryParse(Get("req.AMOUNT"), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount)
                    || amount != decimal.Truncate(amount))
                {
                    return Error(SourceMain, InvalidValue);
                }
                if (!_terminal.ReadCard())
                {
                    return Error(SourceComm, UserCancel);
                }
                var sale = _terminal.Authorize(amount / 100, Get("req.Currency"), 1);
                _terminal.Book();
                SetValue("rsp.AMOUNT", decimal.Truncate(amount).ToString(CultureInfo.InvariantCulture));
                SetValue("rsp.Currency", sale.Currency);
                SetValue("rsp.RCODE", sale.ResponseCode);
                SetValue("rsp.RRN_2", sale.Rrn);
                SetValue("rsp.CHEQUE_NO", sale.Invoice.ToString());
                SetValue("rsp.Merch_Id", sale.MerchantId);
                SetValue("rsp.Term_Id", _terminal.TerminalId);
                if (sale.Approved)
                {
                    SetValue("rsp.ACODE", sale.AuthCode);
                    SetValue("rsp.PAN", sale.Pan);
                    SetValue("rsp.CardHolder", sale.CardHolder);
                    SetValue("rsp.EXP_DATE", $"{sale.ExpMonth}/{sale.ExpYear}");
                    SetValue("rsp.CARD_NAME", sale.Issuer);
                }
                return 0;
            case "close_day":
                var (count, total) = _terminal.CloseDay();
                SetValue("rsp.TERM_TOTALS", $"D/{count}/{decimal.Truncate(total * 100)}/C/0/0");
                return 0;
            case "get_term_ids":
                SetValue("rsp.TERM_SERIAL_NO", _terminal.Serial);
                SetValue("rsp.Term_Id", _terminal.TerminalId);
                return 0;
            default:
                return 0;
        }
    }

    private string Get(string name) => GetValue(name, out var value) > 0 ? value : null;

    private static int Error(int source, int subcode) => unchecked((int)0x80000000) | source << 16 | subcode;
}
