/*
 * Test helper: does the kiosk's part, as the example does: settings, a driver by name and a
 * PosTerminal around it. Tests run one at a time, since PosTerminal's locks are static.
 */
using System;
using System.IO;
using System.Threading;
using Galdelin.Kiosk.Data.BusinessObjects;
using Microsoft.Extensions.Logging.Abstractions;
using PosTerminal;
using PosTerminal.PAX;
using SettingsConfig;
using Xunit;
using Terminal = PosTerminal.PosTerminal;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PosTerminal.Tests;

internal static class Kiosk
{
    public static BasePos Driver(string name)
    {
        // PosPAX instances share one state event: let the last test's closing terminal reach Idle.
        Thread.Sleep(name == "pax" ? 200 : 0);
        return name switch
        {
            "ingenico" => new PosIngenico(),
            "pax" => new PosPAX(),
            _ => new PosVerifone()
        };
    }

    public static Terminal Terminal(BasePos driver, Action<DeviceSettings> change = null)
    {
        var settings = new DeviceSettings { UsePosTerminal = true, WaitOperationTimeoutSeconds = 10 };
        change?.Invoke(settings);
        return new Terminal(NullLogger<Terminal>.Instance, new SettingsManager(new Settings { DeviceSettings = settings }), driver);
    }

    public static bool Open(Terminal terminal, string link)
    {
        var parts = link.Split(':');
        return parts.Length == 2 ? terminal.Open(parts[0], parts[1]) : terminal.Open(byte.Parse(link));
    }

    public static Terminal Opened(BasePos driver, string link, Action<DeviceSettings> change = null)
    {
        var terminal = Terminal(driver, change);
        Assert.True(Open(terminal, link));
        return terminal;
    }

    public static PaymentOperationResult Pay(Terminal terminal, decimal sum)
    {
        var purchase = terminal.Purchase(sum, 0.50m, 1);
        return purchase.IsSuccess ? terminal.Confirm(purchase.PaymentInfo) : purchase;
    }

    /// <summary>
    /// The log folder and the daily log file of a device type, as BasePos names them.
    /// </summary>
    public static readonly string LogDirectory = $@"{Path.GetPathRoot(Environment.SystemDirectory)}Dispatcher\Pos\";

    public static string LogFile(string deviceType) => $"{LogDirectory}{deviceType}.{DateTime.Now:yyyyMMdd}.log";
}
