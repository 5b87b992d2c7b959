/*
 * The jobs that every driver offers, through PosTerminal with each driver on its stand-in, over a
 * COM port and, where the driver has one, over IP.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Interfaces.PosTerminal.Enums;
using Xunit;

namespace PosTerminal.Tests;

/// <summary>
/// Each theory runs one job through PosTerminal for every listed driver. Kiosk.Open treats a link
/// with a colon as an IP address and port, and parses any other link as a COM port byte. Kiosk also
/// turns off parallel runs, so these tests run one at a time.
/// </summary>
public class DriverJobsTests
{
    /// <summary>
    /// The same payment is expected as "1300" in Amount from Ingenico and PAX but as "13" from
    /// Verifone. PAX has no IP row, since OpensOverIp expects PAX to refuse every IP open.
    /// </summary>
    [Theory]
    [InlineData("ingenico", "3", "1300")]
    [InlineData("ingenico", "127.0.0.1:2000", "1300")]
    [InlineData("pax", "3", "1300")]
    [InlineData("verifone", "3", "13")]
    [InlineData("verifone", "127.0.0.1:2000", "13")]
    public void PaysByCard(string name, string link, string amount)
    {
        var driver = Kiosk.Driver(name);
        using var terminal = Kiosk.Opened(driver, link);
        // The serial is read before paying so it can be compared with the PosSerial the confirmed
        // payment carries.
        var serial = terminal.GetSerial();

        // Kiosk.Pay calls Purchase with 0.50 as its second argument and 1 as its last, then calls
        // Confirm only when Purchase succeeded. A failed purchase's result is returned as it is.
        var payment = Kiosk.Pay(terminal, 12.50m);

        Assert.True(payment.IsSuccess);
        var info = payment.PaymentInfo;
        Assert.Equal(amount, info.Amount);
        Assert.Equal("411111******1111", info.CardNumber);
        Assert.Matches("^[0-9]{12}$", info.TransactionRrn);
        Assert.Matches("^[0-9]{6}$", info.AuthCode);
        Assert.Equal(serial, info.PosSerial);
        // The payment is confirmed once: the terminal has nothing left to confirm.
        Assert.False(driver.Confirm());
    }

    /// <summary>
    /// Open(0) is expected to fail, yet it still creates the driver's library, and the same
    /// terminal then opens on port 3. The model text differs per driver, including its case.
    /// </summary>
    [Theory]
    [InlineData("ingenico", "POS Ingenico")]
    [InlineData("pax", "Pos PAX")]
    [InlineData("verifone", "POS Verifone")]
    public void OpensOverComPortAndReadsModelAndSerial(string name, string model)
    {
        var driver = Kiosk.Driver(name);
        using var terminal = Kiosk.Terminal(driver);
        // Building PosTerminal alone leaves the library uncreated; only an Open attempt creates
        // it.
        Assert.False(driver.LibCreated);

        Assert.False(terminal.Open(0));
        Assert.True(driver.LibCreated);
        Assert.True(terminal.Open(3));

        Assert.True(terminal.IsInitialized);
        Assert.Equal(model, terminal.GetModel());
        Assert.Matches("^[0-9]{8}$", terminal.GetSerial());
    }

    /// <summary>
    /// The rows give the IP rules. An empty address fails, and so does port 70000, above the 65535
    /// TCP maximum. PAX fails any IP open. IsInitialized always follows what Open returned.
    /// </summary>
    [Theory]
    [InlineData("ingenico", "127.0.0.1", "2000", true)]
    [InlineData("ingenico", "", "2000", false)]
    [InlineData("verifone", "127.0.0.1", "2000", true)]
    [InlineData("verifone", "127.0.0.1", "70000", false)]
    [InlineData("pax", "127.0.0.1", "2000", false)]
    public void OpensOverIp(string driver, string ipAddress, string port, bool opened)
    {
        using var terminal = Kiosk.Terminal(Kiosk.Driver(driver));

        Assert.Equal(opened, terminal.Open(ipAddress, port));
        Assert.Equal(opened, terminal.IsInitialized);
    }

    /// <summary>
    /// After a successful Purchase, Abort makes Confirm fail with response code "2002".
    /// </summary>
    [Theory]
    [InlineData("ingenico", "3")]
    [InlineData("verifone", "3")]
    [InlineData("verifone", "127.0.0.1:2000")]
    public void AbortedPaymentFailsToConfirmAndStaysOutOfTheDay(string name, string link)
    {
        var driver = Kiosk.Driver(name);
        using var terminal = Kiosk.Opened(driver, link);
        var purchase = terminal.Purchase(12.50m, 0.50m, 1);
        Assert.True(purchase.IsSuccess);

        terminal.Abort();
        var confirm = terminal.Confirm(purchase.PaymentInfo);

        Assert.False(confirm.IsSuccess);
        Assert.Equal("2002", confirm.PaymentInfo.ResponseCode);
        // Settlement(null) closes the day and CollectTotals reads what it counted. A zero debit
        // count shows the aborted purchase never entered the day.
        Assert.True(terminal.Settlement(null));
        Assert.Equal(0u, driver.CollectTotals().TotalsDebitNum);
        // The abort's timer releases PosTerminal's static locks 2 s after it; let it pass.
        Thread.Sleep(2100);
    }

    /// <summary>
    /// Abort is sent while Kiosk.Pay runs on a worker thread. PAX reports E:0005:0004 as
    /// LastErrorCode, which PaxTests shows is its user-cancel code; the other drivers leave it
    /// null.
    /// </summary>
    [Theory]
    [InlineData("ingenico", null)]
    [InlineData("pax", "E:0005:0004")]
    [InlineData("verifone", null)]
    public void AbortAtTheCardPromptEndsThePaymentUnpaid(string name, string errorCode)
    {
        var driver = Kiosk.Driver(name);
        using var terminal = Kiosk.Opened(driver, "3");
        var payment = Task.Run(() => Kiosk.Pay(terminal, 12.50m));
        // The 500 ms pause lets the payment start on the worker thread before Abort is sent.
        Thread.Sleep(500);

        terminal.Abort();

        Assert.False(payment.Result.IsSuccess);
        Assert.Equal(errorCode, payment.Result.PaymentInfo.LastErrorCode);
        // Waiting past the abort's 2 s lock release lets Ping and a second payment succeed.
        // Settlement then counts only that second payment, so the debit count is 1.
        Thread.Sleep(2100);
        Assert.True(terminal.Ping());
        Assert.True(Kiosk.Pay(terminal, 1).IsSuccess);
        Assert.True(terminal.Settlement(null));
        Assert.Equal(1u, driver.CollectTotals().TotalsDebitNum);
    }

    /// <summary>
    /// This calls the Ingenico driver directly, bypassing PosTerminal and its locks. A Settlement
    /// sent while Purchase runs on another thread returns false, and the running purchase still
    /// succeeds.
    /// </summary>
    [Fact]
    public void IngenicoCommandSentDuringAPurchaseFailsAndLeavesItRunning()
    {
        var driver = Kiosk.Driver("ingenico");
        using var terminal = Kiosk.Opened(driver, "3");
        var purchase = Task.Run(() => driver.Purchase(12.50m, 0.50m, 1));
        Thread.Sleep(500);

        Assert.False(driver.Settlement(null));
        Assert.True(purchase.Result);
    }

    /// <summary>
    /// Between Purchase and Confirm the terminal reports IsBusy, yet Ping still succeeds. Confirm
    /// clears IsBusy.
    /// </summary>
    [Theory]
    [InlineData("ingenico")]
    [InlineData("pax")]
    [InlineData("verifone")]
    public void PingsAndTellsWhenBusy(string driver)
    {
        using var terminal = Kiosk.Opened(Kiosk.Driver(driver), "3");
        Assert.True(terminal.Ping());
        Assert.False(terminal.IsBusy);

        var purchase = terminal.Purchase(5, 0, 1);
        Assert.True(terminal.IsBusy);
        Assert.True(terminal.Ping());

        terminal.Confirm(purchase.PaymentInfo);
        Assert.False(terminal.IsBusy);
    }

    [Theory]
    [InlineData("ingenico")]
    [InlineData("pax")]
    [InlineData("verifone")]
    public void ChecksTheConnection(string driver)
    {
        using var terminal = Kiosk.Opened(Kiosk.Driver(driver), "3");

        Assert.True(terminal.CheckConnection(5));
    }

    /// <summary>
    /// The second Settlement right after the first finds no debits, so each Settlement starts the
    /// totals that CollectTotals reads from zero.
    /// </summary>
    [Theory]
    [InlineData("ingenico")]
    [InlineData("pax")]
    [InlineData("verifone")]
    public void SettlesTheDay(string name)
    {
        var driver = Kiosk.Driver(name);
        using var terminal = Kiosk.Opened(driver, "3");
        Assert.True(Kiosk.Pay(terminal, 12.50m).IsSuccess);
        Assert.True(Kiosk.Pay(terminal, 1).IsSuccess);

        Assert.True(terminal.Settlement(null));
        var totals = driver.CollectTotals();
        Assert.Equal(2u, totals.TotalsDebitNum);
        // The two Kiosk.Pay calls pass 12.50 + 0.50 and 1 + 0.50, which is 13.00 + 1.50 = 14.50.
        // It is compared to 2 decimal places.
        Assert.Equal(14.50, totals.TotalsDebitAmt, 2);

        Assert.True(terminal.Settlement(null));
        Assert.Equal(0u, driver.CollectTotals().TotalsDebitNum);
    }

    /// <summary>
    /// Only PAX reports a firmware update; Ingenico and Verifone return false.
    /// </summary>
    [Theory]
    [InlineData("ingenico", false)]
    [InlineData("pax", true)]
    [InlineData("verifone", false)]
    public void UpdatesFirmware(string driver, bool updated)
    {
        using var terminal = Kiosk.Opened(Kiosk.Driver(driver), "3");

        Assert.Equal(updated, terminal.UpdateFirmware());
    }

    /// <summary>
    /// The four states must arrive in this order. TransactionNotInProgress is filtered out so it
    /// may appear anywhere among them, but it must be the last state raised.
    /// </summary>
    [Theory]
    [InlineData("ingenico")]
    [InlineData("verifone")]
    public void ReportsPaymentStates(string driver)
    {
        using var terminal = Kiosk.Opened(Kiosk.Driver(driver), "3");
        var states = new ConcurrentQueue<PosOperationStatus>();
        terminal.PaymentStateChanged += (_, e) => states.Enqueue(e.State);

        Assert.True(Kiosk.Pay(terminal, 12.50m).IsSuccess);
        // The pause gives states raised around the end of Pay time to reach the queue before it is
        // read.
        Thread.Sleep(200);

        Assert.Equal(new[] { PosOperationStatus.WaitingForCard, PosOperationStatus.CardRead, PosOperationStatus.PinEntry, PosOperationStatus.Authorization },
            states.Where(s => s != PosOperationStatus.TransactionNotInProgress));
        Assert.Equal(PosOperationStatus.TransactionNotInProgress, states.Last());
    }

    /// <summary>
    /// After Close, IsInitialized is false and Ping fails. The same terminal can then be reopened
    /// on the same link, and Dispose leaves it uninitialized too.
    /// </summary>
    [Theory]
    [InlineData("ingenico", "3")]
    [InlineData("pax", "3")]
    [InlineData("verifone", "127.0.0.1:2000")]
    public void ClosesAndDisposes(string driver, string link)
    {
        // This terminal is not in a using, because the test calls Dispose itself and then checks
        // its state.
        var terminal = Kiosk.Opened(Kiosk.Driver(driver), link);

        terminal.Close();
        Assert.False(terminal.IsInitialized);
        Assert.False(terminal.Ping());

        Assert.True(Kiosk.Open(terminal, link));
        terminal.Dispose();
        Assert.False(terminal.IsInitialized);
    }
}
