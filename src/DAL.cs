/*
 * Carries one request to the terminal on each call and returns the reply that the caller's
 * predicate accepts as the last one. ProcessTransactionAsync reads host and port from the settings
 * at call time and opens a new TCP connection. It writes the request as one newline-ended UTF-8
 * line, then reads lines until isLastMessage accepts one, and the connection is disposed when the
 * call ends. While that read loop runs, inTransactionWriter holds the open writer, so
 * SendInTransactionMessage can write into the same exchange; outside the loop the field is null.
 */
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Domain.Services;
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MelveDex.Engine.Plugin.Payex.Switch
{
    /// <summary>
    /// The default link to the terminal: one TCP connection an exchange, one JSON message a line.
    /// The address is read from the settings on every exchange.
    /// </summary>
    public class DAL : IDAL
    {
        /// <summary>
        /// Shared by the two public methods: set only after the request line is written and cleared
        /// in the finally block, so once ProcessTransactionAsync returns or throws,
        /// SendInTransactionMessage answers false.
        /// </summary>
        StreamWriter inTransactionWriter;

        /// <summary>
        /// Writes the request, then reads until isLastMessage accepts a message and returns it.
        /// timeoutLength is milliseconds to wait for each message; 0 waits without limit.
        /// </summary>
        public async Task<string> ProcessTransactionAsync(ISettingsService settingsService, string request, Func<string, bool> isLastMessage, int timeoutLength = 0)
        {
            string host = settingsService.GetValueString(SettingType.EFT_PayEx_IPAddress);
            int port = settingsService.GetValueInt(SettingType.EFT_PayEx_Port);
            Logger.Log(LoggingLevel.Debug, "DAL connecting to " + host + ":" + port);

            using (TcpClient client = new TcpClient())
            {
                await client.ConnectAsync(host, port);
                NetworkStream stream = client.GetStream();
                StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                // UTF8Encoding(false) writes no byte order mark, so the first bytes on the wire
                // are the request itself; AutoFlush sends each line at once instead of holding it
                // in the buffer until disposal.
                StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };

                Logger.Log(LoggingLevel.Debug, "DAL sending: " + request);
                await writer.WriteLineAsync(request);
                // Set after the request is written, so a message sent in the transaction cannot
                // reach the terminal ahead of the request.
                inTransactionWriter = writer;
                try
                {
                    while (true)
                    {
                        string message = await ReadMessageAsync(reader, timeoutLength);
                        // ReadLineAsync gives null when the terminal has closed its side, so null
                        // is the end of the stream, not an empty message.
                        if (message == null)
                        {
                            Logger.Log(LoggingLevel.Error, "The terminal closed the connection before the last message");
                            throw new IOException("The terminal closed the connection before the last message");
                        }

                        Logger.Log(LoggingLevel.Debug, "DAL received: " + message);
                        // Lines the predicate rejects are only logged and the loop reads on.
                        if (isLastMessage(message))
                        {
                            return message;
                        }
                    }
                }
                finally
                {
                    inTransactionWriter = null;
                }
            }
        }

        private static async Task<string> ReadMessageAsync(StreamReader reader, int timeoutLength)
        {
            // Any value of 0 or less, not just 0, reads with no limit.
            if (timeoutLength <= 0)
            {
                return await reader.ReadLineAsync();
            }

            // A new token is made for each line, so the limit applies to each message separately,
            // not to the whole exchange: with 30000 ms and three lines that each come 20 s apart,
            // the call takes 60 s and does not time out.
            using (CancellationTokenSource timeout = new CancellationTokenSource(timeoutLength))
            {
                try
                {
                    return await reader.ReadLineAsync(timeout.Token);
                }
                catch (OperationCanceledException)
                {
                    Logger.Log(LoggingLevel.Error, "No message from the terminal within " + timeoutLength + " ms");
                    throw new TimeoutException("No message from the terminal within " + timeoutLength + " ms");
                }
            }
        }

        /// <summary>
        /// Writes a message on the exchange in flight; false when none is.
        /// </summary>
        public async Task<bool> SendInTransactionMessage(string message)
        {
            // Copied into a local so that the finally block clearing the field between the null
            // check and the write cannot cause a null dereference.
            StreamWriter writer = inTransactionWriter;
            if (writer == null)
            {
                return false;
            }

            Logger.Log(LoggingLevel.Debug, "DAL sending in transaction: " + message);
            await writer.WriteLineAsync(message);
            return true;
        }
    }
}
