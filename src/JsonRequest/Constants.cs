namespace MelveDex.Engine.Plugin.Payex.Switch.JsonRequest
{
    public static class Constants
    {
        /// <summary>
        /// Every request built in EAManagementSwitch.cs sends this in its version field.
        /// </summary>
        public const int Version = 1;
    }
}
