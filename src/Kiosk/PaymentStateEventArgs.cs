/*
 * Carries the terminal's new state to PaymentStateChanged listeners.
 */
using System;
using Interfaces.PosTerminal.Enums;

namespace Interfaces.PosTerminal.Events;

public class PaymentStateEventArgs : EventArgs
{
    public PaymentStateEventArgs(PosOperationStatus state)
    {
        State = state;
    }

    public PosOperationStatus State { get; }
}
