/*
 * Wraps an IPosDevice for the kiosk, adding lazy library creation, spacing between commands, and
 * locking across payment steps. Two static AutoResetEvents, shared by all instances, act as locks.
 * OperationResetEvent admits one device operation at a time. PaymentOperationResetEvent marks a
 * payment session, taken by SetPaymentOperation and given back by UnsetPaymentOperation. A
 * successful Purchase keeps OperationResetEvent held until Confirm, Abort or a 5 s timer releases
 * both events. Every device call passes through WaitInterval, which keeps a minimum gap between
 * commands, and device status changes are forwarded as this object's PaymentStateChanged.
 */
using Galdelin.Kiosk.Data.BusinessObjects;
using Galdelin.Kiosk.Data.Enums;

using Interfaces.Device;
using Interfaces.PosTerminal;
using Interfaces.PosTerminal.Events;
using Interfaces.PosTerminal.Models;
using Microsoft.Extensions.Logging;
using SettingsConfig;
using System;
using System.Linq;
using System.Threading;

namespace PosTerminal;

public class PosTerminal : IPosTerminal
{
    /// <summary>
    /// Device types for which the opening ping may be skipped.
    /// </summary>
    private readonly Type[] _typesForUseNeedPing = { typeof(PosIngenico) };

    private readonly SettingsManager _settingsManager;

    private readonly IPosDevice _basePos;

    private readonly ILogger<PosTerminal> Logger;

    private static readonly object Locker = new();

    /// <summary>
    /// Starts signaled. WaitOne takes it and Set gives it back, so it works as a lock that any
    /// thread may release.
    /// </summary>
    private static readonly AutoResetEvent OperationResetEvent = new(true);

    private static readonly AutoResetEvent PaymentOperationResetEvent = new(true);

    private const int NotConnectedErrorCode = 999;

    private Timer _purchaseConfirmUnlocker;

    private Timer _delayedSetResetEventOnAbort;

    /// <summary>
    /// Static, like Locker, so the spacing holds across instances. It starts at DateTime.MinValue,
    /// so the first command never waits.
    /// </summary>
    private static DateTime LastCommandTime;

    /// <summary>
    /// True only when the setting is present and false and the device is a PosIngenico. A missing
    /// setting counts as true, which makes this false, so the ping always runs.
    /// </summary>
    private bool UseNeedPing => !(_settingsManager?.Settings?.DeviceSettings?.EnablePosPingWhenOpeningAConnection ?? true)
                                && _typesForUseNeedPing.Contains(_basePos?.GetType());

    public event EventHandler<PaymentStateEventArgs> PaymentStateChanged;

    public bool IsInitialized => _basePos.IsInitialized;

    public bool? ІsFound { get; set; }

    public PosTerminal(ILogger<PosTerminal> logger, SettingsManager settingsManager, IPosDevice basePos)
    {
        Logger = logger;
        _settingsManager = settingsManager;
        _basePos = basePos;

        _basePos.PaymentStateChanged += BasePosOnPaymentStateChanged;
    }

    private void BasePosOnPaymentStateChanged(object sender, PaymentStateEventArgs e)
    {
        PaymentStateChanged?.Invoke(this, e);
    }

    private void TryCreateLib()
    {
        if (!_settingsManager.Settings.DeviceSettings.UsePosTerminal)
        {
            Logger.LogInformation("POS disabled");
            return;
        }
        try
        {
            _basePos.TryCreateLib(_settingsManager.Settings.DeviceSettings.EnablePosLogs);
        }
        catch (Exception e)
        {
            Logger.LogError(e, e.Message);
            Logger.LogInformation("POS disabled");
        }
    }

    public void SetPaymentOperation()
    {
        // Blocks until no other payment session holds the event. Each call must be paired with
        // UnsetPaymentOperation.
        PaymentOperationResetEvent.WaitOne();
    }

    public void UnsetPaymentOperation()
    {
        PaymentOperationResetEvent.Set();
    }

    public bool Open(byte comPortNumber, bool needPing = false)
    {
        try
        {
            OperationResetEvent.WaitOne();
            // Already open, so there is nothing to do. Otherwise the library is created on first
            // use, and a failed creation ends the open.
            if (IsInitialized)
            {
                return true;
            }
            if (!_basePos.LibCreated)
            {
                TryCreateLib();
                if (!_basePos.LibCreated)
                {
                    return false;
                }
            }
            var opened = SendCommandThrottle(() => _basePos.Open(comPortNumber, _settingsManager.Settings.DeviceSettings.WaitOperationTimeoutSeconds));
            if (opened)
            {
                // Equivalent to !UseNeedPing || needPing: the ping is skipped only when
                // UseNeedPing is true and the caller passed needPing false. OpenPing sets
                // IsInitialized from the ping result, which is why IsInitialized is returned
                // rather than opened.
                if (UseNeedPing == false || (UseNeedPing && needPing))
                {
                    SendCommandThrottle(() => _basePos.OpenPing());
                }
            }
            return IsInitialized;
        }
        finally
        {
            OperationResetEvent.Set();
        }
    }

    public bool Open(string ipAddress, string port, bool needPing = false)
    {
        try
        {
            OperationResetEvent.WaitOne();
            if (IsInitialized)
            {
                return true;
            }
            if (!_basePos.LibCreated)
            {
                TryCreateLib();
                if (!_basePos.LibCreated)
                {
                    return false;
                }
            }
            var connected = SendCommandThrottle(() => _basePos.Open(ipAddress, port, _settingsManager.Settings.DeviceSettings.WaitOperationTimeoutSeconds));
            if (connected)
            {
                // Same ping rule as the COM overload.
                if (UseNeedPing == false || (UseNeedPing && needPing))
                {
                    SendCommandThrottle(() => _basePos.OpenPing());
                }
            }
            return IsInitialized;
        }
        finally
        {
            OperationResetEvent.Set();
        }
    }

    public void Close()
    {
        if (!IsInitialized)
        {
            return;
        }
        Logger.LogInformation("Закрытие соединения с POS...");
        // Waits up to 3 s for each event in turn. If the terminal stays busy, the payment event
        // already taken is given back and the link stays open.
        var waitClose = PaymentOperationResetEvent.WaitOne(3000);
        if (!waitClose)
        {
            Logger.LogInformation("Закриття з'єднання неможливе, POS в процесі оплати.");
            return;
        }
        var isFree = OperationResetEvent.WaitOne(3000);
        if (!isFree)
        {
            PaymentOperationResetEvent.Set();
            Logger.LogInformation("Закриття з'єднання неможливе POS зайнятий.");
            return;
        }
        try
        {
            // Checked again after taking both events, because another thread may have closed the
            // link in the meantime.
            if (!IsInitialized)
            {
                return;
            }
            _basePos.Close();
            Logger.LogInformation("Соединение с POS закрыто.");
        }
        catch (Exception e)
        {
            Logger.LogError(e, e.Message);
        }
        finally
        {
            OperationResetEvent.Set();
            PaymentOperationResetEvent.Set();
        }
    }

    public string GetModel()
    {
        return _basePos.GetModel();
    }

    public string GetSerial()
    {
        if (!IsInitialized)
        {
            return null;
        }
        try
        {
            // Returns null without waiting when the terminal is not connected. Otherwise it holds
            // OperationResetEvent for the call.
            OperationResetEvent.WaitOne();
            return SendCommandThrottle(() => _basePos.GetSerial());
        }
        finally
        {
            OperationResetEvent.Set();
        }
    }

    public void Abort()
    {
        if (!IsInitialized)
        {
            return;
        }
        // Abort does not take OperationResetEvent, so it can reach the device while Purchase still
        // holds it. The 2 s delay replaces the configured command gap.
        SendCommandThrottle(() => _basePos.Abort(), TimeSpan.FromSeconds(2));
        Logger.LogInformation("Abort called");
        // Any earlier release timer is stopped. Two seconds after this abort, both events are
        // released and the confirm timer is stopped.
        _delayedSetResetEventOnAbort?.Change(-1, -1);
        _delayedSetResetEventOnAbort = new Timer(_ =>
        {
            PaymentOperationResetEvent.Set();
            OperationResetEvent.Set();
            StopPurchaseConfirmUnlocker();
        }, null, 2000, -1);
    }

    public PaymentOperationResult Purchase(decimal sum, decimal commissionSum, byte merchantId)
    {
        if (!IsInitialized)
        {
            // Not connected: returns code 999 without touching the events.
            return new PaymentOperationResult(false, NotConnectedErrorCode);
        }

        var result = false;
        try
        {
            OperationResetEvent.WaitOne();
            result = SendCommandThrottle(() => _basePos.Purchase(sum, commissionSum, merchantId));
            var cardInfo = _basePos.CollectPaymentInfo(null);
            // A failed purchase is never reported with response code "0"; it becomes "2001", just
            // as Confirm uses "2002".
            if (!result && cardInfo.ResponseCode == "0") cardInfo.ResponseCode = "2001";
            PrintDebugInfo(cardInfo);
            if (!result)
            {
                Logger.LogError("POS Purchase ERROR");
                return new PaymentOperationResult(false, cardInfo);
            }

            Logger.LogInformation("POS Purchase OK");
            return new PaymentOperationResult(true, cardInfo);
        }
        finally
        {
            // Failure, including an exception from the device call, releases both events. Success
            // keeps OperationResetEvent held for Confirm and starts the 5 s timer that releases it
            // if Confirm never comes.
            if (!result)
            {
                OperationResetEvent.Set();
                PaymentOperationResetEvent.Set();
                StopPurchaseConfirmUnlocker();
            }
            else
            {
                StartPurchaseConfirmUnlocker();
            }
        }
    }

    public PaymentOperationResult Confirm(PaymentInfo paymentInfo)
    {
        if (!IsInitialized)
        {
            return new PaymentOperationResult(false, NotConnectedErrorCode);
        }

        bool resultConfirm;
        try
        {
            // A signaled event means no Purchase is holding it, so there is nothing to confirm.
            // WaitOne(0) takes the signal, and the finally block restores it.
            var isFree = OperationResetEvent.WaitOne(0);
            if (isFree)
            {
                Logger.LogInformation("Operation is not completed. Confirmation result = False");
                return new PaymentOperationResult(false, paymentInfo);
            }

            resultConfirm = false;
            try
            {
                // A device exception counts as failure, but payment data is still collected.
                resultConfirm = _basePos.Confirm();
            }
            catch (Exception e)
            {
                Logger.LogError(e, e.Message);
            }

            // Merges device data into the record from Purchase, filling only its empty fields.
            paymentInfo = _basePos.CollectPaymentInfo(paymentInfo);
            if (!resultConfirm && paymentInfo.ResponseCode == "0") paymentInfo.ResponseCode = "2002";
            PrintDebugInfo(paymentInfo);
            if (resultConfirm)
            {
                Logger.LogInformation("POS Confirm OK");
                return new PaymentOperationResult(true, paymentInfo);
            }

            Logger.LogError("POS Confirm ERROR");
            return new PaymentOperationResult(false, paymentInfo);
        }
        finally
        {
            // Confirm always ends the payment: both events are released and the timer is stopped,
            // whatever the outcome.
            OperationResetEvent.Set();
            PaymentOperationResetEvent.Set();
            StopPurchaseConfirmUnlocker();
        }
    }

    public bool Ping()
    {
        if (!IsInitialized)
        {
            return false;
        }
        // While another operation holds the lock, the device is not pinged and the terminal is
        // reported as alive.
        if (!IsBusy)
        {
            return SendCommandThrottle(_basePos.Ping);
        }
        return true;
    }

    public DeviceType DeviceType => _basePos.DeviceType;

    public bool IsBusy
    {
        get
        {
            // Probes the lock without blocking and gives the signal straight back if the probe
            // took it. True means an operation holds the lock.
            var isFree = OperationResetEvent.WaitOne(0);
            if (isFree)
            {
                OperationResetEvent.Set();
            }
            return !isFree;
        }
    }

    public bool CheckConnection(int timeout)
    {
        if (!IsInitialized)
        {
            return false;
        }
        try
        {
            OperationResetEvent.WaitOne();
            return SendCommandThrottle(() => _basePos.CheckConnection(timeout));
        }
        finally
        {
            OperationResetEvent.Set();
        }
    }

    public bool Settlement(byte? merchantId)
    {
        if (!IsInitialized)
        {
            return false;
        }
        try
        {
            // Same pattern as CheckConnection: skipped when not connected, otherwise run under
            // OperationResetEvent.
            OperationResetEvent.WaitOne();
            return SendCommandThrottle(() => _basePos.Settlement(merchantId));
        }
        finally
        {
            OperationResetEvent.Set();
        }
    }

    public bool UpdateFirmware()
    {
        if (!IsInitialized)
        {
            return false;
        }
        try
        {
            OperationResetEvent.WaitOne();
            return SendCommandThrottle(() => _basePos.UpdateFirmware());
        }
        finally
        {
            OperationResetEvent.Set();
        }
    }

    public void Dispose()
    {
        // Unsubscribes first so no status events reach listeners while or after closing.
        _basePos.PaymentStateChanged -= BasePosOnPaymentStateChanged;
        Close();
    }

    /// <summary>
    /// Waits for the command gap, then runs the call. Exceptions are logged and rethrown to the
    /// caller.
    /// </summary>
    private T SendCommandThrottle<T>(Func<T> func, TimeSpan? delay = default)
    {
        try
        {
            WaitInterval(delay);
            return func.Invoke();
        }
        catch (Exception e)
        {
            Logger.LogError(e, e.Message);
            throw;
        }
    }

    private void SendCommandThrottle(Action func, TimeSpan? delay = default)
    {
        try
        {
            WaitInterval(delay);
            func.Invoke();
        }
        catch (Exception e)
        {
            Logger.LogError(e, e.Message);
            throw;
        }
    }

    /// <summary>
    /// Keeps at least delay between command starts across all instances; the default is
    /// PosCommandDelayMilliseconds. For example, with 500 ms and the last command 200 ms ago, it
    /// sleeps 300 ms. The timestamp is taken after the sleep, before the command runs, and the lock
    /// makes concurrent callers queue.
    /// </summary>
    private void WaitInterval(TimeSpan? delay)
    {
        delay ??= TimeSpan.FromMilliseconds(_settingsManager.Settings.DeviceSettings.PosCommandDelayMilliseconds);
        lock (Locker)
        {
            var delta = DateTime.Now - LastCommandTime;
            if (delta < delay)
            {
                Thread.Sleep(delay.Value - delta);
            }
            LastCommandTime = DateTime.Now;
        }
    }

    private void StartPurchaseConfirmUnlocker()
    {
        StopPurchaseConfirmUnlocker();
        // One-shot timer 5 s after a successful Purchase. If the payment event is still
        // unsignaled, both events are released so the terminal can be used again without Confirm.
        _purchaseConfirmUnlocker = new Timer(_ =>
        {
            var isFree = PaymentOperationResetEvent.WaitOne(0);
            if (!isFree)
            {
                Logger.LogInformation("Purchase Confirm unlocked.");
                PaymentOperationResetEvent.Set();
                OperationResetEvent.Set();
            }
        }, null, 5000, -1);
    }

    /// <summary>
    /// Stops and drops the timer; any error while stopping it is ignored.
    /// </summary>
    private void StopPurchaseConfirmUnlocker()
    {
        try
        {
            _purchaseConfirmUnlocker?.Change(-1, -1);
            _purchaseConfirmUnlocker?.Dispose();
            _purchaseConfirmUnlocker = null;
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// Logs identifiers and result codes only; the card number and holder name are not written.
    /// </summary>
    private void PrintDebugInfo(PaymentInfo cardInfo)
    {
        Logger.LogInformation($"POS InvoiceNumber = {cardInfo.InvoiceNum}; RRN = {cardInfo.TransactionRrn}, AuthCode = {cardInfo.AuthCode}");
        Logger.LogInformation($"POS LastErrorCode: {cardInfo.LastErrorCode}, LastResult: {cardInfo.ResultCode}, ResponseCode: {cardInfo.ResponseCode}");
    }
}
