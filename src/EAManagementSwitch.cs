using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.BarcodeReader;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Domain.Services;
using MelveDex.Engine.Plugin.Payex.Switch.JsonRequest;
using MelveDex.Engine.Plugin.Payex.Switch.JsonResponse;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelveDex.Engine.Plugin.Payex.Switch
{
    /// <summary>
    /// Process-wide holder for the log service; messages logged before SetLogService is called are
    /// dropped.
    /// </summary>
    public class Logger
    {
        static ILogService logService;

        public static void SetLogService(ILogService logServiceImplementation)
        {
            logService = logServiceImplementation;
        }

        public static void Log(LoggingLevel logLevel, string message)
        {
            // Timestamps use local time, not UTC.
            logService?.Log(DateTime.Now, logLevel, message);
        }
    }

    public abstract class EAManagementSwitch : IEAManagement, IBarcodeReader, IExternalConfiguration
    {
        public IDAL dal;
        public ISettingsService settingsService;

        /// <summary>
        /// The first read creates a default DAL if the constructor was given null or the public
        /// field was cleared.
        /// </summary>
        internal IDAL Dal
        {
            get
            {
                if (dal == null)
                {
                    dal = new DAL();
                }
                return dal;
            }
        }

        /// <summary>
        /// Starts as Disconnected; IsPaired, PairDeviceAsync and GetConnectionStatusAsync only
        /// report what subclasses write here.
        /// </summary>
        protected ConnectionStatus connectionStatus = ConnectionStatus.Disconnected;

        public EAManagementSwitch(IDAL dal, ISettingsService settingsService)
        {
            this.dal = dal;
            // The stored service is whatever Settings.CreateSettings returns, which may not be the
            // argument itself.
            this.settingsService = Settings.CreateSettings(settingsService);
        }

        /// <summary>
        /// Reconnect with device
        /// </summary>
        public abstract Task ReconnectAsync();

        /// <summary>
        /// Gets the implmentation of the eft interface associated with external accessory management interface
        /// </summary>
        /// <returns>EFT Interface</returns>
        public abstract IEFT GetEFT();

        /// <summary>
        /// Initializes the DAL for the communication with the device
        /// </summary>
        public abstract Task InitAsync();

        /// <summary>
        /// Shuts down communication with device
        /// </summary>
        public abstract Task TerminateAsync();

        /// <summary>
        /// Determines is the connection is subscribed and current status is connected.
        /// </summary>
        /// <remarks>
        /// Is the device paired enough for us to communicate
        /// </remarks>
        /// <returns>true if paired</returns>
        public abstract Task<bool> IsPairedAsync();

        /// <summary>
        /// Gets a value determining if the device pairing is as it should be
        /// </summary>
        public bool IsPaired { get { return connectionStatus.Equals(ConnectionStatus.Connected); } }

        /// <summary>
        /// Refreshes the connection status in the background
        /// </summary>
        public void EnteringForegroundAsync()
        {
            // Not awaited, so the caller returns at once and the status that is read is thrown
            // away.
            Task.Run(async () =>
            {
                await GetConnectionStatusAsync();
            });
        }

        /// <summary>
        /// Disconnect from device notifications
        /// </summary>
        public abstract void EnteringBackgroundAsync();

        /// <summary>
        /// Returns the connection status in a async manner
        /// </summary>
        /// <returns>Connection status</returns>
        public async Task<ConnectionStatus> GetConnectionStatusAsync()
        {
            Logger.Log(LoggingLevel.Debug, "GetConnectionStatusAsync()");

            return await Task.Run(() =>
            {
                Logger.Log(LoggingLevel.Information, "Connection status: " + connectionStatus.ToString());
                return connectionStatus;
            });
        }

        /// <summary>
        /// Pairs the device
        /// </summary>
        /// <param name="pin">Because the interaction IOS needs to pair a "pin" can be provided</param>
        /// <returns>true if success</returns>
        public async Task<bool> PairDeviceAsync(string pin = null)
        {
            Logger.Log(LoggingLevel.Debug, "PairDeviceAsync()");

            // The pin is not used and nothing is sent to the device; this returns true only when
            // the status is already Connected.
            return await Task.Run<bool>(() =>
            {
                return (connectionStatus.Equals(ConnectionStatus.Connected));
            });
        }

        /// <summary>
        /// Unpairs the device
        /// </summary>
        /// <returns>true if success</returns>
        public async Task<bool> UnpairDeviceAsync()
        {
            Logger.Log(LoggingLevel.Debug, "UnpairDeviceAsync()");

            return await Task.Run(() =>
            {
                return true;
            });
        }

        /// <summary>
        /// Gets the settings service instance
        /// </summary>
        /// <returns>Settings Service</returns>
        public ISettingsService GetSettingsService()
        {
            Logger.Log(LoggingLevel.Debug, "GetSettings()");
            return settingsService;
        }

        /// <summary>
        /// Gets the barcode reader service of the device
        /// </summary>
        /// <returns>Barcode reader service</returns>
        public abstract IBarcodeReaderService GetBarcodeReaderService();

        public void SetLogService(ILogService logService)
        {
            Logger.SetLogService(logService);
        }

        /// <summary>
        /// Triggered when connection status changed
        /// </summary>
        public event ConnectionStatusChanged ConnectionStatusChanged;

        /// <summary>
        /// FireEvent activates all the attached events
        /// </summary>
        /// <param name="status"></param>
        public void OnConnectionStatusChanged(ConnectionStatus status)
        {
            ConnectionStatusChanged?.Invoke(status);
        }

        /// <summary>
        /// Event handler for pairing code
        /// </summary>
        public event PairingEventHandler PairingCodeCreated;

        /// <summary>
        /// Requests the device properties
        /// </summary>
        /// <returns>Dictionary with properties as keys and their values</returns>
        public async Task<Dictionary<EAMProperties, string>> GetPropertiesAsync()
        {
            Logger.Log(LoggingLevel.Debug, "EAM.GetPropertiesAsync");

            var getPropertiesRequest = new JsonRequest.BaseRequest()
            {
                message_type = InitialMessages.GetProperties,
                version = Constants.Version
            };
            string requestMessage = JsonConvert.SerializeObject(getPropertiesRequest);

            string responseMessage;
            try
            {
                // The callback accepts every message as the last one. The zero timeout is the same
                // as the IDAL default.
                responseMessage = await Dal.ProcessTransactionAsync(settingsService, requestMessage, IsLastMessageAndHandleEvents, timeoutLength: 0);
            }
            catch (EngineException)
            {
                // Engine errors reach the caller unchanged; any other failure becomes a
                // DeviceError EAException.
                throw;
            }
            catch (Exception)
            {
                Logger.Log(LoggingLevel.Error, "Could not receive data from PayEx when sending GetProperties");
                throw new EAException(EAException.EAErrorCode.DeviceError, "Could not receive data from PayEx when sending GetProperties");
            }

            var ret = new Dictionary<EAMProperties, string>();
            try
            {
                var response = JsonConvert.DeserializeObject<BaseResponse>(responseMessage);
                // TryGetValue sets s to null for a missing key, so each missing field is stored as
                // a null value rather than skipped.
                string s = string.Empty;
                response.data.TryGetValue("currency_code", out s);
                ret.Add(EAMProperties.CurrencyCode, CurrencyCodeService.Instance.GetCurrencyCode(s).ToString());
                response.data.TryGetValue("merchant_id", out s);
                ret.Add(EAMProperties.MerchantName, s);
                response.data.TryGetValue("model", out s);
                ret.Add(EAMProperties.DeviceType, s);
                response.data.TryGetValue("serial", out s);
                ret.Add(EAMProperties.SerialNumber, s);
                response.data.TryGetValue("software_version_name", out s);
                ret.Add(EAMProperties.DeviceVersion, s);
                response.data.TryGetValue("terminal_id", out s);
                ret.Add(EAMProperties.MerchantSite, s);
            }
            catch (JsonReaderException jex)
            {
                Logger.Log(LoggingLevel.Error, "Could not convert the answer from the device to json");
                throw new EFTException(EFTException.EFTErrorCode.EFTServiceError, "Could not parse json, received: " + responseMessage, jex);
            }

            return ret;
        }

        /// <summary>
        /// Will perform all update commands for the POS
        /// </summary>
        /// <returns>Task waiting on result</returns>
        public async Task UpdateAsync()
        {
            Logger.Log(LoggingLevel.Debug, "Starting Update");

            TransactionRequest transactionRequest = new TransactionRequest()
            {
                version = Constants.Version,
                message_type = InitialMessages.TmsUpdate
            };

            string requestMessage = JsonConvert.SerializeObject(transactionRequest);
            Logger.Log(LoggingLevel.Information, "Raw request: " + requestMessage);

            // Unlike GetPropertiesAsync, failures are not translated here. The reply is only
            // logged, never parsed.
            string data = await Dal.ProcessTransactionAsync(settingsService, requestMessage, IsLastMessageAndHandleEvents);

            Logger.Log(LoggingLevel.Information, "Raw response: " + data);
        }

        /// <summary>
        /// Returns true for every message, so no message is handled as an in-transaction event.
        /// </summary>
        bool IsLastMessageAndHandleEvents(string rawData)
        {
            return true;
        }

        /// <summary>
        /// Gets the list of supported features by the plugin
        /// </summary>
        /// <returns>List of features supported</returns>
        public async Task<List<InterfaceTypes>> GetPluginFeaturesAsync()
        {
            return await InterfaceService.GetTypesAsync(this);
        }
    }


}
