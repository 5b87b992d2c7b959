/*
 * Drives an Ingenico terminal through the ECRcommX library object held in _lib. Every command goes
 * through SendLibCommand or SendLibCommandWithResult, which admit one command at a time and log
 * any exception, turning it into a default result. Most commands first close and reopen the link
 * through RefreshConnection, then poll WaitResultEx until the library's result changes. A
 * successful Open starts a background thread that polls the library's status code and raises
 * PaymentStateChanged on each change. Card and totals data are read from the library's properties
 * after an operation has finished.
 */
using ECRCommXLib;

using Interfaces.PosTerminal.Events;
using Interfaces.PosTerminal.Models;
using Microsoft.Extensions.Logging;
using Garvifen.BusinessObjects.DataKeys;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Galdelin.Kiosk.Data.Enums;
using Interfaces.PosTerminal.Enums;

namespace PosTerminal;
public class PosIngenico : BasePos
{
    /// <summary>
    /// Static, so state-change checks are serialized across all instances.
    /// </summary>
    private static readonly object StatusLocker = new();

    private IBPOS1Lib _lib;

    private const byte MerchantId = 1;

    private const int BaudRate = 115200;

    private const byte OkResult = 0;
    private const int ReadTimeoutMilliseconds = 50;
    private const int CommandTimeoutMilliseconds = 1500;
    private const int BetweenCommandsTimeoutMilliseconds = 1000;

    private Thread _stateThread;

    /// <summary>
    /// Starts signaled. A command resets it while running and sets it again when done, so commands
    /// follow one another.
    /// </summary>
    private ManualResetEvent _commandLocker = new(true);

    /// <summary>
    /// Last status reported to listeners. It is volatile because the polling thread writes it and
    /// other threads read it.
    /// </summary>
    private volatile PosOperationStatus _currentState = PosOperationStatus.TransactionNotInProgress;

    private int _waitOperationTimeoutSeconds;

    private bool _isInitialized;
    public override bool IsInitialized => _isInitialized;

    private byte _comPortNumber;
    private string _ipAddress;
    private string _port;
    private bool _useTcpIp;

    public override DeviceType DeviceType => DeviceType.POSTerminal;

    public override bool LibCreated => _lib != null;

    /// <summary>
    /// Creates the library on a thread-pool thread and blocks the caller until that work ends,
    /// whether or not creation succeeded. Callers check LibCreated afterwards, because failures are
    /// logged, not thrown.
    /// </summary>
    public override void TryCreateLib(bool enableLogs)
    {
        var mre = new ManualResetEvent(false);
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                _lib = ECRcommXFactory.CreateLib();
                if (enableLogs)
                {
                    _lib.useLogging(1, GetLogFullFilePath(GetLogDirectoryPath()));
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, e.Message);
            }
            finally
            {
                mre.Set();
            }
        });
        mre.WaitOne();
    }

    public override bool Open(byte comPortNumber, int waitOperationTimeoutSeconds)
    {
        _waitOperationTimeoutSeconds = waitOperationTimeoutSeconds;
        // The port is stored, and the TCP flag cleared, so RefreshConnection can reopen the same
        // port before later commands.
        _comPortNumber = comPortNumber;
        _useTcpIp = false;
        var opened = SendLibCommandWithResult(() =>
        {
            _lib.CommOpen(comPortNumber, BaudRate);
            return WaitResultEx() == OkResult;
        });
        _isInitialized = opened;

        // StartReadState does nothing unless the open succeeded, so a failed open starts no
        // polling thread.
        StartReadState();
        return opened;
    }

    public override bool Open(string ipAddress, string port, int waitOperationTimeoutSeconds)
    {
        if (string.IsNullOrEmpty(ipAddress) || string.IsNullOrEmpty(port))
        {
            return false;
        }
        _waitOperationTimeoutSeconds = waitOperationTimeoutSeconds;
        _ipAddress = ipAddress;
        _port = port;
        var opened = SendLibCommandWithResult(() =>
        {
            _lib.CommOpenTCP(_ipAddress, _port);
            return WaitResultEx() == OkResult;
        });
        // The TCP flag and stored address let RefreshConnection reopen this link. On failure the
        // link is closed and no status thread starts.
        _isInitialized = _useTcpIp = opened;
        if (!opened)
        {
            Close();
        }
        StartReadState();
        return opened;
    }

    public override bool OpenPing()
    {
        // Initialization now follows the ping result. A failed Ping has already closed the link.
        _isInitialized = Ping();
        if (!IsInitialized)
        {
            return false;
        }
        return true;
    }

    public override bool Close()
    {
        SendLibCommand(() => _lib.CommClose());
        // Clearing this also ends the ReadState loop on its next pass.
        _isInitialized = false;
        return true;
    }

    public override bool Ping()
    {
        var pinged = SendLibCommandWithResult(() =>
        {
            _lib.Ping();
            return WaitResultEx() == OkResult;
        });
        if (!pinged)
        {
            Close();
        }
        return pinged;
    }

    public override string GetModel()
    {
        return "POS Ingenico";
    }

    public override string GetSerial()
    {
        var serial = SendLibCommandWithResult(() =>
        {
            if (!RefreshConnection())
            {
                return null;
            }

            _lib.POSGetInfo();
            if (WaitResultEx() != OkResult)
            {
                return null;
            }
            return _lib.TerminalInfo;
        });
        // Stored even when null, so CollectPaymentInfo always copies the serial from the most
        // recent read.
        LastPosSerial = serial;
        return serial;
    }

    public override void Abort()
    {
        SendLibCommand(() =>
        {
            if (!RefreshConnection())
            {
                return;
            }
            // Cancel is sent without waiting for a result.
            _lib.Cancel();
        });
    }

    public override bool Purchase(decimal sum, decimal commissionSum, byte merchantId)
    {
        var res = SendLibCommandWithResult(() =>
        {
            if (!RefreshConnection())
            {
                return false;
            }
            // The amount is sent in minor units: 12.34 plus 0.50 commission gives 1284. The
            // decimal-to-uint cast drops any fraction below a cent (12.345 becomes 1234). It
            // throws on negative or too-large totals, which the wrapper logs and turns into false.
            _lib.Purchase((uint)((sum + commissionSum) * 100), 0, merchantId);
            // Purchase gets twice the configured wait, for example 120 s when Open was given 60 s.
            var result = WaitResultEx(_waitOperationTimeoutSeconds * 2);
            return result == OkResult;
        });
        return res;
    }

    public override bool Confirm()
    {
        Logger.LogDebug("_lib.Confirm before");
        var res = SendLibCommandWithResult(() =>
        {
            Logger.LogDebug("_lib.Confirm performing");
            // No RefreshConnection here, so confirmation uses the link as Purchase left it.
            _lib.Confirm();
            var confirmed = WaitResultEx();
            Logger.LogDebug("_lib.Confirm completed");
            return confirmed == OkResult;
        });
        return res;
    }

    public override bool CheckConnection(int timeout)
    {
        var response = SendLibCommandWithResult(() =>
        {
            if (!RefreshConnection())
            {
                return false;
            }
            int defaultReceiptsPrintYes = 1;
            _lib.CheckConnection((byte)defaultReceiptsPrintYes);
            return WaitResultEx() == OkResult;
        });
        return response;
    }

    public override bool Settlement(byte? merchantId)
    {
        var response = SendLibCommandWithResult(() =>
        {
            if (!RefreshConnection())
            {
                return false;
            }
            // A null merchant is sent as 0.
            _lib.Settlement(merchantId.GetValueOrDefault());
            return WaitResultEx() == OkResult;
        });
        return response;
    }

    /// <summary>
    /// Polls every 50 ms while LastResult equals OkResult + 2, giving up after timeout seconds (by
    /// default the value passed to Open). It returns whatever LastResult holds then. On timeout
    /// that is the same non-zero value, which callers treat as failure.
    /// </summary>
    private byte WaitResultEx(int? timeout = null)
    {
        timeout ??= _waitOperationTimeoutSeconds;
        var sw = new Stopwatch();
        sw.Start();
        while (_lib.LastResult == OkResult + 2 && sw.Elapsed < TimeSpan.FromSeconds(timeout.Value))
        {
            Thread.Sleep(TimeSpan.FromMilliseconds(ReadTimeoutMilliseconds));
        }
        sw.Stop();
        return _lib.LastResult;
    }

    private void ReadState()
    {
        while (IsInitialized)
        {
            // Runs on its own thread until Close clears _isInitialized. Codes not defined in
            // PosOperationStatus are reported as TransactionNotInProgress.
            var stateCode = _lib.LastStatMsgCode;
            var state = PosOperationStatus.TransactionNotInProgress;
            if (Enum.IsDefined(typeof(PosOperationStatus), stateCode))
            {
                state = (PosOperationStatus)stateCode;
            }

            CheckStateChanged(state);

            Thread.Sleep(TimeSpan.FromMilliseconds(ReadTimeoutMilliseconds));
        }
    }

    private void CheckStateChanged(PosOperationStatus state)
    {
        // A quick check without the lock. The repeat inside the lock stops two callers from
        // raising the same change twice. The event is raised while the lock is held, on the
        // polling thread.
        if (state == _currentState)
        {
            return;
        }
        lock (StatusLocker)
        {
            if (state == _currentState)
            {
                return;
            }
            _currentState = state;
            OnPaymentStateChanged(new PaymentStateEventArgs(_currentState));
        }
    }

    public override PaymentInfo CollectPaymentInfo(PaymentInfo cardInfo)
    {
        // A fresh snapshot of the library's fields from the last operation, plus the serial from
        // the last GetSerial.
        var paymentInfo = new PaymentInfo
        {
            CardHolderName = _lib.CardHolder,
            CardNumber = _lib.PAN,
            TransactionRrn = _lib.RRN,
            Amount = _lib.Amount.ToString(),
            AuthCode = _lib.AuthCode,
            CurrencyCode = _lib.CurrencyCode,
            ExpDate = _lib.ExpDate,
            InvoiceNum = _lib.InvoiceNum.ToString(),
            IssuerName = _lib.IssuerName,
            PosTerminalId = _lib.TerminalID,
            PosMerchantId = _lib.MerchantID,
            ResponseCode = _lib.ResponseCode.ToString(),
            ResultCode = _lib.LastResult.ToString(),
            PosSerial = LastPosSerial
        };

        if (cardInfo == null)
        {
            return paymentInfo;
        }

        // Merges into the caller's record: only keys that are empty there are filled from the
        // snapshot. Values captured at Purchase therefore survive when Confirm collects again.
        foreach (var key in PosDataKeys.PaymentInfoKeys)
        {
            var initValue = cardInfo.Value(key);
            if (string.IsNullOrEmpty(initValue))
            {
                var value = paymentInfo.Value(key);
                if (!string.IsNullOrEmpty(value))
                {
                    cardInfo.SetValue(key, value);
                }
            }
        }
        // Result and response codes are always overwritten with the latest operation's values.
        cardInfo.ResponseCode = _lib.ResponseCode.ToString();
        cardInfo.ResultCode = _lib.LastResult.ToString();

        return cardInfo;
    }

    public override SettlementInfo CollectTotals()
    {
        // Library totals are converted to double for SettlementInfo.
        return new SettlementInfo
        {
            TotalsDebitAmt = (double)_lib.TotalsDebitAmt,
            TotalsDebitNum = _lib.TotalsDebitNum,
            TotalsCreditNum = _lib.TotalsCreditNum,
            TotalsCancelledAmt = (double)_lib.TotalsCancelledAmt,
            TotalsCancelledNum = _lib.TotalsCancelledNum,
            TotalsCreditAmt = (double)_lib.TotalsCreditAmt
        };
    }

    private void SendLibCommand(Action action)
    {
        // Waits at most 1500 ms for the previous command to finish, then runs whether or not the
        // gate opened, so Abort and Close reach a running purchase. Only a command that took the
        // gate closes and opens it.
        var entered = _commandLocker.WaitOne(CommandTimeoutMilliseconds);
        try
        {
            if (entered)
                _commandLocker.Reset();
            action.Invoke();
        }
        catch (Exception e)
        {
            Logger.LogError(e, e.Message);
        }
        finally
        {
            if (entered)
                _commandLocker.Set();
        }
    }

    /// <summary>
    /// Uses the same gate as SendLibCommand, but does not run while the previous command still
    /// holds it after 1500 ms. That, or an exception, which is logged, returns default(T), so bool
    /// commands report false and string commands report null.
    /// </summary>
    private T SendLibCommandWithResult<T>(Func<T> action)
    {
        if (!_commandLocker.WaitOne(CommandTimeoutMilliseconds))
            return default;
        try
        {
            _commandLocker.Reset();
            var res = action.Invoke();
            return res;
        }
        catch (Exception e)
        {
            Logger.LogError(e, e.Message);
        }
        finally
        {
            _commandLocker.Set();
        }
        return default;
    }

    /// <summary>
    /// Reopens the link with the transport chosen by the last successful Open. If the link is
    /// already initialized, it is closed first and the method waits 1000 ms. On failure the link is
    /// closed again, and _isInitialized is left as it was.
    /// </summary>
    private bool RefreshConnection()
    {
        if (IsInitialized)
        {
            _lib.CommClose();
            Thread.Sleep(BetweenCommandsTimeoutMilliseconds);
        }
        if (_useTcpIp)
        {
            _lib.CommOpenTCP(_ipAddress, _port);
        }
        else
        {
            _lib.CommOpen(_comPortNumber, BaudRate);
        }
        var initialized = WaitResultEx() == OkResult;
        if (!initialized)
        {
            _lib.CommClose();
        }
        return initialized;
    }

    private void StartReadState()
    {
        if (!IsInitialized)
        {
            return;
        }
        _stateThread = new Thread(ReadState);
        _stateThread.Start();
    }

    /// <summary>
    /// Not supported by this driver; always reports false.
    /// </summary>
    public override bool UpdateFirmware()
    {
        return false;
    }
}
