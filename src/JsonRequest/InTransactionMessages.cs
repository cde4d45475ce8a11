namespace MelveDex.Engine.Plugin.Payex.Switch.JsonRequest
{
    /// <summary>
    /// These is what the Plugin is allowed to send back to PX within a transaction
    /// </summary>
    public static class InTransactionMessages
    {
        /// <summary>
        /// This class has the same name as JsonResponse.InTransactionMessages.
        /// EAManagementSwitch.cs imports both namespaces, so an unqualified use there would not
        /// compile.
        /// </summary>
        public const string Abort = "abort";
        public const string AddData = "add_data";
        public const string Amount = "amount";
        public const string AuthCode = "auth_code";
        public const string BypassPin = "bypass_pin";
        public const string Cancel = "cancel";
        public const string ContinueTransaction = "continue";
        public const string DisplayDialog = "display_dialog";
        public const string ForceOnline = "force_online";
        public const string MarkPaymentCard = "mark_payment_card";
        public const string Pong = "pong";
        public const string Proceed = "proceed";
    }
}
