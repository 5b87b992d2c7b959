/*
 * The Verifone terminal's status texts and the payment states they stand for, and what an abort
 * and Close leave on a COM port.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Interfaces.PosTerminal.Enums;
using Xunit;

namespace PosTerminal.Tests;

/// <summary>
/// These Verifone checks use COM port 3 only.
/// </summary>
public class VerifoneTests
{
    /// <summary>
    /// The texts map to the states in the order ReportsPaymentStates expects, and the last text
    /// maps to TransactionNotInProgress.
    /// </summary>
    [Theory]
    [InlineData("ВСТАВТЕ КАРТКУ", PosOperationStatus.WaitingForCard)]
    [InlineData("КАРТКУ ПРОЧИТАНО", PosOperationStatus.CardRead)]
    [InlineData("ВВЕДІТЬ ПІН", PosOperationStatus.PinEntry)]
    [InlineData("АВТОРИЗАЦІЯ", PosOperationStatus.Authorization)]
    [InlineData("СХВАЛЕНО", PosOperationStatus.TransactionNotInProgress)]
    public void MapsStatusTextToState(string text, PosOperationStatus state)
    {
        Assert.Equal(state, VerifoneTextStatusDictionary.GetState(text));
    }

    /// <summary>
    /// After an aborted, unconfirmed Purchase and the 2 s release, Ping must answer within 10 s.
    /// After Close, the driver itself no longer answers Ping.
    /// </summary>
    [Fact]
    public void AbortWithoutConfirmFreesThePingAndCloseShutsTheComPort()
    {
        var driver = Kiosk.Driver("verifone");
        using var terminal = Kiosk.Opened(driver, "3");
        Assert.True(terminal.Purchase(12.50m, 0.50m, 1).IsSuccess);
        terminal.Abort();
        Thread.Sleep(2100);

        var ping = Stopwatch.StartNew();
        Assert.True(terminal.Ping());
        Assert.True(ping.Elapsed < TimeSpan.FromSeconds(10));

        terminal.Close();
        Assert.False(driver.Ping());
    }
}
