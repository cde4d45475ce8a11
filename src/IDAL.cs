/*
 * Contract for sending a serialized JSON request to the device, returning the reply string, plus
 * sending messages during a transaction.
 */
using MelveDex.Engine.Domain.Services;
using System;
using System.Threading.Tasks;

namespace MelveDex.Engine.Plugin.Payex.Switch
{
    public interface IDAL
    {
        /// <summary>
        /// The shown callback passed as isLastMessage always returns true.
        /// </summary>
        Task<string> ProcessTransactionAsync(ISettingsService settingsService, string request, Func<string, bool> isLastMessage, int timeoutLength = 0);
        Task<bool> SendInTransactionMessage(string message);
    }
}
