/*
 * Shared base for the terminal-backed tests: xUnit builds a new instance for every test, so each
 * test gets a new terminal and new settings, and calls Dispose afterwards to stop that terminal.
 */
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Domain.Services;
using PayexTerminal;
using System;

namespace MelveDex.Engine.Plugin.Payex.Tests
{
    /// <summary>
    /// Each test gets its own terminal stand-in on a free port, and the plug-in as the engine
    /// creates it, with the default DAL.
    /// </summary>
    public abstract class WithTerminal : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which is read back through terminal.Port; the
        /// terminal reports SEK as its currency.
        /// </summary>
        protected readonly Terminal terminal = new Terminal(0, "SEK", TimeSpan.FromMilliseconds(300));
        protected readonly SettingsService settings = new SettingsService();
        protected readonly PayexEAManagement eaManagement;
        protected readonly IEFT eft;

        protected WithTerminal()
        {
            terminal.Start();
            settings.SetValue(SettingType.EFT_PayEx_IPAddress, "127.0.0.1");
            // The address and port are stored before the plug-in is built, pointing it at this
            // test's terminal.
            settings.SetValue(SettingType.EFT_PayEx_Port, terminal.Port);
            eaManagement = new PayexEAManagement(null, settings);
            eft = eaManagement.GetEFT();
        }

        public void Dispose() => terminal.Stop();

        protected static PurchaseRequest Purchase(decimal total, decimal cashback = 0, CurrencyCode currency = CurrencyCode.SEK) => new PurchaseRequest
        {
            TransactionId = "T1",
            AmountBreakdown = new AmountBreakdown { TotalAmount = total, CashbackAmount = cashback, CurrencyCode = currency },
        };
    }
}
