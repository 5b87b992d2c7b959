/*
 * The Verifone terminal's status texts, as it shows them, and the payment state each one means.
 */
using System.Collections.Generic;
using Interfaces.PosTerminal.Enums;

namespace PosTerminal;

public static class VerifoneTextStatusDictionary
{
    private static readonly Dictionary<string, PosOperationStatus> States = new()
    {
        ["ВСТАВТЕ КАРТКУ"] = PosOperationStatus.WaitingForCard,
        ["КАРТКУ ПРОЧИТАНО"] = PosOperationStatus.CardRead,
        ["ВВЕДІТЬ ПІН"] = PosOperationStatus.PinEntry,
        ["АВТОРИЗАЦІЯ"] = PosOperationStatus.Authorization
    };

    /// <summary>
    /// Any text the dictionary does not hold, such as an approval or an error, means no payment
    /// is in progress.
    /// </summary>
    public static PosOperationStatus GetState(string statusMessage)
    {
        return States.TryGetValue(statusMessage, out var state) ? state : PosOperationStatus.TransactionNotInProgress;
    }
}
