/*
 * The Verifone terminal's status texts and the payment states they stand for.
 */
using Interfaces.PosTerminal.Enums;
using Xunit;

namespace PosTerminal.Tests;

public class VerifoneTests
{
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
}
