/*
 * Keys for a request's data dictionary, sent exactly as spelled, so TaxAmount goes out as
 * vat_amount, not tax_amount.
 */
namespace MelveDex.Engine.Plugin.Payex.Switch.JsonRequest
{
    public static class DataKeys
    {
        public const string AmountAuthorized = "amount_authorized";
        public const string AmountOther = "amount_other";
        public const string TransactionType = "transaction_type";
        public const string AmountSurcharge = "amount_surcharge";
        public const string TipAmount = "tip_amount";
        public const string TaxAmount = "vat_amount";
    }
}
