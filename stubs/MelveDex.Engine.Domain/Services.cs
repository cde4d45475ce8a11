// Stand-in for the point-of-sale engine's domain library: logging, settings, currency codes and
// the plug-in's feature list.
using MelveDex.Engine.Domain.BarcodeReader;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelveDex.Engine.Domain.Services
{
    public enum LoggingLevel
    {
        Debug,
        Information,
        Warning,
        Error,
    }

    public interface ILogService
    {
        void Log(DateTime time, LoggingLevel level, string message);
    }

    public enum DataType
    {
        Integer,
        String,
    }

    public class Setting
    {
        public Setting(SettingType type, string description, object defaultValue, DataType dataType, Func<object, bool> validator)
        {
            Type = type;
            Description = description;
            DefaultValue = defaultValue;
            DataType = dataType;
            Validator = validator;
        }

        public SettingType Type { get; }
        public string Description { get; }
        public object DefaultValue { get; }
        public DataType DataType { get; }
        public Func<object, bool> Validator { get; }
    }

    public interface ISettingsService
    {
        void AddSetting(Setting setting);
        string GetValueString(SettingType type);
        int GetValueInt(SettingType type);
    }

    /// <summary>
    /// The settings service that the engine hands to the plug-in. A value that was never set reads
    /// as null, or 0 as an int.
    /// </summary>
    public class SettingsService : ISettingsService
    {
        readonly Dictionary<SettingType, Setting> settings = new Dictionary<SettingType, Setting>();
        readonly Dictionary<SettingType, object> values = new Dictionary<SettingType, object>();

        public void AddSetting(Setting setting)
        {
            settings[setting.Type] = setting;
            values.TryAdd(setting.Type, setting.DefaultValue);
        }

        /// <summary>
        /// Runs the setting's validator first; a validator that answers false refuses the value.
        /// </summary>
        public void SetValue(SettingType type, object value)
        {
            if (settings.TryGetValue(type, out Setting setting) && setting.Validator != null && !setting.Validator(value))
            {
                throw new ArgumentException("Invalid value for " + type);
            }
            values[type] = value;
        }

        public string GetValueString(SettingType type)
        {
            values.TryGetValue(type, out object value);
            return value?.ToString();
        }

        public int GetValueInt(SettingType type)
        {
            values.TryGetValue(type, out object value);
            return Convert.ToInt32(value);
        }
    }

    public class CurrencyCodeService
    {
        public static CurrencyCodeService Instance { get; } = new CurrencyCodeService();

        /// <summary>
        /// Takes an ISO 4217 letter or number code; an unknown or null code gives XXX.
        /// </summary>
        public CurrencyCode GetCurrencyCode(string code)
        {
            if (int.TryParse(code, out int number))
            {
                return Enum.IsDefined(typeof(CurrencyCode), number) ? (CurrencyCode)number : CurrencyCode.XXX;
            }
            return Enum.TryParse(code, true, out CurrencyCode currencyCode) ? currencyCode : CurrencyCode.XXX;
        }
    }

    public enum InterfaceTypes
    {
        EAManagement,
        ExternalConfiguration,
        BarcodeReader,
        EFT,
        PED,
    }

    public static class InterfaceService
    {
        /// <summary>
        /// The feature kinds that a plug-in object offers: the interfaces that it implements, and
        /// the EFT and barcode reader services that it hands out.
        /// </summary>
        public static Task<List<InterfaceTypes>> GetTypesAsync(object plugin)
        {
            var types = new List<InterfaceTypes>();
            if (plugin is IEAManagement eaManagement)
            {
                types.Add(InterfaceTypes.EAManagement);
                IEFT eft = eaManagement.GetEFT();
                if (eft != null)
                {
                    types.Add(InterfaceTypes.EFT);
                    if (eft is IPED)
                    {
                        types.Add(InterfaceTypes.PED);
                    }
                }
            }
            if (plugin is IExternalConfiguration)
            {
                types.Add(InterfaceTypes.ExternalConfiguration);
            }
            if (plugin is IBarcodeReader barcodeReader && barcodeReader.GetBarcodeReaderService() != null)
            {
                types.Add(InterfaceTypes.BarcodeReader);
            }
            return Task.FromResult(types);
        }
    }
}
