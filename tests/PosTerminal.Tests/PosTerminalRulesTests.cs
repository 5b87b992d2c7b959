/*
 * PosTerminal's own rules, through PosTerminal with PosIngenico on its stand-in: what it does when
 * not connected or disabled, the codes of failed steps, the payment locks and their release, the
 * opening-ping rule, and the driver's log file.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Interfaces.PosTerminal.Models;
using Xunit;

namespace PosTerminal.Tests;

public class PosTerminalRulesTests
{
    /// <summary>
    /// Counts lines ending in " Ping" in today's shared POSTerminal log, or 0 if no file exists
    /// yet. Tests compare counts before and after an action.
    /// </summary>
    private static int PingsLogged() =>
        File.Exists(Kiosk.LogFile("POSTerminal")) ? File.ReadAllLines(Kiosk.LogFile("POSTerminal")).Count(l => l.EndsWith(" Ping")) : 0;

    /// <summary>
    /// When Open was never called, Purchase and Confirm both return error code 999, and Settlement
    /// returns false.
    /// </summary>
    [Fact]
    public void RefusesPaymentsWhenNotConnected()
    {
        using var terminal = Kiosk.Terminal(new PosIngenico());

        var purchase = terminal.Purchase(10, 0, 1);
        var confirm = terminal.Confirm(new PaymentInfo());

        Assert.False(purchase.IsSuccess);
        Assert.Equal(999, purchase.ErrorCode);
        Assert.Equal(999, confirm.ErrorCode);
        Assert.False(terminal.Settlement(null));
    }

    /// <summary>
    /// With UsePosTerminal off, Open fails before the driver's library is created.
    /// </summary>
    [Fact]
    public void DoesNotOpenWhenPosIsDisabled()
    {
        var driver = new PosIngenico();
        using var terminal = Kiosk.Terminal(driver, s => s.UsePosTerminal = false);

        Assert.False(terminal.Open(3));
        Assert.False(driver.LibCreated);
    }

    /// <summary>
    /// Confirm with no pending Purchase fails and returns the same PaymentInfo object. Its
    /// ResponseCode stays null and the terminal is not left busy.
    /// </summary>
    [Fact]
    public void ConfirmWithoutPurchaseFailsAndLeavesTheDetails()
    {
        using var terminal = Kiosk.Opened(new PosIngenico(), "3");
        var info = new PaymentInfo { Amount = "100" };

        var confirm = terminal.Confirm(info);

        Assert.False(confirm.IsSuccess);
        Assert.Same(info, confirm.PaymentInfo);
        Assert.Null(info.ResponseCode);
        Assert.False(terminal.IsBusy);
    }

    /// <summary>
    /// A failure with no response code, from amount -1, is given "2001" and does not leave the
    /// terminal busy. A decline, from amount 0, keeps the terminal's "13".
    /// </summary>
    [Fact]
    public void FailedPurchaseWithoutResponseCodeGets2001AndADeclineKeepsItsCode()
    {
        using var terminal = Kiosk.Opened(new PosIngenico(), "3");

        var failed = terminal.Purchase(-1, 0, 1);
        Assert.False(failed.IsSuccess);
        Assert.Equal("2001", failed.PaymentInfo.ResponseCode);
        Assert.False(terminal.IsBusy);

        var declined = terminal.Purchase(0, 0, 1);
        Assert.False(declined.IsSuccess);
        Assert.Equal("13", declined.PaymentInfo.ResponseCode);
    }

    /// <summary>
    /// In a payment session, an unconfirmed Purchase keeps IsBusy set. After 5.5 s it has been
    /// released and the late Confirm fails.
    /// </summary>
    [Fact]
    public void PurchaseWithoutConfirmIsReleasedAfterFiveSeconds()
    {
        using var terminal = Kiosk.Opened(new PosIngenico(), "3");
        terminal.SetPaymentOperation();
        var purchase = terminal.Purchase(10, 0, 1);
        Assert.True(purchase.IsSuccess);
        Assert.True(terminal.IsBusy);

        Thread.Sleep(5500);

        Assert.False(terminal.IsBusy);
        Assert.False(terminal.Confirm(purchase.PaymentInfo).IsSuccess);
    }

    /// <summary>
    /// While SetPaymentOperation is in effect, Close leaves the link open; after
    /// UnsetPaymentOperation, Close shuts it.
    /// </summary>
    [Fact]
    public void PaymentSessionKeepsTheLinkOpenUntilItEnds()
    {
        using var terminal = Kiosk.Opened(new PosIngenico(), "3");
        terminal.SetPaymentOperation();

        terminal.Close();
        Assert.True(terminal.IsInitialized);

        terminal.UnsetPaymentOperation();
        terminal.Close();
        Assert.False(terminal.IsInitialized);
    }

    /// <summary>
    /// With the opening ping turned off in settings, Open pings only when needPing is true. With
    /// that setting left as is, Open pings, so each count rises by one.
    /// </summary>
    [Fact]
    public void OpeningPingIsSkippedOnlyWhenSettingsAndCallerAllowIt()
    {
        var pings = PingsLogged();
        using (var terminal = Kiosk.Terminal(new PosIngenico(), s => { s.EnablePosLogs = true; s.EnablePosPingWhenOpeningAConnection = false; }))
        {
            Assert.True(terminal.Open(3));
            Assert.Equal(pings, PingsLogged());
            terminal.Close();

            Assert.True(terminal.Open(3, needPing: true));
            Assert.Equal(pings + 1, PingsLogged());
        }
        using (var terminal = Kiosk.Terminal(new PosIngenico(), s => s.EnablePosLogs = true))
        {
            Assert.True(terminal.Open(3));
            Assert.Equal(pings + 2, PingsLogged());
        }
    }

    /// <summary>
    /// Today's log is deleted first, so the CommOpen line must come from this terminal's Open.
    /// </summary>
    [Fact]
    public void WritesADailyLogFileWhenLogsAreEnabled()
    {
        var file = Kiosk.LogFile("POSTerminal");
        File.Delete(file);
        using var terminal = Kiosk.Opened(new PosIngenico(), "3", s => s.EnablePosLogs = true);

        Assert.True(Directory.Exists(Kiosk.LogDirectory));
        Assert.Contains(File.ReadAllLines(file), l => l.EndsWith(" CommOpen"));
    }
}
