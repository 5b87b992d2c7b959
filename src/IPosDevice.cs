/*
 * Defines the contract the kiosk uses to drive a card terminal: creating the library, connecting
 * over a serial port or IP, purchasing, closing the day, updating firmware, and reading totals,
 * the serial number and payment details. Callers create the library first, open a connection next,
 * and only then run operations. A purchase is split in two: Purchase sets the amount, then Confirm
 * performs the card payment, after which CollectPaymentInfo returns the details. Outcomes are
 * reported as bool, with details left in the returned models or null when none are available.
 */
using System;
using Interfaces.PosTerminal.Events;
using Interfaces.PosTerminal.Models;
using Galdelin.Kiosk.Data.Enums;

namespace PosTerminal
{
    /// <summary>
    /// Implementations may leave some members without real effect. The PAX driver always returns
    /// false from the IP Open overload and always true from Ping, so its OpenPing is always true.
    /// It also ignores the merchant id in Purchase and Settlement and the timeout argument of
    /// CheckConnection, relying instead on the timeout given to Open. Its CollectTotals reads only
    /// what the last terminal response holds, so it is meaningful after Settlement.
    /// </summary>
    public interface IPosDevice
    {
        /// <summary>
        /// Was the library COM-object initialized?
        /// </summary>
        bool LibCreated { get; }

        /// <summary>
        /// Is established connection with POS?
        /// </summary>
        bool IsInitialized { get; }

        /// <summary>
        /// Identifies which terminal driver an instance is; the PAX driver returns the fixed value
        /// DeviceType.Pax.
        /// </summary>
        DeviceType DeviceType { get; }

        /// <summary>
        /// Create and init POS-terminal library
        /// </summary>
        /// <param name="enableLogs">Should COM-object logs be enabled</param>
        void TryCreateLib(bool enableLogs);

        /// <summary>
        /// Establish USB-connection with POS
        /// </summary>
        /// <param name="comPortNumber">Number of COM-port</param>
        /// <param name="waitOperationTimeoutSeconds">Number of seconds in which the POS shoud getting connection</param>
        bool Open(byte comPortNumber, int waitOperationTimeoutSeconds);

        /// <summary>
        /// Establish IP-connection with POS
        /// </summary>
        /// <param name="ipAddress">IP address of POS</param>
        /// <param name="port">POS's port</param>
        /// <param name="waitOperationTimeoutSeconds">Number of seconds in which the POS shoud getting connection</param>
        bool Open(string ipAddress, string port, int waitOperationTimeoutSeconds);

        /// <summary>
        /// Check if POS was shutted down. If so, then try to pick up connection.
        /// </summary>
        bool OpenPing();

        /// <summary>
        /// Close USB-connection with POS
        /// </summary>
        bool Close();

        /// <summary>
        /// Does the POS alive answer?
        /// </summary>
        /// <returns>YES of NO</returns> 
        bool Ping();

        /// <summary>
        /// Get POS's model in string.
        /// </summary>
        string GetModel();
        
        /// <summary>
        /// Gets serial number of POS.
        /// </summary>
        /// <returns>String with serial number or NULL</returns>
        string GetSerial();

        /// <summary>
        /// Cancel current operation
        /// </summary>
        void Abort();

        /// <summary>
        /// Start payment process. Allows to set a transaction amount.
        /// </summary>
        /// <param name="sum">Amount of money to charge</param> 
        /// <param name="commissionSum">Commission amount</param>
        /// <param name="merchantId">Merchant Id</param>
        bool Purchase(decimal sum, decimal commissionSum, byte merchantId);

        /// <summary>
        /// Starts payment process.
        /// Card reading process and the code check are started. 
        /// Pin-pad becomes blocked.
        /// </summary>
        /// <returns>Is operation finished successfully</returns>
        bool Confirm();

        /// <summary>
        /// Check terminal for connection
        /// </summary>
        /// <param name="timeout">Time in seconds before stop</param>
        bool CheckConnection(int timeout);

        /// <summary>
        /// Start terminal settlement 
        /// </summary>
        /// <param name="merchantId">Merchant Id</param>
        bool Settlement(byte? merchantId);

        /// <summary>
        /// Updates terminal's firmware
        /// </summary>
        /// <returns>Success status</returns>
        bool UpdateFirmware();

        /// <summary>
        /// Collect terminal totals
        /// </summary>
        /// <returns>Terminal totals or NULL</returns>
        SettlementInfo CollectTotals();
        
        /// <summary>
        /// Collect payment information.
        /// Should be called after <see cref="Confirm()"/> method operation finished successfully.
        /// </summary>
        /// <returns>Payment information like payment sum, RRN and etc.</returns>
        PaymentInfo CollectPaymentInfo(PaymentInfo cardInfo);

        /// <summary>
        /// Notify if some user/card action is expected during Confirm() operation.
        /// Confirm() method performs [acquire] reconciliation that requires User action such as card pass.
        /// Therefore you can subscribe to this event and update your GUI window accordingly...
        /// </summary>
        event EventHandler<PaymentStateEventArgs> PaymentStateChanged;
    }
}
