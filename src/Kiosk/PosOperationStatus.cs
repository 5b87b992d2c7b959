/*
 * What the terminal is doing during a card payment. The numbers are the status codes that the
 * Ingenico library reports in LastStatMsgCode, which has the same type (int).
 */
namespace Interfaces.PosTerminal.Enums;

public enum PosOperationStatus
{
    TransactionNotInProgress = 0,
    WaitingForCard = 1,
    CardRead = 2,
    PinEntry = 3,
    Authorization = 4
}
