// The engine's part: loads the plug-in with the default DAL, points it at the terminal and runs
// one typed command a line. Start: dotnet run --project examples/Host -- HOST PORT
using System.Globalization;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Domain.Services;
using MelveDex.Engine.Plugin.Payex;

// Both values must be set before the plug-in makes any exchange. A missing argument throws before
// anything else runs. The port is stored as a string and turned into an int only when the DAL
// reads it.
var settings = new SettingsService();
settings.SetValue(SettingType.EFT_PayEx_IPAddress, args[0]);
settings.SetValue(SettingType.EFT_PayEx_Port, args[1]);

var eaManagement = new PayexEAManagement(null, settings);
eaManagement.SetLogService(new ErrorLog());
// Subscribed before InitAsync, so a status change caused by the first connection attempt is
// printed.
eaManagement.ConnectionStatusChanged += status => Console.WriteLine("Connection: " + status);
IEFT eft = eaManagement.GetEFT();
eft.ProgressUpdate += message => Console.WriteLine("Progress: " + message);

bool inTransaction = false;
// Ctrl+C while a command runs sets e.Cancel, which stops the process from ending, and asks the
// terminal to cancel instead. Outside a command, Ctrl+C ends the host as usual.
Console.CancelKeyPress += (sender, e) =>
{
    if (inTransaction)
    {
        e.Cancel = true;
        _ = eft.CancelAsync();
    }
};

await eaManagement.InitAsync();
Console.WriteLine("Commands: status, properties, features, update, set SETTING VALUE, purchase TOTAL CURRENCY [CASHBACK] [TIP], refund TOTAL CURRENCY, void EFT_TRANSACTION_ID TOTAL CURRENCY, last, raw");

string line;
// ReadLine gives null at end of input, for example on Ctrl+Z or a closed pipe, which ends the
// loop.
while ((line = Console.ReadLine()) != null)
{
    // RemoveEmptyEntries makes repeated spaces count as one separator, so a blank or all-space
    // line gives no words and is skipped.
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }

    try
    {
        // Set for every command, not only payments, and cleared in finally, so a failed command
        // still clears it.
        inTransaction = true;
        switch (words[0])
        {
            case "status":
                Console.WriteLine("Status: " + await eaManagement.GetConnectionStatusAsync() + ", paired: " + await eaManagement.IsPairedAsync());
                break;
            case "properties":
                foreach (var property in await eaManagement.GetPropertiesAsync())
                {
                    Console.WriteLine(property.Key + ": " + property.Value);
                }
                break;
            case "features":
                Console.WriteLine("Features: " + string.Join(", ", await eaManagement.GetPluginFeaturesAsync()));
                break;
            case "update":
                await eaManagement.UpdateAsync();
                Console.WriteLine("Update done");
                break;
            case "set":
                // Enum.Parse is case-sensitive, and an unknown name throws; too few words throws
                // an index error. Both are caught below and printed. The value is stored as a
                // string.
                settings.SetValue(Enum.Parse<SettingType>(words[1]), words[2]);
                Console.WriteLine(words[1] + " = " + words[2]);
                break;
            case "purchase":
                // Each command gets a new GUID as its TransactionId. For "purchase 12.50 SEK 5 2",
                // Amounts reads total 12.50, SEK, cashback 5 and tip 2.
                Print(await eft.PurchaseAsync(new PurchaseRequest { TransactionId = Guid.NewGuid().ToString(), AmountBreakdown = Amounts(words, 1) }));
                break;
            case "refund":
                Print(await eft.RefundAsync(new RefundRequest { TransactionId = Guid.NewGuid().ToString(), AmountBreakdown = Amounts(words, 1) }));
                break;
            case "void":
                // The terminal's reference is words[1], so the amounts start at words[2]: "void
                // 000000000001 12.50 SEK".
                Print(await eft.VoidAsync(new VoidRequest { TransactionId = Guid.NewGuid().ToString(), EFTTransactionId = words[1], AmountBreakdown = Amounts(words, 2) }));
                break;
            case "last":
                Print(await eft.GetTransactionAsync());
                break;
            case "raw":
                Console.WriteLine(await eft.GetLastRawTransactionDataAsync());
                break;
            default:
                Console.WriteLine("Unknown command: " + words[0]);
                break;
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine("Error: " + ex.Message);
    }
    finally
    {
        inTransaction = false;
    }
}

// Parses with the invariant culture, so the decimal point is always "." whatever the machine's
// locale. For words ["refund","10","752"] and first 1: the total is 10, the currency is found from
// the number 752, and cashback and tip are 0 because the array has only 3 words.
static AmountBreakdown Amounts(string[] words, int first) => new AmountBreakdown
{
    TotalAmount = decimal.Parse(words[first], CultureInfo.InvariantCulture),
    CurrencyCode = CurrencyCodeService.Instance.GetCurrencyCode(words[first + 1]),
    CashbackAmount = words.Length > first + 2 ? decimal.Parse(words[first + 2], CultureInfo.InvariantCulture) : 0,
    TipAmount = words.Length > first + 3 ? decimal.Parse(words[first + 3], CultureInfo.InvariantCulture) : 0,
};

// Null amounts and null receipts are skipped. Money is printed with two decimals in the invariant
// culture.
static void Print(TransactionResponse response)
{
    Console.WriteLine($"Result: {response.ResultCode}, {response.AuthorizationStatus}, TransactionType: {response.TransactionType}, Reference: {response.EFTTransactionId}");
    var amounts = response.AmountBreakdown;
    if (amounts != null)
    {
        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "Total: {0:0.00} {1}, cashback: {2:0.00}, tip: {3:0.00}, surcharge: {4:0.00}, VAT: {5:0.00}",
            amounts.TotalAmount, amounts.CurrencyCode, amounts.CashbackAmount, amounts.TipAmount, amounts.SurchargeAmount, amounts.TaxAmount));
    }
    Console.WriteLine("Message: " + response.EftMessage);
    Console.WriteLine($"Card: {response.CardIssuer} {response.MaskedCardNumber} ({response.TenderType}, {response.VerificationMethod})");
    // The customer copy is printed before the merchant copy.
    foreach (var receipt in new[] { response.CustomerReceipt, response.MerchantReceipt })
    {
        if (receipt != null)
        {
            Console.WriteLine($"--- {receipt.Type} receipt ---");
            foreach (var receiptLine in receipt.Lines)
            {
                Console.WriteLine(receiptLine.Line);
            }
        }
    }
}

class ErrorLog : ILogService
{
    /// <summary>
    /// Writes to standard error, so log lines can be redirected apart from the command output on
    /// standard output.
    /// </summary>
    public void Log(DateTime time, LoggingLevel level, string message) => Console.Error.WriteLine($"{time:HH:mm:ss} {level}: {message}");
}
