/*
 * A request with a data dictionary; UpdateAsync leaves it null.
 */
using System.Collections.Generic;

namespace MelveDex.Engine.Plugin.Payex.Switch.JsonRequest
{
    public class TransactionRequest : BaseRequest
    {
        public Dictionary<string, object> data { get; set; }
    }
}
