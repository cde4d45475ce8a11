/*
 * Registers two receipt settings for the plugin on the given settings service, each with a
 * default, a data type and a validator; the line width must parse as an integer above 10, while
 * the receipt name text is accepted as given.
 */
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Domain.Services;
using System;

namespace MelveDex.Engine.Plugin.Payex
{
    internal static class Settings
    {
        internal static ISettingsService CreateSettings(ISettingsService settingsService)
        {
            settingsService.AddSetting(new Setting(SettingType.EFT_PayEx_ReceiptSize,
                                  "Number of characters in the receipt line", 40,
                                  DataType.Integer,
                                  ValidateReceiptLineWidth));

            settingsService.AddSetting(new Setting(SettingType.EFT_PayEx_CustomerReceiptType,
                                  "User name displayed on receipt", "Draderex",
                                  DataType.String,
                                  ValidateUserFieldOnReceipt));
            // Returns the same service passed in, so registrations can be chained.
            return settingsService;
        }

        private static bool ValidateUserFieldOnReceipt(object value)
        {
            value.ToString();
            return true;
        }

        private static bool ValidateReceiptLineWidth(object value)
        {
            int numberOfCharacters;
            // Parses the text form, so both 40 and "40" pass; invalid input throws instead of
            // returning false.
            if (!int.TryParse(value.ToString(), out numberOfCharacters))
                throw new ArgumentException("Line width must be an interger value.");

            // A width of 10 is rejected and 11 accepted; the default of 40 passes.
            if (numberOfCharacters <= 10)
                throw new ArgumentException("Line width must be larger than 10");

            if (numberOfCharacters > int.MaxValue)
                throw new ArgumentException($"Line width can't be bigger than {int.MaxValue}.");

            return true;
        }
    }
}
