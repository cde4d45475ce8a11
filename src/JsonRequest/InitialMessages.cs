/*
 * message_type strings that start an exchange with the device, each sent alongside version
 * Constants.Version.
 */
namespace MelveDex.Engine.Plugin.Payex.Switch.JsonRequest
{
    public static class InitialMessages
    {
        public const string GetCardData = "get_card_data";
        public const string GetLastTransaction = "get_last_transaction";
        /// <summary>
        /// Sent by GetPropertiesAsync; the reply's data supplies currency, merchant, model, serial,
        /// software version and terminal values.
        /// </summary>
        public const string GetProperties = "get_properties";
        public const string LoadInitialKey = "load_initial_key";
        public const string PingServer = "ping_server";
        public const string PrintLastReceipt = "print_last_receipt";
        public const string ReadCardQuietly = "read_card_quietly";
        public const string SendFile = "send_file";
        public const string SetProperties = "set_properties";
        public const string StartTmsWithPpa = "start_tms_with_ppa";
        public const string InitTransaction = "init_transaction";
        public const string StopReadCardQuitely = "stop_read_card_quitely";
        public const string SystemUpdate = "system_update";
        /// <summary>
        /// Sent by UpdateAsync as a TransactionRequest whose data dictionary is left unset.
        /// </summary>
        public const string TmsUpdate = "tms_update";
        public const string SendOfflines = "send_offlines";
    }
}
