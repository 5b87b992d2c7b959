/*
 * What the PAX jobs rest on: the terminal's result and response codes in the payment's details,
 * the sentinel RRN that Confirm replaces, an abort between Purchase and Confirm, and PaxResult's
 * and PaxRCode's rules.
 */
using System.Threading;
using PosTerminal.PAX;
using Xunit;

namespace PosTerminal.Tests;

/// <summary>
/// Every PAX check runs over COM port 3. Kiosk.Driver waits 200 ms before each new PosPAX, because
/// PosPAX instances share one state event.
/// </summary>
public class PaxTests
{
    [Fact]
    public void ConfirmReplacesPurchasesSentinelRrn()
    {
        using var terminal = Kiosk.Opened(Kiosk.Driver("pax"), "3");

        // Purchase alone puts int.MinValue, as text, in TransactionRrn. Only Confirm fills in a
        // 12-digit RRN and response code "00".
        var purchase = terminal.Purchase(12.50m, 0.50m, 1);
        Assert.Equal(int.MinValue.ToString(), purchase.PaymentInfo.TransactionRrn);

        var confirm = terminal.Confirm(purchase.PaymentInfo);
        Assert.True(confirm.IsSuccess);
        Assert.Equal("00", confirm.PaymentInfo.ResponseCode);
        Assert.Matches("^[0-9]{12}$", confirm.PaymentInfo.TransactionRrn);
    }

    /// <summary>
    /// Kiosk.Pay gets sum minus 0.50, so its two amounts add up to the row's sum. A sum of 0 is
    /// declined with response code "13" and no error code. A sum of 12.345 fails with InvalidValue
    /// and no response code.
    /// </summary>
    [Theory]
    [InlineData(0, "13", null, null)]
    [InlineData(12.345, null, "E:0001:0007", "Main: InvalidValue (E:0001:0007)")]
    public void RefusedPaymentCarriesTheTerminalsCodes(decimal sum, string responseCode, string errorCode, string description)
    {
        using var terminal = Kiosk.Opened(Kiosk.Driver("pax"), "3");

        var payment = Kiosk.Pay(terminal, sum - 0.50m);

        Assert.False(payment.IsSuccess);
        Assert.Equal(responseCode, payment.PaymentInfo.ResponseCode);
        Assert.Equal(errorCode, payment.PaymentInfo.LastErrorCode);
        Assert.Equal(description, payment.PaymentInfo.ErrorDescription);
    }

    /// <summary>
    /// Here the PAX Confirm is tried only after the abort's 2 s release has passed. It still fails,
    /// and the payment is not counted.
    /// </summary>
    [Fact]
    public void AbortedPaymentIsNotConfirmedOnceTheAbortReleasesIt()
    {
        var driver = Kiosk.Driver("pax");
        using var terminal = Kiosk.Opened(driver, "3");
        var purchase = terminal.Purchase(12.50m, 0.50m, 1);

        terminal.Abort();
        Thread.Sleep(2100);

        Assert.False(terminal.Confirm(purchase.PaymentInfo).IsSuccess);
        Assert.True(terminal.Settlement(null));
        Assert.Equal(0u, driver.CollectTotals().TotalsDebitNum);
    }

    /// <summary>
    /// A non-negative value converts to true with no code. A negative value gives an "E:group:code"
    /// code and text of the form "Group: Name (code)". An unlisted code in a known group reads
    /// "Unknown Error". An unknown group shows its number with "Unknown error", and group 0 leaves
    /// the prefix empty.
    /// </summary>
    [Theory]
    [InlineData(0, null, null)]
    [InlineData(-2147155964, "E:0005:0004", "Comm: UserCancel (E:0005:0004)")]
    [InlineData(-2147090427, "E:0006:0005", "CommSerial: OpenError (E:0006:0005)")]
    [InlineData(-2147418099, "E:0001:000D", "Main: Unknown Error (E:0001:000D)")]
    [InlineData(-2147024894, "E:0007:0002", "7: Unknown error (E:0007:0002)")]
    [InlineData(-2147483647, "E:0000:0001", " (E:0000:0001)")]
    public void ResultGivesErrorCodeAndDescription(int value, string errorCode, string description)
    {
        // PaxResult converts implicitly from int and converts to bool through a cast.
        PaxResult result = value;

        Assert.Equal(value >= 0, (bool)result);
        Assert.Equal(errorCode, result.ErrorCode);
        Assert.Equal(description, result.ErrorDescription);
    }

    /// <summary>
    /// Validity and approval are separate checks. "0", "05", "y1" and "OFF" are valid but not
    /// approved, only "00" is approved, and "XX" is neither.
    /// </summary>
    [Theory]
    [InlineData("00", true, true)]
    [InlineData("0", true, false)]
    [InlineData("05", true, false)]
    [InlineData("y1", true, false)]
    [InlineData("OFF", true, false)]
    [InlineData("XX", false, false)]
    public void ResponseCodeIsValidAndApproved(string code, bool valid, bool approved)
    {
        Assert.Equal(valid, PaxRCode.IsValid(code));
        Assert.Equal(approved, PaxRCode.IsApproved(code));
    }
}
