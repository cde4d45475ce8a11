/*
 * Tracks whether the terminal is reachable and hands out the plug-in's one EFT object. InitAsync
 * and ReconnectAsync both call the inherited GetPropertiesAsync and set Connected when it
 * succeeds, or Disconnected on any exception. TerminateAsync and EnteringBackgroundAsync only set
 * Disconnected and do not touch the network. SetConnectionStatus writes the inherited
 * connectionStatus field and raises the change event only when the value differs. GetEFT creates a
 * PayexEFT bound to this object on its first call and returns that same instance afterwards.
 */
using MelveDex.Engine.Domain.BarcodeReader;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Domain.Services;
using MelveDex.Engine.Plugin.Payex.Switch;
using System;
using System.Threading.Tasks;

namespace MelveDex.Engine.Plugin.Payex
{
    /// <summary>
    /// The plug-in object that the engine creates. The connection counts as up while the terminal
    /// answers a properties request; each exchange opens its own connection.
    /// </summary>
    public class PayexEAManagement : EAManagementSwitch
    {
        /// <summary>
        /// Created on demand by GetEFT; reusing one instance keeps the handlers that callers
        /// attached to it.
        /// </summary>
        private PayexEFT eft;

        /// <summary>
        /// The engine passes null for the default DAL.
        /// </summary>
        public PayexEAManagement(IDAL dal, ISettingsService settingsService) : base(dal, settingsService)
        {
        }

        public override async Task InitAsync()
        {
            Logger.Log(LoggingLevel.Debug, "InitAsync()");
            await ReconnectAsync();
        }

        public override async Task ReconnectAsync()
        {
            Logger.Log(LoggingLevel.Debug, "ReconnectAsync()");
            try
            {
                // The properties themselves are discarded; only whether the request completes
                // decides the status.
                await GetPropertiesAsync();
                SetConnectionStatus(ConnectionStatus.Connected);
            }
            catch (Exception ex)
            {
                Logger.Log(LoggingLevel.Error, "Could not connect to PayEx (" + ex.Message + ")");
                SetConnectionStatus(ConnectionStatus.Disconnected);
            }
        }

        public override Task TerminateAsync()
        {
            Logger.Log(LoggingLevel.Debug, "TerminateAsync()");
            SetConnectionStatus(ConnectionStatus.Disconnected);
            return Task.CompletedTask;
        }

        public override Task<bool> IsPairedAsync()
        {
            // Wraps the inherited IsPaired property in a completed task; no request is sent.
            return Task.FromResult(IsPaired);
        }

        public override void EnteringBackgroundAsync()
        {
            Logger.Log(LoggingLevel.Debug, "EnteringBackgroundAsync()");
            SetConnectionStatus(ConnectionStatus.Disconnected);
        }

        public override IEFT GetEFT()
        {
            if (eft == null)
            {
                eft = new PayexEFT(this);
            }
            return eft;
        }

        /// <summary>
        /// The terminal's messages hold no barcode reader.
        /// </summary>
        public override IBarcodeReaderService GetBarcodeReaderService()
        {
            return null;
        }

        private void SetConnectionStatus(ConnectionStatus status)
        {
            // A repeated status raises nothing: two failed reconnects in a row report Disconnected
            // at most once.
            if (connectionStatus != status)
            {
                connectionStatus = status;
                OnConnectionStatusChanged(status);
            }
        }
    }
}
