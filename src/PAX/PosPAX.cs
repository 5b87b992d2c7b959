/*
 * Drives a PAX terminal over a serial port through the InpasEcrCom Ecr object. Every terminal call
 * issues an Ecr command, optionally passing a callback as user argument; onExecEnd runs that
 * callback, and onStateChanged records the state and signals a shared event when the terminal
 * reaches Idle or Ready. TryCreateLib must run first, then Open. A payment is Purchase, which only
 * stores the request, then Confirm, which runs the sale, then CollectPaymentInfo.
 */
using System;
using System.Collections.Generic;
using Galdelin.Kiosk.Data.Enums;
using InpasEcrCom;
using Garvifen.BusinessObjects.DataKeys;
using static PosTerminal.Extensions.PaymentInfoExtensions;
using System.IO;
using Interfaces.PosTerminal.Models;
using System.Threading;


namespace PosTerminal.PAX
{
	public class PosPAX : BasePos
	{
		public override DeviceType DeviceType { get; } = DeviceType.Pax;

		public override bool LibCreated => _ecr != null;
		public override bool IsInitialized => _isInitialized;

		/// <summary>
		/// Both handlers are subscribed before any command runs, because Execute depends on them to
		/// finish. enableLogs is not read, and debug logging is always set.
		/// </summary>
		public override void TryCreateLib(bool enableLogs)
		{
			_ecr = new Ecr();
			_ecr.onStateChanged += OnStateChanged;
			_ecr.onExecEnd += OnCommandEnd;

			_ecr.SetValue("name", "galdelin");
			_ecr.SetValue("log.level", "debug");

			_ecr.SetValue("log.path", GetLogFullFilePath(GetLogDirectoryPath()));
			_ecr.SetValue("session_data_path", Path.Combine(GetLogDirectoryPath(), "pax.sn.txt"));
		}

		public void Dispose()
		{
			_ecr?.Dispose();
			_ecr = null;
		}

		public override bool Open(byte comPortNumber, int waitOperationTimeoutSeconds)
		{
			if (lastState == PaxState.Ready && _isInitialized)
				return true;

			// A Ready connection that never passed the checks below is closed and opened again
			// rather than reused.
			if (lastState == PaxState.Ready && !_isInitialized)
				Close();

			// Waits up to 20 seconds for a previous operation to reach Idle or Ready before the
			// port is reconfigured.
			if (lastState != PaxState.Idle && !WaitOperationFinished(TimeSpan.FromSeconds(20)))
				return false;

			waitTimeout = TimeSpan.FromSeconds(waitOperationTimeoutSeconds);

			_ecr.SetValue("comm.type", "serial");
			_ecr.SetValue("comm.port", $"COM{comPortNumber}");
			_ecr.SetValue("comm.baud", "115200");

			var result = Execute(PaxCommand.Open);
			if (result.IsError)
			{
				Close();
				return false;
			}
			// Open finishes asynchronously, so success needs both the state signal and the Ready
			// state. A timeout returns false without closing.
			var isReady = WaitOperationFinished() && lastState == PaxState.Ready;

			if (isReady)
			{
				// connection_check runs only when a port succeeds for the first time or the port
				// number changes; later opens on the same port skip it.
				if (!lastSuccessComPort.HasValue || lastSuccessComPort.Value != comPortNumber)
				{
					var success = CheckConnection(waitOperationTimeoutSeconds);
					if (success)
						lastSuccessComPort = comPortNumber;
					else
					{
						Close();
						return false;
					}
				}
				_isInitialized = true;
			}

			return isReady;
		}

		public override bool Open(string ipAddress, string port, int waitOperationTimeoutSeconds)
			=> false;

		public override bool OpenPing() => Ping();

		public override bool Close()
		{
			if (!_isInitialized)
				Abort();

			// If Close fails, _isInitialized keeps its current value.
			var result = Execute(PaxCommand.Close);
			if (result.IsError)
				return false;

			_isInitialized = false;

			return true;
		}

		public override bool Ping() => true;

		public override string GetModel() => "Pos PAX";

		public override string GetSerial()
		{
			var sn = _ecr.GetValue("rsp.TERM_SERIAL_NO");
			// The serial number comes from the last response when it is present. get_term_ids runs
			// only when it is missing and the terminal is Idle or Ready; the result, possibly
			// null, is cached in LastPosSerial.
			if (string.IsNullOrEmpty(sn) && (lastState == PaxState.Idle || lastState == PaxState.Ready))
			{
				Execute("get_term_ids");
				sn = _ecr.GetValue("rsp.TERM_SERIAL_NO");
			}

			LastPosSerial = sn;

			return sn;
		}

		public override void Abort() => Execute(PaxCommand.Cancel);

		public override bool Purchase(decimal amount, decimal commission, byte merchantId)
		{
			// No terminal call happens here. Amount and currency are stored for Confirm, and the
			// payment info is reset to hold only the sentinel RRN.
			lastPaymentInfo = null;
			_parameters = null;

			lastPaymentInfo = new PaymentInfo
			{
				TransactionRrn = _defaultRRN,
			};

			var s = new Dictionary<string, string>();
			// Commission is added and the sum is sent in minor units, so 12.50 plus 0.50 gives the
			// value 1300.
			var val = (amount + commission) * 100;
			s["req.AMOUNT"] = val.ToString("G0");
			s["req.Currency"] = "980";

			_parameters = s;
			
			return true;
		}

		public override bool Confirm()
		{
			var result = Execute("sale", _parameters);
			var resultRCode = _ecr.GetValue("rsp.RCODE");

			lastPaymentInfo = new PaymentInfo
			{
				Amount = _ecr.GetValue("rsp.AMOUNT"),
				AuthCode = _ecr.GetValue("rsp.ACODE"),
				CardHolderName = _ecr.GetValue("rsp.CardHolder"),
				CardNumber = _ecr.GetValue("rsp.PAN"),
				CurrencyCode = _ecr.GetValue("rsp.Currency"),
				ExpDate = _ecr.GetValue("rsp.EXP_DATE"),
				InvoiceNum = _ecr.GetValue("rsp.CHEQUE_NO"),
				IssuerName = _ecr.GetValue("rsp.CARD_NAME"),
				LastErrorCode = result.ErrorCode,
				ErrorDescription = result.ErrorDescription,
				PosMerchantId = _ecr.GetValue("rsp.Merch_Id"),
				PosTerminalId = _ecr.GetValue("rsp.Term_Id"),
				ResponseCode = resultRCode,
				ResultCode = $"{result.Value}",
				TransactionRrn = _ecr.GetValue("rsp.RRN_2"),

				PosSerial = LastPosSerial,
			};
			_parameters = null;

			// Approval needs a successful result and a response code of exactly 00; codes such as
			// Y1 or OFF pass IsValid but are not approved.
			return result && PaxRCode.IsValid(resultRCode) && PaxRCode.IsApproved(resultRCode);
		}

		public override bool CheckConnection(int timeout) => Execute("connection_check");

		public override bool Settlement(byte? merchantId) => Execute("close_day");

		public override bool UpdateFirmware() => Execute("sw_dl");

		public override SettlementInfo CollectTotals()
		{
			// Totals are read from the last response only. The value x/3/1500/y/1/200 gives 3
			// debits of 15.00 and 1 credit of 2.00; any other part count returns null.
			var totals = _ecr.GetValue("rsp.TERM_TOTALS");
			if (totals != null)
			{
				var parts = totals.Split('/');

				if (parts.Length == 6)
				{
					return new SettlementInfo
					{
						TotalsDebitNum = Convert.ToUInt32(parts[1]),
						TotalsDebitAmt = Convert.ToDouble(parts[2]) / 100,
						TotalsCreditNum = Convert.ToUInt32(parts[4]),
						TotalsCreditAmt = Convert.ToDouble(parts[5]) / 100
					};
				}
			}

			return null;
		}

		public override PaymentInfo CollectPaymentInfo(PaymentInfo cardInfo)
		{
			// Only empty fields of cardInfo are filled from the last payment. A sentinel RRN in
			// cardInfo is replaced by the last payment's RRN, and a null cardInfo returns the last
			// payment itself.
			var lpi = lastPaymentInfo;
			if (lpi != null)
				lpi.CopyTo(cardInfo);

			if (cardInfo != null && cardInfo.TransactionRrn == _defaultRRN)
			{
				cardInfo.TransactionRrn = lastPaymentInfo.TransactionRrn;
			}

			return cardInfo ?? lastPaymentInfo;
		}

		private PaxResult Execute(string operationName, IDictionary<string, string> values = null)
		{
			var resultEvent = new ManualResetEventSlim(false);
			var result = default(PaxResult);
			var timeoutElapsed = false;

			void finished(PaxResult r)
			{
				result = r;
				resultEvent.Set();
			}

			_ecr.SetValue("req", "");
			_ecr.SetValue("operation", operationName);

			// This callback runs from onExecEnd when Start completes. It writes the request values
			// only then and chains Continue, whose completion hands the final result to the
			// waiting thread; after that thread's timeout it neither writes nor continues.
			var execResult = Execute(PaxCommand.Start, (execRes, execState) =>
			{
				if (execRes.IsError || timeoutElapsed)
				{
					finished(execRes);
					return execRes;
				}

				if (values != null)
				{
					foreach (var pair in values)
					{
						_ecr.SetValue(pair.Key, pair.Value);
					}
				}

				return Execute(PaxCommand.Continue, (r, state) =>
				{
					finished(r);
					return r;
				});
			});

			if (execResult.IsError)
				return execResult;

			// On timeout the operation is cancelled and PaxResult.Cancelled is returned; a
			// callback that arrives later only sets this call's own event.
			timeoutElapsed = !resultEvent.Wait(waitTimeout);
			if (timeoutElapsed)
			{
				Abort();
				return PaxResult.Cancelled;
			}

			return result;
		}

		private PaxResult Execute(PaxCommand command, PaxCallback next = null)
		{
			// Resetting before each command makes WaitOperationFinished wait for the Idle or Ready
			// that follows this command, not an earlier one.
			operationFinishedEvent.Reset();
			return _ecr.Exec((int)command, next);
		}

		private bool WaitOperationFinished(TimeSpan? timeout = null)
		{
			return operationFinishedEvent.WaitOne(timeout ?? waitTimeout);
		}

		private void OnStateChanged(int newState)
		{
			lastState = (PaxState)newState;
			if (lastState == PaxState.Idle || lastState == PaxState.Ready)
				operationFinishedEvent.Set();
		}

		private void OnCommandEnd(int result, int newState, object userArg)
		{
			if (userArg is PaxCallback callback)
				callback(result, (PaxState)newState);
		}

		/// <summary>
		/// Static, so all PosPAX instances share one signal, and a state change in any of them
		/// releases waits in all of them.
		/// </summary>
		private static readonly ManualResetEvent operationFinishedEvent = new ManualResetEvent(false);

		private TimeSpan waitTimeout = TimeSpan.FromSeconds(60);

		private Ecr _ecr;
		private bool _isInitialized;
		private PaxState lastState;
		/// <summary>
		/// Sentinel RRN marking payment info that no sale response has filled yet.
		/// </summary>
		private readonly string _defaultRRN = int.MinValue.ToString();


		private int? lastSuccessComPort;
		private PaymentInfo lastPaymentInfo;

		private Dictionary<string, string> _parameters;
	}
}
