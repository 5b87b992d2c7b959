/*
 * The kiosk's part, for one payment: creates the settings, the driver named on the command line
 * and a PosTerminal around it, opens the link, pays, settles and closes.
 * Usage: PosDemo ingenico|pax|verifone COM-port-number|ip:port sum [commission]
 */
using System;
using System.Globalization;
using Galdelin.Kiosk.Data.Enums;
using Garvifen.BusinessObjects.DataKeys;
using Microsoft.Extensions.Logging.Abstractions;
using PosTerminal;
using PosTerminal.PAX;
using SettingsConfig;

// With fewer than three arguments the program exits with 2, the same code as for an unknown
// driver; a failed open or payment exits with 1.
if (args.Length < 3)
{
    Console.WriteLine("Usage: PosDemo ingenico|pax|verifone COM-port-number|ip:port sum [commission]");
    return 2;
}

// These settings are built in memory and handed to PosTerminal below; SettingsManager only holds
// them and reads no file.
var settings = new SettingsManager(new Settings
{
    DeviceSettings = new DeviceSettings
    {
        UsePosTerminal = true,
        EnablePosLogs = true,
        WaitOperationTimeoutSeconds = 30,
        PosCommandDelayMilliseconds = 200
    }
});
// Names must match exactly, case included; any other name gives null and exit code 2.
BasePos driver = args[0] switch
{
    "ingenico" => new PosIngenico(),
    "pax" => new PosPAX(),
    "verifone" => new PosVerifone(),
    _ => null
};
if (driver == null)
{
    Console.WriteLine($"Unknown driver {args[0]}");
    return 2;
}

using var terminal = new PosTerminal.PosTerminal(NullLogger<PosTerminal.PosTerminal>.Instance, settings, driver);
terminal.PaymentStateChanged += (_, e) => Console.WriteLine($"  state: {e.State}");

// Two parts after splitting on ':' mean the TCP open with IP address and port; otherwise the whole
// argument must parse as a byte (0 to 255), such as 3 for port 3, or byte.Parse throws.
var link = args[1].Split(':');
var opened = link.Length == 2 ? terminal.Open(link[0], link[1]) : terminal.Open(byte.Parse(link[0]));
Console.WriteLine($"Open {args[1]}: {opened}");
if (!opened)
{
    return 1;
}
Console.WriteLine($"Model: {terminal.GetModel()}, serial: {terminal.GetSerial()}");

// Invariant culture makes the sum use a dot separator, as 12.50, whatever the host's locale; the
// commission defaults to 0 and merchant id 1 is passed.
var sum = decimal.Parse(args[2], CultureInfo.InvariantCulture);
var commission = args.Length > 3 ? decimal.Parse(args[3], CultureInfo.InvariantCulture) : 0;
var purchase = terminal.Purchase(sum, commission, 1);
Console.WriteLine($"Purchase {sum} + {commission}: {purchase.IsSuccess}");
// Confirm runs only after a successful purchase; otherwise the failed purchase result stands in,
// so its details are printed and it decides the exit code.
var payment = purchase.IsSuccess ? terminal.Confirm(purchase.PaymentInfo) : purchase;
Console.WriteLine($"Confirm: {payment.IsSuccess}");
// PaymentInfo is null in a result built from an error code, so each value then prints empty.
foreach (var key in PosDataKeys.PaymentInfoKeys)
{
    Console.WriteLine($"  {key} = {payment.PaymentInfo?.Value(key)}");
}

// Totals are read from the driver after settlement; a null result prints empty fields through the
// ?. reads.
Console.WriteLine($"Settlement: {terminal.Settlement(null)}");
var totals = driver.CollectTotals();
Console.WriteLine($"Totals: debit {totals?.TotalsDebitNum} / {totals?.TotalsDebitAmt:0.00}, credit {totals?.TotalsCreditNum} / {totals?.TotalsCreditAmt:0.00}, cancelled {totals?.TotalsCancelledNum} / {totals?.TotalsCancelledAmt:0.00}");

terminal.Close();
Console.WriteLine($"Closed: {!terminal.IsInitialized}");
return payment.IsSuccess ? 0 : 1;
