/*
 * What the card terminal offers the kiosk: opening the link, the two-step card payment, aborting
 * it, and the terminal's day and connection checks.
 */
using System;
using Galdelin.Kiosk.Data.BusinessObjects;
using Interfaces.Device;
using Interfaces.PosTerminal.Events;
using Interfaces.PosTerminal.Models;

namespace Interfaces.PosTerminal;

public interface IPosTerminal : IDevice
{
    event EventHandler<PaymentStateEventArgs> PaymentStateChanged;

    bool IsBusy { get; }

    bool Open(byte comPortNumber, bool needPing = false);

    bool Open(string ipAddress, string port, bool needPing = false);

    void SetPaymentOperation();

    void UnsetPaymentOperation();

    PaymentOperationResult Purchase(decimal sum, decimal commissionSum, byte merchantId);

    PaymentOperationResult Confirm(PaymentInfo paymentInfo);

    void Abort();

    bool CheckConnection(int timeout);

    bool Settlement(byte? merchantId);

    bool UpdateFirmware();
}
