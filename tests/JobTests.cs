/*
 * Drives each job of the plug-in end to end, through the management object and its EFT interface,
 * against the local Terminal that each test gets from the base class. Purchases carry the
 * transaction id T1 from the base helper. Several checks compare tuples, so one assertion covers
 * status, type and amount together.
 */
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Domain.Services;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace MelveDex.Engine.Plugin.Payex.Tests
{
    /// <summary>
    /// One test a job, through the plug-in with the default DAL against the terminal stand-in.
    /// </summary>
    public class JobTests : WithTerminal
    {
        [Fact]
        public async Task Connection()
        {
            var changes = new List<ConnectionStatus>();
            // Every connection status change is recorded in order, so the final assertion checks
            // the whole sequence of events and not just the last state.
            eaManagement.ConnectionStatusChanged += changes.Add;

            await eaManagement.InitAsync();
            Assert.True(await eaManagement.IsPairedAsync());
            await eaManagement.TerminateAsync();
            Assert.Equal(ConnectionStatus.Disconnected, await eaManagement.GetConnectionStatusAsync());
            // This purchase runs after TerminateAsync, and the expected events show that it brings
            // the connection back up, adding the second Connected.
            Assert.Equal(AuthorizationStatus.Authorized, (await eft.PurchaseAsync(Purchase(10))).AuthorizationStatus);
            // With the terminal stopped, the reconnect can't reach it, which raises the final
            // Disconnected and leaves the plug-in unpaired.
            terminal.Stop();
            await eaManagement.ReconnectAsync();

            Assert.Equal(new[] { ConnectionStatus.Connected, ConnectionStatus.Disconnected, ConnectionStatus.Connected, ConnectionStatus.Disconnected }, changes);
            Assert.False(await eaManagement.IsPairedAsync());
        }

        [Fact]
        public async Task Properties()
        {
            var properties = await eaManagement.GetPropertiesAsync();

            Assert.Equal("SEK", properties[EAMProperties.CurrencyCode]);
            Assert.Equal("Stand-in terminal", properties[EAMProperties.DeviceType]);
            // The serial number carries the port of this test's own terminal, which ties the reply
            // to that terminal.
            Assert.Equal("SN-" + terminal.Port, properties[EAMProperties.SerialNumber]);
        }

        [Fact]
        public async Task SoftwareUpdate()
        {
            await eaManagement.UpdateAsync();
            terminal.Stop();
            // The second update runs with the terminal stopped, and ThrowsAnyAsync accepts any
            // exception type, derived ones included.
            await Assert.ThrowsAnyAsync<System.Exception>(() => eaManagement.UpdateAsync());
        }

        [Fact]
        public void SettingsWithValidation()
        {
            // These are a fresh SettingsService's defaults, and Draderex later shows up on
            // receipts after User:.
            Assert.Equal(40, settings.GetValueInt(SettingType.EFT_PayEx_ReceiptSize));
            Assert.Equal("Draderex", settings.GetValueString(SettingType.EFT_PayEx_CustomerReceiptType));

            // Widths are set as strings and read back as integers: 10 is refused with the exact
            // message checked below, while 11 is stored.
            var refused = Assert.Throws<System.ArgumentException>(() => settings.SetValue(SettingType.EFT_PayEx_ReceiptSize, "10"));
            Assert.Equal("Line width must be larger than 10", refused.Message);
            settings.SetValue(SettingType.EFT_PayEx_ReceiptSize, "11");
            Assert.Equal(11, settings.GetValueInt(SettingType.EFT_PayEx_ReceiptSize));
        }

        [Fact]
        public async Task Features()
        {
            var features = await eaManagement.GetPluginFeaturesAsync();

            // Assert.Equal on sequences compares in order, so the plug-in must report these four
            // interfaces in exactly this order.
            Assert.Equal(new[] { InterfaceTypes.EAManagement, InterfaceTypes.EFT, InterfaceTypes.PED, InterfaceTypes.ExternalConfiguration }, features);
        }

        [Fact]
        public async Task PurchaseWithCashbackTipSurchargeAndVat()
        {
            // A total of 150 with 50 cashback, plus tip 10, surcharge 2 and tax 30; the response
            // must return all five amounts and SEK unchanged.
            var request = Purchase(150, cashback: 50);
            request.AmountBreakdown.TipAmount = 10;
            request.AmountBreakdown.SurchargeAmount = 2;
            request.AmountBreakdown.TaxAmount = 30;

            var response = await eft.PurchaseAsync(request);

            Assert.Equal(ResultCode.Approved, response.ResultCode);
            Assert.Equal(AuthorizationStatus.Authorized, response.AuthorizationStatus);
            Assert.Equal(TransactionType.Purchase, response.TransactionType);
            Assert.Equal("T1", response.TransactionId);
            Assert.False(string.IsNullOrEmpty(response.EFTTransactionId));
            var amounts = response.AmountBreakdown;
            Assert.Equal((150m, 50m, 10m, 2m, 30m, CurrencyCode.SEK), (amounts.TotalAmount, amounts.CashbackAmount, amounts.TipAmount, amounts.SurchargeAmount, amounts.TaxAmount, amounts.CurrencyCode));
            foreach (var receipt in new[] { response.CustomerReceipt, response.MerchantReceipt })
            {
                var lines = receipt.Lines.Select(line => line.Line).ToList();
                // At the default width of 40, each amount line fills the full width: TOTAL is 5
                // characters plus 150.00 padded to 35, CASHBACK 8 plus 32, and TIP 3 plus 37.
                Assert.Contains("TOTAL" + "150.00".PadLeft(35), lines);
                Assert.Contains("CASHBACK" + "50.00".PadLeft(32), lines);
                Assert.Contains("TIP" + "10.00".PadLeft(37), lines);
            }
        }

        [Fact]
        public async Task Refund()
        {
            var response = await eft.RefundAsync(new RefundRequest { AmountBreakdown = Purchase(20).AmountBreakdown });

            Assert.Equal((AuthorizationStatus.Authorized, TransactionType.Refund, 20m), (response.AuthorizationStatus, response.TransactionType, response.AmountBreakdown.TotalAmount));
        }

        [Fact]
        public async Task VoidOfTheLastTransaction()
        {
            var refund = await eft.RefundAsync(new RefundRequest { AmountBreakdown = Purchase(20).AmountBreakdown });

            // The void names the refund's EFTTransactionId with the same amount of 20, and it
            // comes back Reversed under a new EFTTransactionId of its own.
            var response = await eft.VoidAsync(new VoidRequest { EFTTransactionId = refund.EFTTransactionId, AmountBreakdown = Purchase(20).AmountBreakdown });

            Assert.Equal((AuthorizationStatus.Reversed, TransactionType.Void, 20m), (response.AuthorizationStatus, response.TransactionType, response.AmountBreakdown.TotalAmount));
            Assert.NotEqual(refund.EFTTransactionId, response.EFTTransactionId);

            // Without amounts, and the terminal's refusal carries no currency.
            var again = await eft.VoidAsync(new VoidRequest { EFTTransactionId = response.EFTTransactionId });
            Assert.Equal((AuthorizationStatus.DeclinedByHost, "NO TRANSACTION TO REVERSE"), (again.AuthorizationStatus, again.EftMessage));
        }

        [Fact]
        public async Task LastTransactionParsedAndRaw()
        {
            var purchase = await eft.PurchaseAsync(Purchase(12.5m));

            var last = await eft.GetTransactionAsync();
            string raw = await eft.GetLastRawTransactionDataAsync();

            // The parsed last transaction matches the purchase in reference and amount but has an
            // empty TransactionId, and the raw data shows that EFTTransactionId is the terminal's
            // retrieval_reference_number.
            Assert.Equal((purchase.EFTTransactionId, 12.5m, ""), (last.EFTTransactionId, last.AmountBreakdown.TotalAmount, last.TransactionId));
            Assert.Contains("\"retrieval_reference_number\":\"" + purchase.EFTTransactionId + "\"", raw);
        }

        [Fact]
        public async Task CancelOfARunningTransactionAndProgressEvents()
        {
            var progress = new List<string>();
            eft.ProgressUpdate += message =>
            {
                progress.Add(message);
                // CancelAsync is started without awaiting from inside the first progress event, so
                // the purchase is cancelled while still running and no further progress message is
                // recorded.
                _ = eft.CancelAsync();
            };

            var response = await eft.PurchaseAsync(Purchase(10));

            Assert.Equal(new[] { "PRESENT CARD" }, progress);
            Assert.Equal((ResultCode.Declined, AuthorizationStatus.DeclinedByHost, "TRANSACTION CANCELLED"), (response.ResultCode, response.AuthorizationStatus, response.EftMessage));
            Assert.Equal(CurrencyCode.SEK, response.AmountBreakdown.CurrencyCode);
        }

        [Fact]
        public async Task WhatTheTerminalDoesNotSupport()
        {
            // Batch sending and lookup by reference throw MethodIsNotSupported, while the session
            // calls answer NotSupported without throwing.
            var batch = await Assert.ThrowsAsync<EFTException>(() => eft.SendBatch());
            var search = await Assert.ThrowsAsync<EFTException>(() => eft.GetTransactionAsync("000000000001"));

            Assert.Equal(EFTException.EFTErrorCode.MethodIsNotSupported, batch.ErrorCode);
            Assert.Equal(EFTException.EFTErrorCode.MethodIsNotSupported, search.ErrorCode);
            Assert.Equal(SessionResponse.NotSupported, await eft.StartSessionAsync("session"));
            Assert.Equal(SessionResponse.NotSupported, await eft.FinishSessionAsync());
        }
    }
}
