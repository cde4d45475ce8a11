namespace MelveDex.Engine.Plugin.Payex.Switch.JsonRequest
{
    public static class Constants
    {
        /// <summary>
        /// Every request sends this in its version field.
        /// </summary>
        public const int Version = 1;
    }
}
