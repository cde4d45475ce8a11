// Stand-in for the point-of-sale engine's domain library: the external accessory (terminal)
// management types that the plug-in names.
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelveDex.Engine.Domain.ExternalAccessoryManagement
{
    public enum SettingType
    {
        EFT_PayEx_IPAddress,
        EFT_PayEx_Port,
        EFT_PayEx_MerchantID,
        EFT_PayEx_ReceiptSize,
        EFT_PayEx_CustomerReceiptType,
    }

    public enum ConnectionStatus
    {
        Disconnected,
        Connected,
    }

    public enum EAMProperties
    {
        CurrencyCode,
        MerchantName,
        DeviceType,
        SerialNumber,
        DeviceVersion,
        MerchantSite,
    }

    public delegate void ConnectionStatusChanged(ConnectionStatus status);

    public delegate void PairingEventHandler(string pairingCode);

    public class EAException : EngineException
    {
        public enum EAErrorCode
        {
            DeviceError,
            UnknownEaManagement,
            NotConnected,
        }

        public EAException(EAErrorCode errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public EAErrorCode ErrorCode { get; }
    }

    public interface IExternalConfiguration
    {
        ISettingsService GetSettingsService();
    }

    public interface IEAManagement
    {
        Task InitAsync();
        Task ReconnectAsync();
        Task TerminateAsync();
        Task<bool> IsPairedAsync();
        bool IsPaired { get; }
        void EnteringForegroundAsync();
        void EnteringBackgroundAsync();
        Task<ConnectionStatus> GetConnectionStatusAsync();
        Task<bool> PairDeviceAsync(string pin = null);
        Task<bool> UnpairDeviceAsync();
        IEFT GetEFT();
        void SetLogService(ILogService logService);
        event ConnectionStatusChanged ConnectionStatusChanged;
        event PairingEventHandler PairingCodeCreated;
        Task<Dictionary<EAMProperties, string>> GetPropertiesAsync();
        Task UpdateAsync();
        Task<List<InterfaceTypes>> GetPluginFeaturesAsync();
    }
}
