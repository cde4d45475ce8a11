/*
 * String values placed in a request's data dictionary; each is written to the JSON exactly as
 * spelled here.
 */
namespace MelveDex.Engine.Plugin.Payex.Switch.JsonRequest
{
    public static class DataValues
    {
        public const string Purchase = "purchase";
        public const string Reversal = "reversal";
        public const string Refund = "refund";
        public const string Cancel = "cancel";
        public const string Cashback = "cashback";
    }
}
