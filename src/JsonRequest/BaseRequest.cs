/*
 * Request envelope serialized by Json.NET, whose property names become the JSON keys.
 */
namespace MelveDex.Engine.Plugin.Payex.Switch.JsonRequest
{
    public class BaseRequest
    {
        public int version { get; set; }
        public string message_type { get; set; }
    }
}
