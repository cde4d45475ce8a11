/*
 * Checks the rules behind the jobs in two ways. RuleTests sends requests to the local Terminal
 * from the base class. ReplyTests feeds hand-written terminal messages through a scripted IDAL, so
 * each case controls exactly which reply the purchase gets. Each ReplyTests purchase builds a
 * fresh plug-in, so no state carries between cases.
 */
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Domain.Services;
using MelveDex.Engine.Plugin.Payex.Switch;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace MelveDex.Engine.Plugin.Payex.Tests
{
    /// <summary>
    /// The rules that the jobs rest on, against the terminal stand-in.
    /// </summary>
    public class RuleTests : WithTerminal
    {
        /// <summary>
        /// Each row is a purchase that validation refuses, paired with the ParamName the
        /// EFTArgumentException must name: a zero, negative or 21474836 total, a negative cashback,
        /// or EUR.
        /// </summary>
        [Theory]
        [InlineData(0, 0, CurrencyCode.SEK, ParamName.AmountBreakdown_TotalAmount)]
        [InlineData(-1, 0, CurrencyCode.SEK, ParamName.AmountBreakdown_TotalAmount)]
        [InlineData(21474836, 0, CurrencyCode.SEK, ParamName.AmountBreakdown_TotalAmount)]
        [InlineData(10, -1, CurrencyCode.SEK, ParamName.AmountBreakdown_CashbackAmount)]
        [InlineData(10, 0, CurrencyCode.EUR, ParamName.CurrencyCode)]
        public async Task RequestValidation(decimal total, decimal cashback, CurrencyCode currency, ParamName refused)
        {
            var error = await Assert.ThrowsAsync<EFTArgumentException>(() => eft.PurchaseAsync(Purchase(total, cashback, currency)));

            Assert.Equal(refused, error.ParamName);
        }

        [Fact]
        public async Task ManualEntryIsRefusedBeforeTheTerminalIsAsked()
        {
            // Stopping the terminal first means any attempt to reach it would fail in another way,
            // so MethodIsNotSupported shows the manual entry flag is refused before any connection
            // is made.
            terminal.Stop();
            var request = Purchase(10);
            request.ManualEntry = true;

            var error = await Assert.ThrowsAsync<EFTException>(() => eft.PurchaseAsync(request));

            Assert.Equal(EFTException.EFTErrorCode.MethodIsNotSupported, error.ErrorCode);
        }

        [Fact]
        public async Task AVoidIsCheckedAgainstTheLastTransaction()
        {
            var purchase = await eft.PurchaseAsync(Purchase(20));

            // A void naming another reference returns a Failed response without throwing, whereas
            // the right reference with a different amount throws GenericError; neither replaces
            // the stored last transaction.
            var otherReference = await eft.VoidAsync(new VoidRequest { EFTTransactionId = "OTHER", AmountBreakdown = Purchase(20).AmountBreakdown });
            var otherAmount = await Assert.ThrowsAsync<EFTException>(() => eft.VoidAsync(new VoidRequest { EFTTransactionId = purchase.EFTTransactionId, AmountBreakdown = Purchase(5).AmountBreakdown }));

            Assert.Equal(AuthorizationStatus.Failed, otherReference.AuthorizationStatus);
            Assert.Equal(EFTException.EFTErrorCode.GenericError, otherAmount.ErrorCode);
            Assert.Equal(purchase.EFTTransactionId, (await eft.GetTransactionAsync()).EFTTransactionId);
        }

        [Fact]
        public async Task TheReceiptIsLaidOutAtTheSetWidth()
        {
            // Narrowing the width to 32 changes every padded line: TOTAL is 5 plus 27, User: is 5
            // plus 27, and the dotted line is 2 plus 28 plus 2, which appears on the customer copy
            // only.
            settings.SetValue(SettingType.EFT_PayEx_ReceiptSize, 32);

            var refund = await eft.RefundAsync(new RefundRequest { AmountBreakdown = Purchase(7.5m).AmountBreakdown });

            var lines = refund.CustomerReceipt.Lines.Select(line => line.Line).ToList();
            Assert.Equal(new string('-', 32), lines[lines.IndexOf("REFUND") + 2]);
            Assert.Contains("TOTAL" + "7.50".PadLeft(27), lines);
            Assert.Contains("User:" + "Draderex".PadLeft(27), lines);
            Assert.Contains("  " + new string('.', 28) + "  ", lines);
            // KEEP THE RECEIPT has 16 characters, and the 8 spaces before it equal (32 - 16) / 2.
            Assert.Contains(new string(' ', 8) + "KEEP THE RECEIPT", lines);
            Assert.DoesNotContain("  " + new string('.', 28) + "  ", refund.MerchantReceipt.Lines.Select(line => line.Line));
        }
    }

    /// <summary>
    /// Terminal replies that the stand-in does not give, played through a scripted IDAL.
    /// </summary>
    public class ReplyTests
    {
        const string Properties = "{\"version\":1,\"message_type\":\"properties\",\"data\":{\"currency_code\":\"752\"}}";

        class ScriptedDal : IDAL
        {
            readonly string[] transactionMessages;

            public ScriptedDal(string[] transactionMessages)
            {
                this.transactionMessages = transactionMessages;
            }

            public Task<string> ProcessTransactionAsync(ISettingsService settingsService, string request, Func<string, bool> isLastMessage, int timeoutLength = 0)
            {
                // Requests containing get_properties get the fixed Properties reply, and every
                // other request walks the scripted transaction messages.
                string[] messages = request.Contains("get_properties") ? new[] { Properties } : transactionMessages;
                // First passes each message in order to the plug-in's isLastMessage and returns
                // the first one it accepts, so the plug-in sees every earlier message and none of
                // the later ones; if none is accepted, First throws InvalidOperationException.
                return Task.FromResult(messages.First(isLastMessage));
            }

            /// <summary>
            /// No exchange is ever live here, so it answers false, as DALTests shows the real DAL
            /// doing when idle.
            /// </summary>
            public Task<bool> SendInTransactionMessage(string message) => Task.FromResult(false);
        }

        static async Task<TransactionResponse> Purchase(List<string> progress, params string[] transactionMessages)
        {
            // A new plug-in is built per call, and progress is hooked before InitAsync runs.
            var eaManagement = new PayexEAManagement(new ScriptedDal(transactionMessages), new SettingsService());
            var eft = eaManagement.GetEFT();
            eft.ProgressUpdate += progress.Add;
            await eaManagement.InitAsync();
            return await eft.PurchaseAsync(new PurchaseRequest { AmountBreakdown = new AmountBreakdown { TotalAmount = 10, CurrencyCode = CurrencyCode.SEK } });
        }

        /// <summary>
        /// Builds a minimal ok reply for a 10.00 SEK purchase in which only the transaction status,
        /// id method and account option vary between cases.
        /// </summary>
        static string Ok(string status, string idMethod, string accountOption) =>
            "{\"message_type\":\"ok\",\"data\":{\"transaction_status\":\"" + status + "\",\"id_method\":\"" + idMethod + "\",\"account_option\":\"" + accountOption + "\",\"transaction_type\":\"purchase\"}," +
            "\"receipt\":{\"currency_text\":\"SEK\",\"base_amount_receipt\":\"10.00\",\"total_text_customer\":\"TOTAL\",\"total_text_merchant\":\"TOTAL\",\"total_amount_receipt\":\"10.00\"}}";

        [Theory]
        [InlineData("3", AuthorizationStatus.Reversed, ResultCode.Approved)]
        [InlineData("5", AuthorizationStatus.Declined, ResultCode.Approved)]
        [InlineData("7", AuthorizationStatus.Failed, ResultCode.Approved)]
        [InlineData("9", AuthorizationStatus.DeclinedByHost, ResultCode.Declined)]
        public async Task TransactionStatusMapping(string status, AuthorizationStatus authorization, ResultCode result)
        {
            var response = await Purchase(new List<string>(), Ok(status, "no_cvm", "0"));

            // The EFT message is the status in parentheses followed by a space, for example "(3) "
            // for status 3.
            Assert.Equal((authorization, result, "(" + status + ") "), (response.AuthorizationStatus, response.ResultCode, response.EftMessage));
        }

        /// <summary>
        /// An unrecognised id method such as iris gives Unknown, and account option 5 gives
        /// CreditCard just as 0 does.
        /// </summary>
        [Theory]
        [InlineData("signature", "0", EFTVerificationMethod.Signature, TenderType.CreditCard)]
        [InlineData("pin_offline_and_signature", "2", EFTVerificationMethod.PINOfflineAndSignature, TenderType.Cash)]
        [InlineData("pin_online", "3", EFTVerificationMethod.PINOnline, TenderType.DebitCard)]
        [InlineData("no_cvm", "8", EFTVerificationMethod.NoCVM, TenderType.RewardCard)]
        [InlineData("iris", "5", EFTVerificationMethod.Unknown, TenderType.CreditCard)]
        public async Task IdMethodAndAccountOptionMapping(string idMethod, string accountOption, EFTVerificationMethod method, TenderType tender)
        {
            var response = await Purchase(new List<string>(), Ok("0", idMethod, accountOption));

            Assert.Equal((method, tender), (response.VerificationMethod, response.TenderType));
        }

        [Fact]
        public async Task EventsCardDataAndCancelResponsesDoNotEndTheExchangeButEvent825Does()
        {
            var progress = new List<string>();

            // Walked in order: the empty string, card_data, the 101 event and the cancel_response
            // message don't end the exchange, the 825 event does, and the final ok is never
            // reached; only the 101 event's text becomes progress.
            var response = await Purchase(progress,
                "",
                "{\"message_type\":\"card_data\",\"data\":{}}",
                "{\"message_type\":\"event\",\"data\":{\"event_id\":\"101\",\"event_text\":\"ENTER PIN\"}}",
                "{\"message_type\":\"intermediate_response\",\"data\":{\"cancel_response\":\"1\"}}",
                "{\"message_type\":\"event\",\"data\":{\"event_id\":\"825\",\"event_text\":\"NOT APPROVED\"}}",
                Ok("0", "no_cvm", "0"));

            Assert.Equal(new[] { "ENTER PIN" }, progress);
            Assert.Equal((AuthorizationStatus.DeclinedByHost, "NOT APPROVED"), (response.AuthorizationStatus, response.EftMessage));
        }
    }
}
