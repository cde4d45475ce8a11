namespace MelveDex.Engine.Plugin.Payex.Switch.JsonResponse
{
    /// <summary>
    /// How PX communicates with us within a transaction, this is what the Plugin can receive
    /// </summary>
    public static class InTransactionMessages
    {
        /// <summary>
        /// message_type values that can arrive while a transaction is still running.
        /// </summary>
        public const string CardData = "card_data";
        public const string DialogInput = "dialog_input";
        public const string TransactionEvent = "event";
        public const string GetAuthCode = "get_auth_code";
        public const string IntermediateResponse = "intermediate_response";
        public const string Ping = "ping";
        public const string WaitingForEcr = "waiting_for_ecr";
    }
}
