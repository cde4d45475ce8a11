/*
 * Reply shape that also carries receipt fields as string pairs.
 */
using System.Collections.Generic;

namespace MelveDex.Engine.Plugin.Payex.Switch.JsonResponse
{
    public class TransactionResponse : BaseResponse
    {
        public Dictionary<string, string> receipt { get; set; }
    }
}
