/*
 * Outcome of a payment step: success, and either an error code (when the terminal was not reached)
 * or the payment's details.
 */
using Interfaces.PosTerminal.Models;

namespace Galdelin.Kiosk.Data.BusinessObjects;

public class PaymentOperationResult
{
    public PaymentOperationResult(bool isSuccess, int errorCode)
    {
        IsSuccess = isSuccess;
        ErrorCode = errorCode;
    }

    public PaymentOperationResult(bool isSuccess, PaymentInfo paymentInfo)
    {
        IsSuccess = isSuccess;
        PaymentInfo = paymentInfo;
    }

    public bool IsSuccess { get; }

    public int ErrorCode { get; }

    public PaymentInfo PaymentInfo { get; }
}
