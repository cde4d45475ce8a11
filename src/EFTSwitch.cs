/*
 * Drives a payment terminal over a JSON message protocol for purchase, cashback, refund, void and
 * last-transaction lookups, and turns its replies into domain TransactionResponse objects with
 * formatted receipt lines. Each operation first confirms the accessory link (one reconnect
 * attempt) and asks the terminal for its properties to learn its currency, validates the request
 * against that currency, serializes an init_transaction message and sends it through the
 * management object's Dal with IsLastMessageAndHandleEvents as the per-message callback. That
 * callback forwards device event texts to ProgressUpdate and decides which incoming message ends
 * the exchange. The cancelState field is shared between the running operation and CancelAsync: it
 * is Enabled only while a transaction message is in flight and is reset in a finally block, so a
 * second cancel during the same transaction sends nothing. Amounts travel as integer minor units
 * (value × 100) and come back divided by 100.
 */
namespace MelveDex.Engine.Plugin.Payex.Switch
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using MelveDex.Engine.Domain.EFT;
    using MelveDex.Engine.Domain.ExternalAccessoryManagement;
    using MelveDex.Engine.Domain.Services;
    using Newtonsoft.Json;
    using ReceiptType = MelveDex.Engine.Domain.EFT.Receipt.ReceiptType;

    /// <summary>
    /// Implements IEFT and IPED in one class; every device message goes through the eaManagement
    /// field, so each operation depends on the constructor having accepted an EAManagementSwitch.
    /// </summary>
    public abstract class EFTSwitch : IEFT, IPED
    {
        /// <summary>
        /// Disabled outside a transaction, Enabled while a transaction message is being processed,
        /// Cancelled once CancelAsync has sent its cancel message. Only Enabled is ever tested, so
        /// Cancelled acts as "already cancelled, do nothing more".
        /// </summary>
        private enum CancelState
        {
            Disabled = 0,
            Enabled = 1,
            Cancelled = 2,
        }

        /// <summary>
        /// Its Dal sends the messages and its settingsService supplies the merchant id, receipt
        /// width and receipt type text. Protected, so derived classes use the same connection.
        /// </summary>
        protected EAManagementSwitch eaManagement;

        /// <summary>
        /// Set to Enabled by PurchaseAsync, RefundAsync and VoidAsync just before sending, back to
        /// Disabled in their finally blocks, and read by CancelAsync.
        /// </summary>
        private CancelState cancelState = CancelState.Disabled;

        /// <summary>
        /// Raised with the event_text of each device "event" message other than event 825 while a
        /// request is being processed; subscribers receive display text only, not status codes.
        /// </summary>
        public event EFTProgressUpdate ProgressUpdate;

        /// <summary>
        /// Only the EAManagementSwitch implementation is accepted because the class needs its Dal
        /// and settingsService; any other IEAManagement, including null (for which the is-check is
        /// false), is logged and rejected with UnknownEaManagement.
        /// </summary>
        public EFTSwitch(IEAManagement eaManagement)
        {
            if (eaManagement is EAManagementSwitch)
            {
                this.eaManagement = eaManagement as EAManagementSwitch;
            }
            else
            {
                Logger.Log(LoggingLevel.Error, "Unknown EA management");
                throw new EAException(EAException.EAErrorCode.UnknownEaManagement, "Unknown EA management");
            }
        }

        public bool HasJournalScreen { get { return false; } }

        /// <summary>
        /// Order matters: manual entry is rejected before any terminal contact, the terminal
        /// currency must be known before the request is validated, and cancelState becomes Enabled
        /// only after the request string is built, so a cancel can only go out while the device is
        /// processing.
        /// </summary>
        public async Task<TransactionResponse> PurchaseAsync(PurchaseRequest purchaseRequest)
        {
            Logger.Log(LoggingLevel.Debug, "PurchaseAsync()");
            Logger.Log(LoggingLevel.Information, purchaseRequest.ToString());

            try
            {
                CheckIfSupported(purchaseRequest);

                // Contacts the terminal twice, for a connection check and a get_properties
                // exchange; XXX comes back if the terminal reports no currency_code.
                CurrencyCode terminalCurrency = await GetTerminalCurrencyCode();

                // Rejects a missing breakdown, a zero total, negative or too large total, cashback
                // or tip, and a currency other than the terminal's, all as EFTArgumentException,
                // which the catch below rethrows unchanged.
                VerifyRequestData(purchaseRequest, terminalCurrency);

                string req;
                // Any positive cashback turns the whole request into a "cashback" transaction;
                // negative cashback was already refused by VerifyRequestData, so the else branch
                // covers exactly zero.
                if (purchaseRequest.AmountBreakdown.CashbackAmount > 0)
                {
                    req = CreateTransactionRequest(purchaseRequest.AmountBreakdown, "cashback");
                }
                else
                {
                    req = CreateTransactionRequest(purchaseRequest.AmountBreakdown, "purchase");
                }

                // From here until the finally block, CancelAsync will send a cancel message to the
                // device.
                cancelState = CancelState.Enabled;

                // Returns the message that IsLastMessageAndHandleEvents accepted as final;
                // progress events are published while waiting.
                string rawResponse = await ProcessTransaction(req);

                // ProcessPaymentResponse never leaves AmountBreakdown null, so the currency check
                // below can dereference it.
                TransactionResponse response = ProcessPaymentResponse(rawResponse, purchaseRequest.TransactionId, terminalCurrency);
                // XXX comes back when the terminal reported no currency_code; the request's
                // currency is echoed instead.
                if (response.AmountBreakdown.CurrencyCode == CurrencyCode.XXX)
                {
                    response.AmountBreakdown.CurrencyCode = purchaseRequest.AmountBreakdown.CurrencyCode;
                }
                Logger.Log(LoggingLevel.Information, response.ToString());
                // Receipts are only built for ok/not_ok replies, so each is logged only when
                // present.
                if (response.MerchantReceipt != null)
                {
                    Logger.Log(LoggingLevel.Information, response.MerchantReceipt.ToString() + "\r\n" + string.Join("\r\n", response.MerchantReceipt.Lines));
                }

                if (response.CustomerReceipt != null)
                {
                    Logger.Log(LoggingLevel.Information, response.CustomerReceipt.ToString() + "\r\n" + string.Join("\r\n", response.CustomerReceipt.Lines));
                }

                return response;
            }
            catch (EFTArgumentException aex)
            {
                // Exception mapping shared by purchase, refund and void: EFTArgumentException and
                // EFTException pass through unchanged, a plain ArgumentException becomes
                // GenericError and anything else becomes UnknownError, each keeping the original
                // as inner exception.
                Logger.Log(LoggingLevel.Error, "EFTArgumentException: " + aex.Message);
                throw;
            }
            catch (ArgumentException ex)
            {
                Logger.Log(LoggingLevel.Error, "ArgumentException: " + ex.Message);
                throw new EFTException(EFTException.EFTErrorCode.GenericError, ex.Message, ex);
            }
            catch (EFTException ex)
            {
                Logger.Log(LoggingLevel.Error, "EFTException: " + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Log(LoggingLevel.Error, "Exception in purchase (" + ex.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.UnknownError, ex.Message, ex);
            }
            finally
            {
                // Runs on success and failure alike, so a CancelAsync that arrives after the
                // operation ends sends nothing.
                cancelState = CancelState.Disabled;
            }
        }

        /// <summary>
        /// Same flow as PurchaseAsync without the manual-entry check; the type is always "refund",
        /// so a cashback amount in the breakdown is sent as amount_other rather than changing the
        /// type.
        /// </summary>
        public async Task<TransactionResponse> RefundAsync(RefundRequest refundRequest)
        {
            Logger.Log(LoggingLevel.Debug, "RefundAsync()");
            Logger.Log(LoggingLevel.Information, refundRequest.ToString());

            try
            {
                CurrencyCode terminalCurrency = await GetTerminalCurrencyCode();

                VerifyRequestData(refundRequest, terminalCurrency);

                string req = CreateTransactionRequest(refundRequest.AmountBreakdown, "refund");

                cancelState = CancelState.Enabled;

                string rawResponse = await ProcessTransaction(req);

                TransactionResponse response = ProcessRefundResponse(rawResponse, refundRequest.TransactionId, terminalCurrency);
                Logger.Log(LoggingLevel.Information, response.ToString());
                if (response.MerchantReceipt != null)
                {
                    Logger.Log(LoggingLevel.Information, response.MerchantReceipt.ToString() + "\r\n" + string.Join("\r\n", response.MerchantReceipt.Lines));
                }

                if (response.CustomerReceipt != null)
                {
                    Logger.Log(LoggingLevel.Information, response.CustomerReceipt.ToString() + "\r\n" + string.Join("\r\n", response.CustomerReceipt.Lines));
                }

                // Same XXX fallback as in PurchaseAsync, but it runs after the logging above, so
                // the logged response still shows the terminal's currency.
                if (response.AmountBreakdown.CurrencyCode == CurrencyCode.XXX)
                {
                    response.AmountBreakdown.CurrencyCode = refundRequest.AmountBreakdown.CurrencyCode;
                }

                return response;
            }
            catch (EFTArgumentException aex)
            {
                Logger.Log(LoggingLevel.Error, "EFTArgumentException: " + aex.Message);
                throw;
            }
            catch (ArgumentException ex)
            {
                Logger.Log(LoggingLevel.Error, "ArgumentException: " + ex.Message);
                throw new EFTException(EFTException.EFTErrorCode.GenericError, ex.Message, ex);
            }
            catch (EFTException ex)
            {
                Logger.Log(LoggingLevel.Error, "EFTException: " + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Log(LoggingLevel.Error, "Exception in refund (" + ex.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.UnknownError, ex.Message, ex);
            }
            finally
            {
                cancelState = CancelState.Disabled;
            }
        }

        /// <summary>
        /// A void is only sent when the request matches a fresh get_last_transaction lookup; a
        /// reference mismatch returns a Failed response without sending a reversal, while an amount
        /// mismatch throws.
        /// </summary>
        public async Task<TransactionResponse> VoidAsync(VoidRequest voidRequest)
        {
            Logger.Log(LoggingLevel.Debug, "VoidAsync()");
            Logger.Log(LoggingLevel.Information, voidRequest.ToString());

            try
            {
                // Fetched before the match check, so a connection or properties failure aborts
                // before any comparison; the currency only labels the reply's amounts.
                CurrencyCode terminalCurrency = await GetTerminalCurrencyCode();

                if (!await CanVoidTransactionAsync(voidRequest))
                {
                    return new TransactionResponse
                    {
                        TransactionId = voidRequest.TransactionId,
                        EFTTransactionId = voidRequest.EFTTransactionId,
                        AuthorizationStatus = AuthorizationStatus.Failed,
                        EftMessage = "Terminal reference ID in the request did not match the last transaction"
                    };
                }

                // The reversal message carries only the transaction type, with no amount or
                // reference, which is why the match check above is needed.
                string req = CreateVoidRequest(voidRequest);

                cancelState = CancelState.Enabled;

                string rawResponse = await ProcessTransaction(req);

                TransactionResponse response = ProcessVoidResponse(rawResponse, voidRequest.TransactionId, terminalCurrency);
                // VerifyRequestData is not run for voids, so AmountBreakdown may be null here, and
                // then the fallback is skipped.
                if (response.AmountBreakdown.CurrencyCode == CurrencyCode.XXX && voidRequest.AmountBreakdown != null)
                {
                    response.AmountBreakdown.CurrencyCode = voidRequest.AmountBreakdown.CurrencyCode;
                }

                Logger.Log(LoggingLevel.Information, response.ToString());
                if (response.MerchantReceipt != null)
                {
                    Logger.Log(LoggingLevel.Information, response.MerchantReceipt.ToString() + "\r\n" + string.Join("\r\n", response.MerchantReceipt.Lines));
                }

                if (response.CustomerReceipt != null)
                {
                    Logger.Log(LoggingLevel.Information, response.CustomerReceipt.ToString() + "\r\n" + string.Join("\r\n", response.CustomerReceipt.Lines));
                }

                return response;
            }
            catch (EFTArgumentException aex)
            {
                Logger.Log(LoggingLevel.Error, "EFTArgumentException: " + aex.Message);
                throw;
            }
            catch (ArgumentException ex)
            {
                // Reached when CanVoidTransactionAsync finds a different total, for example a
                // request for 100.00 against a last transaction of 80.00; the caller gets an
                // EFTException with GenericError and the amount message.
                Logger.Log(LoggingLevel.Error, "ArgumentException: " + ex.Message);
                throw new EFTException(EFTException.EFTErrorCode.GenericError, ex.Message, ex);
            }
            catch (EFTException ex)
            {
                Logger.Log(LoggingLevel.Error, "EFTException: " + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Log(LoggingLevel.Error, "Exception in void (" + ex.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.UnknownError, ex.Message, ex);
            }
            finally
            {
                cancelState = CancelState.Disabled;
            }
        }

        /// <summary>
        /// Only an empty or null reference is served, by returning the terminal's last transaction;
        /// any other value is refused with MethodIsNotSupported, which the EFTException catch
        /// rethrows unchanged.
        /// </summary>
        public async Task<TransactionResponse> GetTransactionAsync(string terminalReferenceID = "")
        {
            Logger.Log(LoggingLevel.Debug, "GetTransactionAsync()");

            try
            {
                if (string.IsNullOrEmpty(terminalReferenceID))
                {
                    return await GetLastTransactionAsync();
                }
                else
                {
                    Logger.Log(LoggingLevel.Error, "Unsupported operation: Searching for transactions");

                    throw new EFTException(EFTException.EFTErrorCode.MethodIsNotSupported, "Unsupported operation: Searching for transactions");
                }
            }
            catch (EFTException ex)
            {
                Logger.Log(LoggingLevel.Error, "EFTException: " + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                // Non-EFT errors from GetLastTransactionAsync, such as malformed JSON in the
                // last-transaction reply, end up here as UnknownError.
                Logger.Log(LoggingLevel.Error, "Exception in get transaction (" + ex.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.UnknownError, ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns the get_last_transaction reply unparsed. Every failure, including an
        /// EFTException or a connection EAException, is rewrapped as UnknownError, so callers keep
        /// the original only as inner exception.
        /// </summary>
        public async Task<string> GetLastRawTransactionDataAsync()
        {
            try
            {
                Logger.Log(LoggingLevel.Debug, "GetLastRawTransactionDataAsync()");

                string rawRequest = CreateGetLastTransactionRequest();

                // The request string is built first, but nothing is sent until the link is
                // confirmed.
                await CheckConnection();

                string response = await ProcessTransaction(rawRequest);

                return response;
            }
            catch (Exception ex)
            {
                Logger.Log(LoggingLevel.Error, "Exception in get last transaction raw (" + ex.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.UnknownError, ex.Message, ex);
            }
        }

        /// <summary>
        /// Has effect only while a purchase, refund or void is waiting on the device; at any other
        /// time, and on a second call during the same transaction, it returns without sending
        /// anything.
        /// </summary>
        public async Task CancelAsync()
        {
            Logger.Log(LoggingLevel.Debug, "CancelAsync()");

            if (cancelState == CancelState.Enabled)
            {
                // Changed before sending, so even when the send throws, a repeated call does not
                // retry the cancel.
                cancelState = CancelState.Cancelled;

                JsonRequest.BaseRequest data = new JsonRequest.BaseRequest
                {
                    version = JsonRequest.Constants.Version,
                    message_type = "cancel"
                };

                try
                {
                    // Sent with SendInTransactionMessage while the transaction exchange is still
                    // open; a reply carrying cancel_response is skipped by
                    // IsLastMessageAndHandleEvents rather than taken as the result.
                    await eaManagement.Dal.SendInTransactionMessage(JsonConvert.SerializeObject(data));
                }
                catch (Exception ex)
                {
                    Logger.Log(LoggingLevel.Error, "Exception when canceling (" + ex.Message + ")");
                    throw new EFTException(EFTException.EFTErrorCode.UnknownError, ex.Message, ex);
                }
            }
        }

        [Obsolete("Method will be depricated in version 2.0, use functions in IReport")]
        public async Task SendBatch()
        {
            // The exception is thrown inside the task and surfaces when awaited, so every call
            // fails with MethodIsNotSupported.
            await Task.Run(() =>
            {
                Logger.Log(LoggingLevel.Debug, "Unsupported operation: ");
                throw new EFTException(EFTException.EFTErrorCode.MethodIsNotSupported, "Send Batch is not supported by PayEx");
            });
        }

        public async Task<SessionResponse> StartSessionAsync(string clientReferenceId)
        {
            Logger.Log(LoggingLevel.Debug, "StartSessionAsync()");
            // Both session calls only report NotSupported and never contact the terminal.
            return await Task.Run(() => { return SessionResponse.NotSupported; });
        }

        public async Task<SessionResponse> FinishSessionAsync()
        {
            Logger.Log(LoggingLevel.Debug, "FinishSessionAsync()");
            return await Task.Run(() => { return SessionResponse.NotSupported; });
        }

        /// <summary>
        /// Manual entry is the only purchase option refused up front; the error is an EFTException,
        /// so PurchaseAsync rethrows it unchanged.
        /// </summary>
        private void CheckIfSupported(PurchaseRequest request)
        {
            if (request.ManualEntry)
            {
                throw new EFTException(MelveDex.Engine.Domain.EFT.EFTException.EFTErrorCode.MethodIsNotSupported, "Manual entry is not supported");
            }
        }

        /// <summary>
        /// The null check skips raising the event when nothing is subscribed.
        /// </summary>
        private void PublishProgressUpdate(string message)
        {
            if (ProgressUpdate != null)
            {
                ProgressUpdate(message);
            }
        }

        /// <summary>
        /// Only JsonReaderException from malformed JSON is mapped to
        /// ResponseFromDeviceIncorrectFormat; parsed JSON that is not an ok/not_ok message maps to
        /// a DeclinedByHost response with an error message.
        /// </summary>
        private TransactionResponse ProcessPaymentResponse(string rawResponse, string transactionId, CurrencyCode terminalCurrency)
        {
            Logger.Log(LoggingLevel.Debug, "EFT.ProcessPaymentResponse");

            MelveDex.Engine.Plugin.Payex.Switch.JsonResponse.TransactionResponse jsonResponse = null;

            try
            {
                jsonResponse = JsonConvert.DeserializeObject<MelveDex.Engine.Plugin.Payex.Switch.JsonResponse.TransactionResponse>(rawResponse);
            }
            catch (JsonReaderException ex)
            {
                Logger.Log(LoggingLevel.Error, "Could not convert the answer from the device to json");
                throw new EFTException(EFTException.EFTErrorCode.ResponseFromDeviceIncorrectFormat, "Could not parse json, received: " + rawResponse, ex);
            }

            TransactionResponse baseResponse = new TransactionResponse();
            this.JsonResponseToTransactionResponse(ref baseResponse, jsonResponse, transactionId, terminalCurrency);
            // Non-transaction replies leave AmountBreakdown unset, so an empty one is supplied;
            // the public operations read it without a null check.
            if (baseResponse.AmountBreakdown == null)
            {
                baseResponse.AmountBreakdown = new AmountBreakdown();
            }

            return baseResponse;
        }

        /// <summary>
        /// Parses exactly like ProcessPaymentResponse; whether the result is a refund comes from
        /// the transaction_type in the reply.
        /// </summary>
        private TransactionResponse ProcessRefundResponse(string rawResponse, string transactionId, CurrencyCode terminalCurrency)
        {
            Logger.Log(LoggingLevel.Debug, "EFT.ProcessRefundResponse");

            MelveDex.Engine.Plugin.Payex.Switch.JsonResponse.TransactionResponse jsonResponse = null;

            try
            {
                jsonResponse = JsonConvert.DeserializeObject<MelveDex.Engine.Plugin.Payex.Switch.JsonResponse.TransactionResponse>(rawResponse);
            }
            catch (JsonReaderException ex)
            {
                Logger.Log(LoggingLevel.Error, "Could not convert the answer from the device to json");
                throw new EFTException(EFTException.EFTErrorCode.ResponseFromDeviceIncorrectFormat, "Could not parse json, received: " + rawResponse, ex);
            }

            TransactionResponse baseResponse = new TransactionResponse();
            this.JsonResponseToTransactionResponse(ref baseResponse, jsonResponse, transactionId, terminalCurrency);
            if (baseResponse.AmountBreakdown == null)
            {
                baseResponse.AmountBreakdown = new AmountBreakdown();
            }

            return baseResponse;
        }

        /// <summary>
        /// Parses exactly like ProcessPaymentResponse; a "reversal" transaction_type in the reply
        /// yields TransactionType.Void.
        /// </summary>
        private TransactionResponse ProcessVoidResponse(string rawResponse, string transactionId, CurrencyCode terminalCurrency)
        {
            Logger.Log(LoggingLevel.Debug, "EFT.ProcessVoidResponse");

            MelveDex.Engine.Plugin.Payex.Switch.JsonResponse.TransactionResponse jsonResponse = null;

            try
            {
                jsonResponse = JsonConvert.DeserializeObject<MelveDex.Engine.Plugin.Payex.Switch.JsonResponse.TransactionResponse>(rawResponse);
            }
            catch (JsonReaderException ex)
            {
                Logger.Log(LoggingLevel.Error, "Could not convert the answer from the device to json");
                throw new EFTException(EFTException.EFTErrorCode.ResponseFromDeviceIncorrectFormat, "Could not parse json, received: " + rawResponse, ex);
            }

            TransactionResponse baseResponse = new TransactionResponse();
            this.JsonResponseToTransactionResponse(ref baseResponse, jsonResponse, transactionId, terminalCurrency);
            if (baseResponse.AmountBreakdown == null)
            {
                baseResponse.AmountBreakdown = new AmountBreakdown();
            }

            return baseResponse;
        }

        /// <summary>
        /// Contacts the terminal for the last transaction and again for its currency, each time
        /// with its own connection check. TransactionId stays empty because the reply is not tied
        /// to a caller's request, and AmountBreakdown stays null when the reply is not an ok/not_ok
        /// message.
        /// </summary>
        private async Task<TransactionResponse> GetLastTransactionAsync()
        {
            Logger.Log(LoggingLevel.Debug, "EFT.GetLastTransactionAsync");

            string rawJsonResponse = await this.GetLastRawTransactionDataAsync();

            // No JSON error translation here; a JsonReaderException reaches GetTransactionAsync,
            // which wraps it as UnknownError.
            MelveDex.Engine.Plugin.Payex.Switch.JsonResponse.TransactionResponse jsonResponse = JsonConvert.DeserializeObject<MelveDex.Engine.Plugin.Payex.Switch.JsonResponse.TransactionResponse>(rawJsonResponse);

            TransactionResponse baseResponse = new TransactionResponse();

            CurrencyCode terminalCurrency = await this.GetTerminalCurrencyCode();

            this.JsonResponseToTransactionResponse(ref baseResponse, jsonResponse, "", terminalCurrency);

            Logger.Log(LoggingLevel.Information, baseResponse.ToString());
            if (baseResponse.MerchantReceipt != null)
            {
                Logger.Log(LoggingLevel.Information, baseResponse.MerchantReceipt.ToString() + "\r\n" + string.Join("\r\n", baseResponse.MerchantReceipt.Lines));
            }

            if (baseResponse.CustomerReceipt != null)
            {
                Logger.Log(LoggingLevel.Information, baseResponse.CustomerReceipt.ToString() + "\r\n" + string.Join("\r\n", baseResponse.CustomerReceipt.Lines));
            }

            return baseResponse;
        }

        /// <summary>
        /// Tries exactly one reconnect; if the link is still down afterwards an EAException with
        /// NotConnected is thrown.
        /// </summary>
        private async Task CheckConnection()
        {
            Logger.Log(LoggingLevel.Debug, "EFT.CheckConnection");

            // Extra check if still connected
            if (await eaManagement.GetConnectionStatusAsync() != ConnectionStatus.Connected)
            {
                Logger.Log(LoggingLevel.Debug, "No connection");

                await eaManagement.ReconnectAsync();

                // Check connection again
                if (await eaManagement.GetConnectionStatusAsync() != ConnectionStatus.Connected)
                {
                    Logger.Log(LoggingLevel.Error, "Failed to connect");
                    throw new EAException(EAException.EAErrorCode.NotConnected, "Failed to connect");
                }
            }
        }

        /// <summary>
        /// The reversal request names no transaction, so a void goes ahead only when the request's
        /// EFTTransactionId equals the retrieval reference number of the terminal's last
        /// transaction. A non-zero total that differs from the last transaction's total throws,
        /// because only full reversals are possible. A null or zero total, or a last
        /// transaction with no amounts, skips that amount check.
        /// This lookup also contacts the terminal.
        /// </summary>
        private async Task<bool> CanVoidTransactionAsync(VoidRequest request)
        {
            Logger.Log(LoggingLevel.Debug, "EFT.CanVoidTransactionAsync");
            TransactionResponse lastTransaction = await GetTransactionAsync("");
            // For example, a request total of 100.00 against a last transaction of 80.00 throws,
            // while a request with total 0 or no breakdown goes straight to the reference
            // comparison.
            if (request.AmountBreakdown != null && request.AmountBreakdown.TotalAmount != 0 && lastTransaction.AmountBreakdown != null && lastTransaction.AmountBreakdown.TotalAmount != request.AmountBreakdown.TotalAmount)
            {
                Logger.Log(LoggingLevel.Error, "Amount does not match the last transaction, PayEx can't do a partial void. AmountBreakdown.TotalAmount");
                throw new ArgumentException("Amount does not match the last transaction, PayEx can't do a partial void.", "AmountBreakdown.TotalAmount");
            }
            else if (lastTransaction != null && lastTransaction.EFTTransactionId == request.EFTTransactionId)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds an init_transaction message whose data holds the transaction type, an optional
        /// merchant_id from settings and the amounts in minor units; zero surcharge, tip and tax
        /// are left out rather than sent as 0.
        /// </summary>
        private string CreateTransactionRequest(AmountBreakdown amount, string transactionType)
        {
            Logger.Log(LoggingLevel.Debug, "EFT.CreateTransactionRequest");

            MelveDex.Engine.Plugin.Payex.Switch.JsonRequest.TransactionRequest data = new MelveDex.Engine.Plugin.Payex.Switch.JsonRequest.TransactionRequest
            {
                version = JsonRequest.Constants.Version,
                message_type = "init_transaction",
                data = new Dictionary<string, object>
                {
                    {"transaction_type", transactionType}
                }
            };

            // A failure to read the merchant id setting is logged, and the request is sent without
            // merchant_id instead of aborting.
            try
            {
                string merchant_id = eaManagement.settingsService.GetValueString(SettingType.EFT_PayEx_MerchantID);
                if (!string.IsNullOrEmpty(merchant_id))
                {
                    data.data.Add("merchant_id", merchant_id);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LoggingLevel.Error, string.Format("Error when fetching MerchantId: Exception={0}, Message={1}", ex.GetType().ToString(), ex.Message));
            }

            // With cashback the authorized amount excludes it: a total of 150.00 with 50.00
            // cashback sends amount_authorized 10000 and amount_other 5000.
            if (amount.CashbackAmount != 0)
            {
                data.data.Add("amount_authorized", this.SendAmountConverter(amount.TotalAmount - amount.CashbackAmount));
                data.data.Add("amount_other", this.SendAmountConverter(amount.CashbackAmount));
            }
            else
            {
                data.data.Add("amount_authorized", this.SendAmountConverter(amount.TotalAmount));
            }

            if (amount.SurchargeAmount != 0)
            {
                data.data.Add("amount_surcharge", this.SendAmountConverter(amount.SurchargeAmount));
            }

            if (amount.TipAmount != 0)
            {
                data.data.Add("tip_amount", this.SendAmountConverter(amount.TipAmount));
            }

            if (amount.TaxAmount != 0)
            {
                data.data.Add("vat_amount", this.SendAmountConverter(amount.TaxAmount));
            }

            return JsonConvert.SerializeObject(data);
        }

        /// <summary>
        /// Converts to minor units by multiplying by 100 and truncating toward zero, so 12.34 gives
        /// 1234 and 12.345 also gives 1234. VerifyAmount keeps checked amounts below 21474836 so
        /// the product fits in an int; a larger product makes the decimal-to-int cast throw
        /// OverflowException.
        /// </summary>
        private int SendAmountConverter(decimal amount)
        {
            return (int)(amount * 100);
        }

        private string CreateVoidRequest(VoidRequest voidData)
        {
            Logger.Log(LoggingLevel.Debug, "EFT.CreateVoidRequest");

            MelveDex.Engine.Plugin.Payex.Switch.JsonRequest.TransactionRequest data = new MelveDex.Engine.Plugin.Payex.Switch.JsonRequest.TransactionRequest
            {
                version = JsonRequest.Constants.Version,
                message_type = "init_transaction",
                data = new Dictionary<string, object>
                {
                    {"transaction_type", "reversal"}
                }
            };

            return JsonConvert.SerializeObject(data);
        }

        private string CreateGetLastTransactionRequest()
        {
            Logger.Log(LoggingLevel.Debug, "EFT.CreateGetLastTransactionRequest");

            MelveDex.Engine.Plugin.Payex.Switch.JsonRequest.BaseRequest data = new MelveDex.Engine.Plugin.Payex.Switch.JsonRequest.BaseRequest
            {
                version = JsonRequest.Constants.Version,
                message_type = "get_last_transaction"
            };

            return JsonConvert.SerializeObject(data);
        }

        /// <summary>
        /// Called by Dal.ProcessTransactionAsync for each message from the device: false means keep
        /// waiting, true means this message is the final reply. Events with event_id (other than
        /// 825), card_data and any message with a cancel_response entry are intermediate;
        /// everything else ends the exchange.
        /// </summary>
        private bool IsLastMessageAndHandleEvents(string rawData)
        {
            Logger.Log(LoggingLevel.Debug, "EFT.IsLastMessageAndHandleEvents");
            try
            {
                // A blank read is skipped instead of parsed, so it neither ends nor fails the
                // transaction.
                if (string.IsNullOrEmpty(rawData))
                {
                    Logger.Log(LoggingLevel.Warning, "Received empty string, lets continue");
                    return false;
                }

                // A null message_type or data dictionary throws below and, like malformed JSON, is
                // reported by the catch as ResponseFromDeviceIncorrectFormat.
                MelveDex.Engine.Plugin.Payex.Switch.JsonResponse.BaseResponse response = JsonConvert.DeserializeObject<MelveDex.Engine.Plugin.Payex.Switch.JsonResponse.BaseResponse>(rawData);

                if (response.message_type.Equals("event"))
                {
                    string eventId = string.Empty;
                    // An event without event_id falls through to the cancel_response check and,
                    // without that entry, is taken as final.
                    if (response.data.TryGetValue("event_id", out eventId))
                    {
                        // Event 825 is not published; it falls through so the method returns true,
                        // and JsonResponseToTransactionResponse then maps the "event" reply to
                        // DeclinedByHost with its event_text.
                        if (eventId.Equals("825"))
                        {
                            // psp_no_approval = 825, Transaction is not approved by PSP, 
                            // PayEx is sending this event when the requested function is not supported e.g. invalid transaction type / manual
                        }
                        else
                        {
                            string eventText = string.Empty;
                            if (response.data.TryGetValue("event_text", out eventText))
                            {
                                this.PublishProgressUpdate(eventText);
                            }

                            // Every other event is intermediate, whether or not it carries
                            // event_text.
                            return false;
                        }
                    }
                }
                else if (response.message_type.Equals("card_data"))
                {
                    // We don't need to process this information, continue...
                    return false;
                }

                string cancelResponseResult = string.Empty;
                // A message with a cancel_response entry answers CancelAsync and is not the
                // transaction result, so reading continues.
                if (response.data.TryGetValue("cancel_response", out cancelResponseResult))
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LoggingLevel.Error, "Could not convert the answer from the device to json");
                throw new EFTException(EFTException.EFTErrorCode.ResponseFromDeviceIncorrectFormat, "Could not parse json, received: " + rawData, ex);
            }

            // Reached for any message not filtered above, such as ok/not_ok transaction results.
            Logger.Log(LoggingLevel.Warning, "End of message received, close connection and parse JsonMessage");
            return true;
        }

        /// <summary>
        /// Maps the device's transaction_status code; codes not listed, including a missing (null)
        /// status, become DeclinedByHost, the only status that JsonResponseToTransactionResponse
        /// turns into ResultCode.Declined.
        /// </summary>
        private AuthorizationStatus GetAuthorizationStatus(string status)
        {
            Logger.Log(LoggingLevel.Debug, "EFT.GetAuthorizationStatus");

            switch (status)
            {
                case "0": return AuthorizationStatus.Authorized;
                case "3": return AuthorizationStatus.Reversed;
                case "5": return AuthorizationStatus.Declined; // 5 - Partially Approved - Request does not permit partial approval 
                case "6": return AuthorizationStatus.Failed; // 6 - Host Time-out on Authorization Request - batch number in transaction is not incremented
                case "7": return AuthorizationStatus.Failed; // 7 - Transaction rejected by the Payment System.
                case "8": return AuthorizationStatus.Failed; // 8 - Host Cannot be Reached.
                default: return AuthorizationStatus.DeclinedByHost;
            }
        }

        /// <summary>
        /// Unrecognized or missing id_method values become Unknown.
        /// </summary>
        private EFTVerificationMethod GetVerificationMethod(string method)
        {
            Logger.Log(LoggingLevel.Debug, "EFT.GetVerificationMethod");

            switch (method)
            {
                case "signature": return EFTVerificationMethod.Signature;
                case "pin_online": return EFTVerificationMethod.PINOnline;
                case "pin_offline": return EFTVerificationMethod.PINOffline;
                case "pin_offline_and_signature": return EFTVerificationMethod.PINOfflineAndSignature;
                case "pin_online_and_signature": return EFTVerificationMethod.PINOnlineAndSignature;
                case "no_cvm": return EFTVerificationMethod.NoCVM;
                default: return EFTVerificationMethod.Unknown;
            }
        }

        /// <summary>
        /// Any code other than the four listed, including a missing one, is treated as CreditCard,
        /// the same as "0".
        /// </summary>
        private TenderType GetTenderType(string tenderType)
        {
            Logger.Log(LoggingLevel.Debug, "EFT.GetTenderType");

            switch (tenderType)
            {
                case "0": return TenderType.CreditCard;
                case "2": return TenderType.Cash;
                case "3": return TenderType.DebitCard;
                case "8": return TenderType.RewardCard;
                default: return TenderType.CreditCard;
            }
        }

        /// <summary>
        /// A purchase with cashback is reported as cashback and yields Purchase.
        /// </summary>
        private TransactionType GetTransactionType(string transactionType)
        {
            Logger.Log(LoggingLevel.Debug, "EFT.GetTransactionType");

            switch (transactionType)
            {
                case "purchase": return TransactionType.Purchase;
                case "cashback": return TransactionType.Purchase;
                case "reversal": return TransactionType.Void;
                case "refund": return TransactionType.Refund;
                default: return TransactionType.Unknown;
            }
        }

        /// <summary>
        /// Performs no connection check of its own; callers run CheckConnection first. Only
        /// JsonReaderException is translated, and a JSON null reply gives a null result, which
        /// GetTerminalCurrencyCode handles.
        /// </summary>
        private async Task<MelveDex.Engine.Plugin.Payex.Switch.JsonResponse.BaseResponse> GetPropertiesAsync()
        {
            Logger.Log(LoggingLevel.Debug, "EFT.GetPropertiesAsync");

            MelveDex.Engine.Plugin.Payex.Switch.JsonRequest.BaseRequest data = new MelveDex.Engine.Plugin.Payex.Switch.JsonRequest.BaseRequest
            {
                message_type = "get_properties",
                version = JsonRequest.Constants.Version
            };

            string response = await this.ProcessTransaction(JsonConvert.SerializeObject(data));

            MelveDex.Engine.Plugin.Payex.Switch.JsonResponse.BaseResponse propertiesResponse = null;

            try
            {
                propertiesResponse = JsonConvert.DeserializeObject<MelveDex.Engine.Plugin.Payex.Switch.JsonResponse.BaseResponse>(response);
            }
            catch (JsonReaderException ex)
            {
                Logger.Log(LoggingLevel.Error, "Could not convert the answer from the device to json");
                throw new EFTException(EFTException.EFTErrorCode.ResponseFromDeviceIncorrectFormat, "Could not parse json, received: " + response, ex);
            }

            return propertiesResponse;
        }

        /// <summary>
        /// Sends one request and hands IsLastMessageAndHandleEvents to the Dal as the completion
        /// test; transactions, voids, last-transaction and properties requests all go through here,
        /// so the event and cancel_response handling applies to each of them.
        /// </summary>
        private async Task<string> ProcessTransaction(string rawRequest)
        {
            string returnValue = await eaManagement.Dal.ProcessTransactionAsync(
                eaManagement.settingsService,
                rawRequest,
                IsLastMessageAndHandleEvents);

            return returnValue;
        }

        /// <summary>
        /// ok and not_ok replies both get status, ids, card data, amounts and both receipts, so
        /// approval is decided by transaction_status, not by message_type. Any other reply, or
        /// null, becomes DeclinedByHost with the event text or "Unknown error".
        /// </summary>
        private void JsonResponseToTransactionResponse(ref TransactionResponse response, MelveDex.Engine.Plugin.Payex.Switch.JsonResponse.TransactionResponse jsonResponse, string transactionId, CurrencyCode terminalCurrency)
        {
            Logger.Log(LoggingLevel.Debug, "EFT.JsonResponseToTransactionResponse");

            string errorString = string.Empty;

            // Set in every case, so the caller's own id is returned even for failures.
            response.TransactionId = transactionId;

            if (jsonResponse != null && jsonResponse.message_type != null &&
                (jsonResponse.message_type.Equals("ok") ||
                jsonResponse.message_type.Equals("not_ok")))
            {
                response.AuthorizationStatus = GetAuthorizationStatus(GetDictionaryValue(jsonResponse.data, "transaction_status"));
                // Combines the raw status code with the merchant status text, for example status
                // "5" gives "(5) " followed by trx_status_merchant; a missing status gives "() ".
                response.EftMessage = "(" + GetDictionaryValue(jsonResponse.data, "transaction_status") + ") ";
                response.EftMessage += GetDictionaryValue(jsonResponse.receipt, "trx_status_merchant");
                response.EFTTransactionId = GetDictionaryValue(jsonResponse.data, "retrieval_reference_number");

                response.VerificationMethod = GetVerificationMethod(GetDictionaryValue(jsonResponse.data, "id_method"));
                response.TenderType = GetTenderType(GetDictionaryValue(jsonResponse.data, "account_option"));
                response.TransactionType = GetTransactionType(GetDictionaryValue(jsonResponse.data, "transaction_type"));
                response.MaskedCardNumber = GetDictionaryValue(jsonResponse.data, "pan");
                response.CardIssuer = GetDictionaryValue(jsonResponse.data, "issuer_card_name");

                // Only DeclinedByHost yields ResultCode.Declined; Authorized, Reversed, Declined
                // and Failed statuses are all reported with ResultCode.Approved.
                if (response.AuthorizationStatus == AuthorizationStatus.DeclinedByHost)
                {
                    response.ResultCode = ResultCode.Declined;
                }
                else
                {
                    response.ResultCode = ResultCode.Approved;
                }

                response.AmountBreakdown = CreateAmountBreakdown(terminalCurrency, jsonResponse);
                response.CustomerReceipt = CreateReceipt(ReceiptType.Customer, jsonResponse.receipt);
                response.MerchantReceipt = CreateReceipt(ReceiptType.Merchant, jsonResponse.receipt);
            }
            else
            {
                // Only "event" replies supply their own text; any other reply, or an empty or
                // whitespace event text, is reported as "Unknown error".
                if (jsonResponse != null && jsonResponse.message_type != null && jsonResponse.message_type.Equals("event"))
                {
                    errorString = jsonResponse.data["event_text"];
                }

                if (string.IsNullOrWhiteSpace(errorString))
                {
                    errorString = "Unknown error";
                }

                response.AuthorizationStatus = AuthorizationStatus.DeclinedByHost;
                response.EftMessage = errorString;
            }
        }

        /// <summary>
        /// Reads amounts in minor units and divides by 100, so "12550" becomes 125.50. A present
        /// but unparsable value gives 0 because TryParse sets its out value to 0 on failure; absent
        /// keys leave the field at its default.
        /// </summary>
        private AmountBreakdown CreateAmountBreakdown(CurrencyCode terminalCurrency, MelveDex.Engine.Plugin.Payex.Switch.JsonResponse.TransactionResponse jsonResponse)
        {
            AmountBreakdown amountBreakdown = new AmountBreakdown();

            string amount = string.Empty;
            if (GetDictionaryValue(jsonResponse.data, "amount_authorized", out amount))
            {
                decimal temp = 0;
                decimal.TryParse(amount, out temp);
                amountBreakdown.TotalAmount = temp / 100;
            }

            if (jsonResponse.data.TryGetValue("amount_other", out amount))
            {
                decimal temp = 0;
                decimal.TryParse(amount, out temp);
                amountBreakdown.CashbackAmount = temp / 100;
            }

            if (jsonResponse.data.TryGetValue("amount_surcharge", out amount))
            {
                decimal temp = 0;
                decimal.TryParse(amount, out temp);
                amountBreakdown.SurchargeAmount = temp / 100;
            }

            if (jsonResponse.data.TryGetValue("vat_amount", out amount))
            {
                decimal temp = 0;
                decimal.TryParse(amount, out temp);
                amountBreakdown.TaxAmount = temp / 100;
            }

            if (jsonResponse.data.TryGetValue("tip_amount", out amount))
            {
                decimal temp = 0;
                decimal.TryParse(amount, out temp); 
                amountBreakdown.TipAmount = temp / 100;
            }

            // Always the terminal's currency, which is XXX when it reported none; the public
            // operations then substitute the request's currency.
            amountBreakdown.CurrencyCode = terminalCurrency;

            return amountBreakdown;
        }

        /// <summary>
        /// Only Merchant and Customer receipts get lines; any other type returns an empty receipt.
        /// The chosen word selects per-copy keys such as "trx_status_merchant" or "pan_customer".
        /// </summary>
        private Receipt CreateReceipt(ReceiptType type, Dictionary<string, string> rawReceiptData)
        {
            Receipt receipt = new Receipt(type);
            string typeStr = "";
            switch (type)
            {
                case ReceiptType.Merchant:
                    typeStr = "merchant";
                    break;

                case ReceiptType.Customer:
                    typeStr = "customer";
                    break;

                default:
                    Logger.Log(LoggingLevel.Warning, "Receipt type is not supported");
                    return receipt;
            }

            receipt.Lines.AddRange(GenerateReceiptLines(rawReceiptData, typeStr, type));

            return receipt;
        }

        /// <summary>
        /// Lays out the receipt from the dictionary: identifiers and date, an amount block between
        /// dashed rules, an optional signature block, card details, centered status texts, then
        /// labelled reference values and footer. Most lines appear only when their keys exist;
        /// width comes from the EFT_PayEx_ReceiptSize setting, read once here and again by each
        /// alignment helper.
        /// </summary>
        private List<ReceiptLine> GenerateReceiptLines(Dictionary<string, string> data, string typeString, ReceiptType type)
        {
            List<ReceiptLine> lines = new List<ReceiptLine>();
            int receiptSize = eaManagement.settingsService.GetValueInt(SettingType.EFT_PayEx_ReceiptSize);

            AddLineToReceiptIfKeysFoundInJsonWithJsonValueOnLeftEdgeAndJsonValueOnRightEdge(ref lines, ref data, "agreement_name", "agreement_number", ":");
            AddLineToReceiptIfKeyFoundInJsonWithFixedStringOnLeftAndJsonValueOnRightEdge(ref lines, ref data, "BAX:", "bax");

            AddLineToReceiptIfKeysFoundInJsonWithJsonValueOnLeftEdgeAndJsonValueOnRightEdge(ref lines, ref data, "merchant_id_" + typeString + "_text", "merchant_id", ":");
            AddLineToReceiptIfKeysFoundInJsonWithJsonValueOnLeftEdgeAndJsonValueOnRightEdge(ref lines, ref data, "terminal_id_" + typeString + "_text", "terminal_id", ":");

            string customerReceiptTypeString = eaManagement.settingsService.GetValueString(SettingType.EFT_PayEx_CustomerReceiptType);
            // Always added for both copies: the copy's user_text value with a colon on the left
            // and the configured customer receipt type text on the right.
            lines.Add(CreateStringWithTextAlignedToLeftAndRightEdge(GetDictionaryValue(data, "user_text_" + typeString) + ":", customerReceiptTypeString));
            AddLineToReceiptIfKeysFoundInJsonWithJsonValueOnLeftEdgeAndJsonValueOnRightEdge(ref lines, ref data, "transaction_date", "transaction_time");

            //Empty Line
            lines.Add(new ReceiptLine());

            // A copy-specific transaction name wins over the generic transaction_name; with
            // neither, no name line is written.
            if (data.ContainsKey("transaction_name_" + typeString))
            {
                lines.Add(new ReceiptLine { Line = data["transaction_name_" + typeString] });
            }
            else if (data.ContainsKey("transaction_name"))
            {
                lines.Add(new ReceiptLine { Line = data["transaction_name"] });
            }

            // Always added, as are the total line and the two dashed rules around it.
            lines.Add(CreateStringWithTextAlignedToLeftAndRightEdge(GetDictionaryValue(data, "currency_text"), GetDictionaryValue(data, "base_amount_receipt")));

            AddLineToReceiptIfKeysFoundInJsonWithJsonValueOnLeftEdgeAndJsonValueOnRightEdge(ref lines, ref data, "cashback_text_" + typeString, "cash_amount_receipt");
            AddLineToReceiptIfKeysFoundInJsonWithJsonValueOnLeftEdgeAndJsonValueOnRightEdge(ref lines, ref data, "tip_text_" + typeString, "tip_amount_receipt");
            AddLineToReceiptIfKeysFoundInJsonWithJsonValueOnLeftEdgeAndJsonValueOnRightEdge(ref lines, ref data, "surcharge_text_" + typeString, "surcharge_amount_receipt");

            // Exactly receiptSize dashes, for example 40 dashes for a setting of 40.
            lines.Add(new ReceiptLine { Line = "".PadLeft(receiptSize, '-') });
            lines.Add(CreateStringWithTextAlignedToLeftAndRightEdge(GetDictionaryValue(data, "total_text_" + typeString), GetDictionaryValue(data, "total_amount_receipt")));
            lines.Add(new ReceiptLine { Line = "".PadLeft(receiptSize, '-') });

            //Empty Line
            lines.Add(new ReceiptLine());
            // The customer copy gets a cashier signature field; the merchant copy gets a name
            // field and a signature field, but only when both texts are present.
            if (type == ReceiptType.Customer && data.ContainsKey("cashier_signature_text"))
            {
                //Signature...
                lines.Add(new ReceiptLine());
                lines.Add(new ReceiptLine());
                lines.Add(new ReceiptLine());
                // Two spaces, dots, then two spaces, receiptSize characters in all: for a width of
                // 40, PadRight(38) gives 2 spaces and 36 dots, and the trailing spaces make 40.
                lines.Add(new ReceiptLine { Line = "  ".PadRight((receiptSize - 2), '.') + "  " });
                lines.Add(CenterString(data["cashier_signature_text"]));
                lines.Add(new ReceiptLine());
            }
            else if (type == ReceiptType.Merchant && data.ContainsKey("cardholder_id_text") && data.ContainsKey("cardholder_signature_text"))
            {
                // Name and sign
                lines.Add(new ReceiptLine());
                lines.Add(new ReceiptLine());
                lines.Add(new ReceiptLine { Line = "  ".PadRight((receiptSize - 2), '.') + "  " });
                lines.Add(CenterString(data["cardholder_id_text"]));

                //Signature
                lines.Add(new ReceiptLine());
                lines.Add(new ReceiptLine());
                lines.Add(new ReceiptLine());
                lines.Add(new ReceiptLine { Line = "  ".PadRight((receiptSize - 2), '.') + "  " });
                lines.Add(CenterString(data["cardholder_signature_text"]));
                lines.Add(new ReceiptLine());
            }

            AddLineToReceiptIfKeyFoundInJson(ref lines, ref data, "pan_" + typeString);
            AddLineToReceiptIfKeyFoundInJson(ref lines, ref data, "payment_application_name");
            AddLineToReceiptIfKeyFoundInJson(ref lines, ref data, "cless_indication_label");

            // bax_sign_text is printed only on the merchant copy.
            if (type == ReceiptType.Merchant)
            {
                AddLineToReceiptIfKeyFoundInJson(ref lines, ref data, "bax_sign_text");
            }

            AddLineToReceiptIfKeyFoundInJsonWithFixedStringOnLeftAndJsonValueOnRightEdge(ref lines, ref data, "ARN:", "arn");

            //Separator line
            lines.Add(new ReceiptLine { Line = string.Empty.PadLeft(receiptSize, '-') });

            AddCenteredLineToReceiptIfKeyFoundInJson(ref lines, ref data, "trx_status_" + typeString);
            AddCenteredLineToReceiptIfKeyFoundInJson(ref lines, ref data, "trx_status_desc_" + typeString);
            AddCenteredLineToReceiptIfKeyFoundInJson(ref lines, ref data, "is_copy_text_" + typeString);

            // reserveloesning_text is printed only on the customer copy.
            if (type == ReceiptType.Customer)
            {
                AddCenteredLineToReceiptIfKeyFoundInJson(ref lines, ref data, "reserveloesning_text");
            }

            //Separator line
            lines.Add(new ReceiptLine { Line = string.Empty.PadLeft(receiptSize, '-') });

            AddLineToReceiptIfKeyFoundInJson(ref lines, ref data, "cardholder_string");
            AddLineToReceiptIfKeyFoundInJsonWithFixedStringOnLeftAndJsonValueOnRightEdge(ref lines, ref data, "REF(BAX):", "ref_bax_receipt");
            AddLineToReceiptIfKeyFoundInJsonWithFixedStringOnLeftAndJsonValueOnRightEdge(ref lines, ref data, "TVR:", "tvr");
            AddLineToReceiptIfKeyFoundInJsonWithFixedStringOnLeftAndJsonValueOnRightEdge(ref lines, ref data, "REF:", "retrieval_reference_number");
            AddLineToReceiptIfKeyFoundInJsonWithFixedStringOnLeftAndJsonValueOnRightEdge(ref lines, ref data, "AID:", "aid");
            AddLineToReceiptIfKeyFoundInJsonWithFixedStringOnLeftAndJsonValueOnRightEdge(ref lines, ref data, "TSI:", "tsi");
            AddLineToReceiptIfKeyFoundInJsonWithFixedStringOnLeftAndJsonValueOnRightEdge(ref lines, ref data, "ATC:", "app_transaction_counter");
            AddLineToReceiptIfKeyFoundInJsonWithFixedStringOnLeftAndJsonValueOnRightEdge(ref lines, ref data, "ARC:", "response_code");
            AddLineToReceiptIfKeyFoundInJsonWithFixedStringOnLeftAndJsonValueOnRightEdge(ref lines, ref data, "LOAR:", "chip_last_online_atc");
            AddLineToReceiptIfKeyFoundInJsonWithFixedStringOnLeftAndJsonValueOnRightEdge(ref lines, ref data, "CVR:", "cvr");

            AddCenteredLineToReceiptIfKeyFoundInJson(ref lines, ref data, "save_receipt_" + typeString);
            AddCenteredLineToReceiptIfKeyFoundInJson(ref lines, ref data, "footer_msg_" + typeString);

            return lines;
        }

        /// <summary>
        /// Pads the right text on its left so the line ends at the receipt width: with width 40,
        /// "REF:" and "123456" give "REF:", 30 spaces, then "123456". A right text longer than the
        /// remaining space is appended unpadded, and a left text longer than the width gives a
        /// negative pad width, which PadLeft rejects with ArgumentOutOfRangeException.
        /// </summary>
        private ReceiptLine CreateStringWithTextAlignedToLeftAndRightEdge(string left, string right)
        {
            int strLengthLeft = left.Length;
            int receiptSize = eaManagement.settingsService.GetValueInt(SettingType.EFT_PayEx_ReceiptSize);
            int spacing = receiptSize - strLengthLeft;
            return new ReceiptLine { Line = left + right.PadLeft(spacing) };
        }

        /// <summary>
        /// Pads on the left only, so there are no trailing spaces: width 40 and a 10-character text
        /// pad to 25, that is 15 leading spaces. Text at least as wide as the receipt is returned
        /// unchanged.
        /// </summary>
        private ReceiptLine CenterString(string text)
        {
            int textSize = text.Length;
            int receiptSize = eaManagement.settingsService.GetValueInt(SettingType.EFT_PayEx_ReceiptSize);
            string padded = text.PadLeft(((receiptSize + textSize) / 2));
            return new ReceiptLine { Line = padded };
        }

        /// <summary>
        /// Copies the value as it is, with no alignment or wrapping.
        /// </summary>
        private void AddLineToReceiptIfKeyFoundInJson(ref List<ReceiptLine> lines, ref Dictionary<string, string> data, string key)
        {
            if (data.ContainsKey(key))
            {
                lines.Add(new ReceiptLine { Line = data[key] });
            }
        }

        private void AddCenteredLineToReceiptIfKeyFoundInJson(ref List<ReceiptLine> lines, ref Dictionary<string, string> data, string key)
        {
            if (data.ContainsKey(key))
            {
                lines.Add(this.CenterString(data[key]));
            }
        }

        private void AddLineToReceiptIfKeyFoundInJsonWithFixedStringOnLeftAndJsonValueOnRightEdge(ref List<ReceiptLine> lines, ref Dictionary<string, string> data, string fixedString, string key)
        {
            if (data.ContainsKey(key))
            {
                lines.Add(this.CreateStringWithTextAlignedToLeftAndRightEdge(fixedString, data[key]));
            }
        }

        /// <summary>
        /// Needs both keys; the optional delimiter is appended to the left text, for example
        /// agreement_name plus ":" on the left and agreement_number on the right.
        /// </summary>
        private void AddLineToReceiptIfKeysFoundInJsonWithJsonValueOnLeftEdgeAndJsonValueOnRightEdge(ref List<ReceiptLine> lines, ref Dictionary<string, string> data, string keyLeft, string keyRight, string deliminator = "")
        {
            if (data.ContainsKey(keyRight) && data.ContainsKey(keyLeft))
            {
                lines.Add(this.CreateStringWithTextAlignedToLeftAndRightEdge(data[keyLeft] + deliminator, data[keyRight]));
            }
        }

        /// <summary>
        /// Shared validation for purchase and refund; checks run in order, so the first failing
        /// field determines the reported ParamName.
        /// </summary>
        private void VerifyRequestData(BaseRequest request, CurrencyCode terminalCurrency)
        {
            Logger.Log(LoggingLevel.Debug, "EFT.VerifyRequestData");

            if (request.AmountBreakdown == null)
            {
                Logger.Log(LoggingLevel.Error, "AmountBreakdown needs to have a value");
                throw new EFTArgumentException(EFTException.EFTErrorCode.GenericError, ParamName.AmountBreakdown, "Needs to have a value");
            }

            // A zero total is refused here because VerifyAmount lets 0 through.
            if (request.AmountBreakdown.TotalAmount == 0)
            {
                Logger.Log(LoggingLevel.Error, "Amount can't be equal to 0");
                throw new EFTArgumentException(EFTException.EFTErrorCode.GenericError, ParamName.AmountBreakdown_TotalAmount, "Amount can't be equal to 0");
            }

            VerifyAmount(request.AmountBreakdown.TotalAmount, ParamName.AmountBreakdown_TotalAmount);
            VerifyAmount(request.AmountBreakdown.CashbackAmount, ParamName.AmountBreakdown_CashbackAmount);
            VerifyAmount(request.AmountBreakdown.TipAmount, ParamName.AmountBreakdown_TipAmount);
            VerifyCurrencyCode(request.AmountBreakdown, terminalCurrency);
        }

        /// <summary>
        /// Zero is always accepted. The upper bound is exclusive: 21474835.99 passes and becomes
        /// 2147483599 minor units, still within an int, while 21474836 is refused.
        /// </summary>
        private void VerifyAmount(decimal amount, ParamName paramName)
        {
            if (amount != 0)
            {
                if (amount < 0)
                {
                    Logger.Log(LoggingLevel.Error, "Amount can't be less than zero");
                    throw new EFTArgumentException(EFTException.EFTErrorCode.GenericError, paramName, "Amount can't be less than zero.");
                }
                else if (amount >= 21474836) // (int.MaxValue / 100)
                {
                    Logger.Log(LoggingLevel.Error, "Amount can't be larger than " + 21474836);
                    throw new EFTArgumentException(EFTException.EFTErrorCode.GenericError, paramName, "Amount can't be larger than " + 21474836);
                }
            }
        }

        /// <summary>
        /// Exact enum comparison: when the terminal reported no currency, terminalCurrency is XXX
        /// and only a request in XXX passes.
        /// </summary>
        private void VerifyCurrencyCode(AmountBreakdown ab, CurrencyCode terminalCurrency)
        {
            // Verify currency code
            if (ab.CurrencyCode != terminalCurrency)
            {
                Logger.Log(LoggingLevel.Error, "Currency code mismatch");
                throw new EFTArgumentException(EFTException.EFTErrorCode.GenericError, ParamName.CurrencyCode, ab.CurrencyCode.ToString(), "Currency code mismatch");
            }
        }

        /// <summary>
        /// Checks the connection, then queries properties; the currency_code text is converted by
        /// CurrencyCodeService, and XXX is kept when the reply has no data or no currency_code.
        /// </summary>
        private async Task<CurrencyCode> GetTerminalCurrencyCode()
        {
            Logger.Log(LoggingLevel.Debug, "EFT.GetTerminalCurrencyCode");
            CurrencyCode terminalCurrency = CurrencyCode.XXX;

            await CheckConnection();

            MelveDex.Engine.Plugin.Payex.Switch.JsonResponse.BaseResponse terminalProperties = await GetPropertiesAsync();
            if (terminalProperties != null && terminalProperties.data != null)
            {
                string currencyCode = string.Empty;
                if (GetDictionaryValue(terminalProperties.data, "currency_code", out currencyCode))
                {
                    terminalCurrency = CurrencyCodeService.Instance.GetCurrencyCode(currencyCode);
                }
            }

            return terminalCurrency;
        }

        /// <summary>
        /// TryGetValue overwrites stringValue, so a missing key yields null, not the empty string
        /// assigned first; the bool tells the caller whether the key was present.
        /// </summary>
        private bool GetDictionaryValue(Dictionary<string, string> data, string key, out string stringValue)
        {
            stringValue = string.Empty;
            return data.TryGetValue(key, out stringValue);
        }

        /// <summary>
        /// Returns null for a missing key for the same reason; string concatenation treats that
        /// null as an empty fragment, as in the EftMessage and user_text lines.
        /// </summary>
        private string GetDictionaryValue(Dictionary<string, string> data, string key)
        {
            string value = string.Empty;
            data.TryGetValue(key, out value);
            return value;
        }
    }
}
