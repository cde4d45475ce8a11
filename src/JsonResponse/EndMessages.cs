/*
 * message_type strings for device replies; the shown callback does not check any of them and
 * treats every raw message as the last.
 */
namespace MelveDex.Engine.Plugin.Payex.Switch.JsonResponse
{
    public static class EndMessages
    {
        public const string FileContents = "file_contents";
        public const string Properties = "properties";
        public const string ConnectionFailure = "connection_failure";
        public const string ConnectionSuccess = "connection_success";
        public const string SystemUpdateStatus = "system_update_status";
        public const string NotOk = "not_ok";
        public const string Ok = "ok";
    }
}
