/*
 * Adds nothing to EFTSwitch; it only passes the management object to the base constructor.
 */
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Plugin.Payex.Switch;

namespace MelveDex.Engine.Plugin.Payex
{
    public class PayexEFT : EFTSwitch
    {
        public PayexEFT(IEAManagement eaManagement) : base(eaManagement)
        {
        }
    }
}
