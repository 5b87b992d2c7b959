/*
 * Controls a card terminal through a late-bound library object, running each request through
 * ExecuteCommand, which serialises commands behind a shared gate and, on a network link, reopens
 * the connection before each one. Requests are asynchronous: a command is sent, then WaitResponse
 * blocks on ResponseEvent until the transaction-complete handler stores the code in AuthCode and
 * signals it, or a timeout passes. A purchase keeps PurchasePending reset until Confirm, a failure
 * or Abort releases it, so ping and serial queries wait behind it. Status text from the terminal
 * is re-decoded, mapped to an operation state and raised as an event.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Interfaces.PosTerminal.Enums;
using Interfaces.PosTerminal.Events;
using Interfaces.PosTerminal.Models;
using Garvifen.BusinessObjects.DataKeys;
using Galdelin.Kiosk.Data.Enums;

namespace PosTerminal
{
    /// <summary>
    /// Terminal driver built on BasePos; the serial path opens the port directly, while the network
    /// path only stores the address and opens a fresh connection per command.
    /// </summary>
    public class PosVerifone : BasePos
    {
        private string _ipAddress;
        private string _port;
        private bool _tcpConnectionUsed;
        private int _waitOperationTimeoutSeconds;
        private bool _isInitialized;
        /// <summary>
        /// Set while an abort is being sent so that LibOnOnTrxComplete drops the next completion
        /// instead of treating it as a result.
        /// </summary>
        private volatile bool _abortCalled;
        private static readonly object StatusLocker = new object();
        private static readonly object ResponseLocker = new object();
        /// <summary>
        /// Static, so every instance shares it: reset before a command is sent, set by the
        /// completion handler or by WaitResponse on timeout.
        /// </summary>
        private static readonly ManualResetEvent ResponseEvent = new ManualResetEvent(false);
        /// <summary>
        /// Signalled means no purchase is in progress; Purchase resets it and Confirm, a failed
        /// purchase or Abort sets it again.
        /// </summary>
        private static readonly ManualResetEvent PurchasePending = new ManualResetEvent(true);
        private uint _authCode;
        private string _statusMessage;
        private dynamic _lib;
        private const string LibTypeName = "VerifoneEcrLib.VerifoneEcr, Stubs";
        private const int OpenCloseTimeoutMilliseconds = 50;

        private const int CommandTimeoutMilliseconds = 30000;
        /// <summary>
        /// Static gate that lets one ExecuteCommand run at a time; it starts open.
        /// </summary>
        private static readonly ManualResetEvent _operationLocker = new ManualResetEvent(true);
        private volatile PosOperationStatus _currentState;
        private const byte OkResult = 0;
        private volatile bool _isOpen;

        static PosVerifone() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        public override bool IsInitialized => _isInitialized;

        public override DeviceType DeviceType => DeviceType.POS_VERIFONE;

        public override bool LibCreated => _lib != null;

        public uint AuthCode
        {
            get
            {
                lock (ResponseLocker)
                {
                    return _authCode;
                }
            }
            set
            {
                lock (ResponseLocker)
                {
                    _authCode = value;
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool worker while the caller blocks on mre until it finishes; it
        /// returns at once when the library object already exists, otherwise creates it from its
        /// type name and subscribes the two handlers, then turns logging on when asked; errors are
        /// logged, not thrown.
        /// </summary>
        public override void TryCreateLib(bool enableLogs)
        {
            var mre = new ManualResetEvent(false);
            ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    if (LibCreated)
                        return;

                    _lib = Activator.CreateInstance(Type.GetType(LibTypeName, true));
                    _lib.OnTrxComplete += new Action<uint>(LibOnOnTrxComplete);
                    _lib.OnMsgReceived += new Action<string>(LibOnOnMsgReceived);

                    if (!enableLogs)
                        return;


                    _lib.LoggingON();
                    _lib.PathToLogging(GetLogDirectoryPath());
                }
                catch (Exception e)
                {
                    Logger.LogError(e, e.Message);
                }
                finally
                {
                    mre.Set();
                }
            });
            mre.WaitOne();
        }

        /// <summary>
        /// Serial open: stores the response timeout and opens the port, but leaves _isInitialized
        /// false until OpenPing succeeds.
        /// </summary>
        public override bool Open(byte comPortNumber, int waitOperationTimeoutSeconds)
        {
            if (_isInitialized)
                return true;

            _waitOperationTimeoutSeconds = waitOperationTimeoutSeconds;

            try
            {
                _lib.PosOpen(comPortNumber);
                _tcpConnectionUsed = false;
                _isOpen = true;

                return true;
            }
            catch (Exception e)
            {
                Logger.LogError(e, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Network open: the port must parse as a short, so "8080" is accepted and "70000" is
        /// rejected for exceeding 32767; the address is stored and a ping decides _isInitialized.
        /// </summary>
        public override bool Open(string ipAddress, string port, int waitOperationTimeoutSeconds)
        {
            if (_isInitialized)
                return true;

            _waitOperationTimeoutSeconds = waitOperationTimeoutSeconds;

            try
            {
                if (short.TryParse(port, out _)
                    && !string.IsNullOrEmpty(ipAddress))
                {
                    _ipAddress = ipAddress;
                    _port = port;
                    _tcpConnectionUsed = true;

                    return PingInternal();
                }

                return false;
            }
            catch (Exception e)
            {
                Logger.LogError(e, e.Message);
                return false;
            }
        }

        /// <summary>
        /// On a network link the ping already ran in Open, so the stored state is returned without
        /// pinging again.
        /// </summary>
        public override bool OpenPing()
        {
            if (!_tcpConnectionUsed)
                _isInitialized = Ping();

            return IsInitialized;
        }

        public override bool Close()
        {
            CloseInternal();

            _isInitialized = false;

            return true;
        }

        /// <summary>
        /// On a network link this reports the cached state rather than contacting the terminal.
        /// </summary>
        public override bool Ping()
        {
            if (!_tcpConnectionUsed)
                return PingInternal();

            return IsInitialized;
        }

        private bool PingInternal()
        {
            // Gives a running purchase up to PayOperationTimeout to finish before the ping is
            // sent.
            PurchasePending.WaitOne(PayOperationTimeout);

            _isInitialized = ExecuteCommand(() =>
            {
                ResponseEvent.Reset();

                _lib.PosPing();

                // Ping waits 10 seconds, not the configured operation timeout.
                if (!WaitResponse(out var authCode, 10))
                    return false;

                return authCode == OkResult;
            });

            return _isInitialized;
        }

        public override string GetModel()
        {
            return "POS Verifone";
        }

        /// <summary>
        /// The serial is cached in LastPosSerial after the first query; on an exception the cached
        /// value, possibly empty, is returned.
        /// </summary>
        public override string GetSerial()
        {
            try
            {
                if (!string.IsNullOrEmpty(LastPosSerial))
                    return LastPosSerial;
                
                // Waits without limit until no purchase is in progress.
                PurchasePending.WaitOne();

                var resp = ExecuteCommand(() => _lib.PosGetInfo());

                LastPosSerial = resp;

                return resp;
            }
            catch (Exception e)
            {
                Logger.LogError(e, e.Message);
            }

            return LastPosSerial;
        }

        public override void Abort()
        {
            try
            {
                // A zero-timeout check: if PurchasePending is already signalled no purchase is
                // running.
                if (PurchasePending.WaitOne(0))
                {
                    Logger.LogInformation("Nothing to abort. No purchase performing");
                    return;
                }


                // Opens the gate held by the purchase command, which is still blocked in
                // WaitResponse, so the abort can be sent without waiting for it.
                _operationLocker.Set();

                // Reopens the connection only if it is not currently open, and leaves it open.
                ExecuteCommand(() =>
                {
                    _abortCalled = true;

                    _lib.PosAbortTrx();

                    return true;
                },
                !_isOpen,
                false);

                PurchasePending.Set();
            }
            catch (COMException e)
            {
                Logger.LogError(e, e.Message);
            }
            finally
            {
                _abortCalled = false;
            }
        }

        /// <summary>
        /// On success PurchasePending stays reset until Confirm runs; any failure or exception sets
        /// it here.
        /// </summary>
        public override bool Purchase(decimal sum, decimal commissionSum, byte merchantId)
        {
            PurchasePending.Reset();

            ResponseEvent.Reset();

            bool result = false;
            try
            {
                // Merchant 1 is sent as 0 and any other id unchanged, so 1 becomes 0 and 2 stays
                // 2.
                byte merchant = merchantId == 1 ? (byte)0 : merchantId;

                result = ExecuteCommand(() =>
                {
                    // The amount sent is sum plus commission as a double, e.g. 100.50 + 2.00 gives
                    // 102.5.
                    _lib.PosPurchaseMer((double)(sum + commissionSum), 0, merchant);

                    if (!WaitResponse(out var authCode))
                        return false;

                    return authCode == OkResult;
                });
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Помилка під час Purchase!");
                result = false;
            }
            finally
            {
                if (!result)
                    PurchasePending.Set();
            }
            return result;
        }

        /// <summary>
        /// Reuses the connection opened for the purchase instead of reconnecting, and always
        /// releases PurchasePending afterwards.
        /// </summary>
        public override bool Confirm()
        {
            try
            {
                return ExecuteCommand(() =>
                {
                    ResponseEvent.Reset();

                    _lib.PosConfirm();

                    if (!WaitResponse(out var authCode))
                        return false;

                    return authCode == OkResult;
                }, false);
            }
            finally
            {
                PurchasePending.Set();
            }
        }

        /// <summary>
        /// Succeeds only if a response arrives within timeout seconds and the latest status text
        /// contains the expected approval marker.
        /// </summary>
        public override bool CheckConnection(int timeout)
        {
            ResponseEvent.Reset();
            return ExecuteCommand(() =>
            {
                _lib.PosEchoTest();

                return WaitResponse(out _, timeout)
                    && _statusMessage.Contains("СХВАЛЕНО");
            });
        }

        /// <summary>
        /// Settles one merchant when an id is given, otherwise all; the result is true whenever a
        /// response arrives in time, whatever its code.
        /// </summary>
        public override bool Settlement(byte? merchantId)
        {
            ResponseEvent.Reset();
            var result = ExecuteCommand(() =>
            {
                if (merchantId != null)
                    _lib.PosSettleReportedMer(merchantId.Value);
                else
                    _lib.PosSettleReported();

                if (!WaitResponse(out var authCode))
                    return false;

                CollectTotals();

                return true;
            });

            return result;
        }

        /// <summary>
        /// Builds a record from the library's last-transaction properties; when cardInfo is given,
        /// only its empty keys are filled, so its own values win. For example, a card number
        /// already set is kept while an empty approval code is taken from the terminal.
        /// </summary>
        public override PaymentInfo CollectPaymentInfo(PaymentInfo cardInfo)
        {
            PaymentInfo paymentInfo = new PaymentInfo()
            {
                CardHolderName = _lib.CardName,
                CardNumber = _lib.TrxPANp,
                TransactionRrn = _lib.TrxRRNp,
                Amount = _lib.LastTrxAmount.ToString(CultureInfo.InvariantCulture),
                AuthCode = _lib.ApprovalCode,
                CurrencyCode = _lib.CurrencyCode.ToString(),
                ExpDate = $"{_lib.CardExpireMonth}/{_lib.CardExpireYear}",
                InvoiceNum = _lib.InvoceNumber.ToString(),
                IssuerName = _lib.IssuerName,
                PosTerminalId = _lib.TerminalID,
                PosMerchantId = _lib.MerchantId
            };
            // The response code is the last completion code from the handler, not a library
            // property.
            paymentInfo.ResponseCode = AuthCode.ToString();
            paymentInfo.PosSerial = LastPosSerial;

            if (cardInfo == null)
                return paymentInfo;

            foreach (string key in PosDataKeys.PaymentInfoKeys)
            {
                string val = cardInfo.Value(key);

                if (string.IsNullOrEmpty(val))
                {
                    string newVal = paymentInfo.Value(key);

                    if (!string.IsNullOrEmpty(newVal))
                    {
                        cardInfo.SetValue(key, newVal);
                    }
                }
            }

            return cardInfo;
        }

        /// <summary>
        /// Reads the library's count and amount properties into a SettlementInfo; if any read
        /// throws, an empty SettlementInfo is returned instead.
        /// </summary>
        public override SettlementInfo CollectTotals()
        {
            SettlementInfo settlementInfo;
            try
            {
                settlementInfo = new SettlementInfo
                {
                    TotalsDebitAmt = _lib.LastTrxAmount,
                    TotalsDebitNum = _lib.SalesCount,
                    TotalsCreditNum = _lib.TotalTrxCount,
                    TotalsCreditAmt = _lib.LastTrxTotalAmount,
                    TotalsCancelledAmt = _lib.LastTrxAddAmount,
                    TotalsCancelledNum = _lib.RefundsCount
                };
            }
            catch (Exception e)
            {
                Logger.LogError(e, e.Message);
                settlementInfo = new SettlementInfo();
            }

            return settlementInfo;
        }

        public override bool UpdateFirmware()
        {
            return false;
        }

        /// <summary>
        /// Configures the network address and transport before opening, then pauses 50 ms so the
        /// link settles.
        /// </summary>
        private bool OpenInternal()
        {
            try
            {
                if (_isOpen)
                    return true;

                if (short.TryParse(_port, out var port)
                    && !string.IsNullOrEmpty(_ipAddress))
                {
                    _lib.PosIP = _ipAddress;
                    _lib.PosPort = (ushort)port;
                    _lib.TransportType = 2; //TCP
                    _lib.PosOpen(0); //Open POS

                    Thread.Sleep(OpenCloseTimeoutMilliseconds);

                    _tcpConnectionUsed = true;
                    _isOpen = true;

                    return true;
                }

                return false;
            }
            catch (Exception e)
            {
                Logger.LogError(e, e.Message);
                return false;
            }
        }


        /// <summary>
        /// The 50 ms pause runs even when closing fails; on failure _isOpen stays true and false is
        /// returned.
        /// </summary>
        private bool CloseInternal()
        {
            if (!_isOpen)
                return true;

            try
            {
                _lib.PosClose();
                _isOpen = false;

                return true;
            }
            catch (Exception e)
            {
                Logger.LogError(e, e.Message);
            }
            finally
            {
                Thread.Sleep(OpenCloseTimeoutMilliseconds);
            }

            return false;
        }

        /// <summary>
        /// Network only: closes and reopens so each command starts on a fresh connection.
        /// </summary>
        private void Reconnect()
        {
            if (!_tcpConnectionUsed)
                return;

            CloseInternal();
            OpenInternal();
        }

        /// <summary>
        /// Waits until the gate is set or 30 seconds pass, then closes it for the duration of the
        /// command; exceptions are logged and rethrown, and the gate is always reopened in finally.
        /// </summary>
        private T ExecuteCommand<T>(Func<T> command, bool needOpenConnection = true, bool needCloseConnection = false)
        {
            _operationLocker.WaitOne(CommandTimeoutMilliseconds);

            try
            {
                _operationLocker.Reset();

                if (_tcpConnectionUsed & needOpenConnection)
                    Reconnect();

                return command != null ? command() : default(T);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, ex.Message);
                throw;
            }
            finally
            {
                if (_tcpConnectionUsed & needCloseConnection)
                    CloseInternal();

                _operationLocker.Set();
            }
        }

        private bool WaitResponse(out uint authCode, int? timeoutSec = null)
        {
            // A null timeout falls back to the value given to Open, e.g. 60 seconds.
            timeoutSec ??= _waitOperationTimeoutSeconds;

            if (ResponseEvent.WaitOne(TimeSpan.FromSeconds(timeoutSec.Value)))
            {
                authCode = AuthCode;
                return true;
            }

            // On timeout a zero AuthCode is replaced by CustomFailedAuthCode so callers never see
            // the OK value.
            authCode = AuthCode == 0 ? CustomFailedAuthCode : AuthCode;

            // Leaves the event signalled after a timeout; Ping, Purchase, Confirm, the echo test
            // and settlement reset it before sending their command.
            ResponseEvent.Set();

            Logger.LogInformation($"Timeout {timeoutSec} occured");

            return false;
        }

        private const uint CustomFailedAuthCode = 50020;

        /// <summary>
        /// Completion handler: stores the code under ResponseLocker and wakes WaitResponse, unless
        /// an abort is pending, in which case this one completion is dropped and the flag cleared.
        /// </summary>
        private void LibOnOnTrxComplete(uint authCode)
        {
            if (_abortCalled)
            {
                _abortCalled = false;

                return;
            }

            Logger.LogInformation($"LibOnOnTrxComplete authCode = {authCode}");

            AuthCode = authCode;

            ResponseEvent.Set();
        }

        /// <summary>
        /// Re-decodes the text, then skips duplicates with a quick unlocked check and a second
        /// check under StatusLocker, so each new message updates the state and raises the event
        /// once.
        /// </summary>
        private void LibOnOnMsgReceived(string statusMessage)
        {
            string newStatusMessage = ChangeEncoding(statusMessage, Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.ANSICodePage), Encoding.GetEncoding("windows-1251"));

            if (_statusMessage == newStatusMessage)
                return;

            lock (StatusLocker)
            {
                if (newStatusMessage == _statusMessage)
                    return;

                _statusMessage = newStatusMessage;
                _currentState = GetState(_statusMessage);

                OnPaymentStateChanged(new PaymentStateEventArgs(_currentState));
            }

            Logger.LogInformation("statusMessage = " + newStatusMessage);
        }

        private static PosOperationStatus GetState(string statusMessage)
        {
            return VerifoneTextStatusDictionary.GetState(statusMessage);
        }

        /// <summary>
        /// Turns the string into bytes with the source encoding and reads those bytes back with the
        /// target encoding, so text decoded with the wrong code page is read as windows-1251.
        /// </summary>
        private static string ChangeEncoding(string text, Encoding sourceEncoding, Encoding targetEncoding)
        {
            byte[] sourceBytes = sourceEncoding.GetBytes(text);

            return targetEncoding.GetString(sourceBytes);
        }
    }
}
