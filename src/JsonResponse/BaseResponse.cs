/*
 * Shape that replies are deserialized into; GetPropertiesAsync looks up device values in data by
 * key.
 */
using System.Collections.Generic;

namespace MelveDex.Engine.Plugin.Payex.Switch.JsonResponse
{
    public class BaseResponse
    {
        public int version { get; set; }
        public string message_type { get; set; }
        public Dictionary<string, string> data { get; set; }
    }
}
