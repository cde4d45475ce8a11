// Stand-in for the point-of-sale engine's domain library: the card payment (EFT) types that the
// plug-in names.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelveDex.Engine.Domain.EFT
{
    /// <summary>
    /// Members carry their ISO 4217 numbers.
    /// </summary>
    public enum CurrencyCode
    {
        DKK = 208,
        NOK = 578,
        SEK = 752,
        GBP = 826,
        USD = 840,
        EUR = 978,
        XXX = 999,
    }

    public class EFTException : EngineException
    {
        public enum EFTErrorCode
        {
            GenericError,
            UnknownError,
            MethodIsNotSupported,
            ResponseFromDeviceIncorrectFormat,
            EFTServiceError,
        }

        public EFTException(EFTErrorCode errorCode, string message, Exception innerException = null) : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        public EFTErrorCode ErrorCode { get; }
    }

    public enum ParamName
    {
        AmountBreakdown,
        AmountBreakdown_TotalAmount,
        AmountBreakdown_CashbackAmount,
        AmountBreakdown_TipAmount,
        CurrencyCode,
    }

    public class EFTArgumentException : EFTException
    {
        public EFTArgumentException(EFTErrorCode errorCode, ParamName paramName, string message) : base(errorCode, message)
        {
            ParamName = paramName;
        }

        public EFTArgumentException(EFTErrorCode errorCode, ParamName paramName, string value, string message) : this(errorCode, paramName, message + ": " + value)
        {
        }

        public ParamName ParamName { get; }
    }

    public delegate void EFTProgressUpdate(string message);

    public class AmountBreakdown
    {
        public decimal TotalAmount { get; set; }
        public decimal CashbackAmount { get; set; }
        public decimal TipAmount { get; set; }
        public decimal SurchargeAmount { get; set; }
        public decimal TaxAmount { get; set; }
        public CurrencyCode CurrencyCode { get; set; } = CurrencyCode.XXX;
    }

    public class BaseRequest
    {
        public string TransactionId { get; set; }
        public AmountBreakdown AmountBreakdown { get; set; }
    }

    public class PurchaseRequest : BaseRequest
    {
        public bool ManualEntry { get; set; }
    }

    public class RefundRequest : BaseRequest
    {
    }

    public class VoidRequest : BaseRequest
    {
        public string EFTTransactionId { get; set; }
    }

    public enum AuthorizationStatus
    {
        Authorized,
        Declined,
        DeclinedByHost,
        Failed,
        Reversed,
    }

    /// <summary>
    /// The first member, Declined, is the default.
    /// </summary>
    public enum ResultCode
    {
        Declined,
        Approved,
    }

    public enum EFTVerificationMethod
    {
        Unknown,
        Signature,
        PINOnline,
        PINOffline,
        PINOfflineAndSignature,
        PINOnlineAndSignature,
        NoCVM,
    }

    public enum TenderType
    {
        CreditCard,
        Cash,
        DebitCard,
        RewardCard,
    }

    public enum TransactionType
    {
        Unknown,
        Purchase,
        Refund,
        Void,
    }

    public enum SessionResponse
    {
        NotSupported,
    }

    public class ReceiptLine
    {
        public string Line { get; set; }
    }

    public class Receipt
    {
        public enum ReceiptType
        {
            Merchant,
            Customer,
        }

        public Receipt(ReceiptType type)
        {
            Type = type;
        }

        public ReceiptType Type { get; }
        public List<ReceiptLine> Lines { get; } = new List<ReceiptLine>();
    }

    public class TransactionResponse
    {
        public string TransactionId { get; set; }
        public string EFTTransactionId { get; set; }
        public ResultCode ResultCode { get; set; }
        public AuthorizationStatus AuthorizationStatus { get; set; }
        public TransactionType TransactionType { get; set; }
        public EFTVerificationMethod VerificationMethod { get; set; }
        public TenderType TenderType { get; set; }
        public string EftMessage { get; set; }
        public string MaskedCardNumber { get; set; }
        public string CardIssuer { get; set; }
        public AmountBreakdown AmountBreakdown { get; set; }
        public Receipt CustomerReceipt { get; set; }
        public Receipt MerchantReceipt { get; set; }
    }

    public interface IPED
    {
        bool HasJournalScreen { get; }
    }

    public interface IEFT
    {
        event EFTProgressUpdate ProgressUpdate;
        Task<TransactionResponse> PurchaseAsync(PurchaseRequest purchaseRequest);
        Task<TransactionResponse> RefundAsync(RefundRequest refundRequest);
        Task<TransactionResponse> VoidAsync(VoidRequest voidRequest);
        Task<TransactionResponse> GetTransactionAsync(string terminalReferenceID = "");
        Task<string> GetLastRawTransactionDataAsync();
        Task CancelAsync();
        Task SendBatch();
        Task<SessionResponse> StartSessionAsync(string clientReferenceId);
        Task<SessionResponse> FinishSessionAsync();
    }
}
