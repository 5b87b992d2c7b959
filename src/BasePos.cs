/*
 * Base class for card terminal drivers. It declares the IPosDevice contract as abstract members
 * and gives subclasses three shared helpers: a log folder, a daily log file for the device
 * library, and raising PaymentStateChanged. Subclasses call OnPaymentStateChanged when the device
 * status changes. They set LastPosSerial when they read the serial.
 */
using Galdelin.Kiosk.Data.Enums;
using Interfaces.PosTerminal.Events;
using Interfaces.PosTerminal.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.IO;


namespace PosTerminal;
public abstract class BasePos : IPosDevice
{
    protected const int PayOperationTimeout = 60000;

    /// <summary>
    /// Built from NullLoggerFactory, so every message written through this logger is discarded.
    /// </summary>
    protected static readonly ILogger Logger = new NullLoggerFactory().CreateLogger<BasePos>();

    /// <summary>
    /// Set by subclasses whenever they read the serial, so later payment records can carry it.
    /// </summary>
    protected string LastPosSerial { get; set; }

    public abstract bool LibCreated { get; }

    public event EventHandler<PaymentStateEventArgs> PaymentStateChanged;

    public abstract DeviceType DeviceType { get; }

    public abstract void TryCreateLib(bool enableLogs);

    public abstract bool Open(byte comPortNumber, int waitOperationTimeoutSeconds);

    public abstract bool Open(string ipAddress, string port, int waitOperationTimeoutSeconds);

    public abstract bool OpenPing();

    public abstract bool Close();

    public abstract bool Ping();

    public abstract string GetModel();

    public abstract string GetSerial();

    public abstract void Abort();

    public abstract bool Purchase(decimal sum, decimal amount, byte merchantId);

    public abstract bool Confirm();

    public abstract bool CheckConnection(int timeout);

    public abstract bool Settlement(byte? merchantId);

    public abstract bool UpdateFirmware();

    public abstract bool IsInitialized { get; }

    public abstract SettlementInfo CollectTotals();

    public abstract PaymentInfo CollectPaymentInfo(PaymentInfo cardInfo);

    protected string GetLogDirectoryPath()
    {
        // Root of the system drive plus Dispatcher\Pos\, for example C:\Dispatcher\Pos\ when the
        // system folder is on C:. The folder is created on first use.
        var logPath = $@"{Path.GetPathRoot(Environment.SystemDirectory)}Dispatcher\Pos\";
        if (!Directory.Exists(logPath))
        {
            Directory.CreateDirectory(logPath);
        }
        return logPath;
    }

    protected string GetLogFullFilePath(string directoryPath)
    {
        // One file per device type and day, named like POSTerminal.yyyyMMdd.log. It is created
        // empty so the path exists before it is handed to the device library.
        var logFullFilePath = $@"{directoryPath}{DeviceType}.{DateTime.Now:yyyyMMdd}.log";
        if (!File.Exists(logFullFilePath))
        {
            File.Create(logFullFilePath).Dispose();
        }
        return logFullFilePath;
    }

    protected virtual void OnPaymentStateChanged(PaymentStateEventArgs e)
    {
        PaymentStateChanged?.Invoke(this, e);
    }
}
