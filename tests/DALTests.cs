using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Domain.Services;
using MelveDex.Engine.Plugin.Payex.Switch;
using PayexTerminal;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace MelveDex.Engine.Plugin.Payex.Tests
{
    public class DALTests : IDisposable
    {
        const string Purchase = "{\"version\":1,\"message_type\":\"init_transaction\",\"data\":{\"transaction_type\":\"purchase\",\"amount_authorized\":1000}}";

        readonly Terminal terminal = new Terminal(0, "SEK", TimeSpan.FromMilliseconds(300));
        readonly SettingsService settings = new SettingsService();
        readonly DAL dal = new DAL();

        public DALTests()
        {
            terminal.Start();
            settings.SetValue(SettingType.EFT_PayEx_IPAddress, "127.0.0.1");
            settings.SetValue(SettingType.EFT_PayEx_Port, terminal.Port);
        }

        public void Dispose() => terminal.Stop();

        [Fact]
        public async Task ReturnsTheMessageThatIsLastMessagePicksAndPassesOverTheOthers()
        {
            var seen = new List<string>();
            string last = await dal.ProcessTransactionAsync(settings, Purchase, message => { seen.Add(message); return message.Contains("\"ok\""); });

            Assert.Contains("\"amount_authorized\":1000", last);
            Assert.Equal(2, seen.Count);
            Assert.Contains("PRESENT CARD", seen[0]);
            Assert.Same(last, seen[1]);
        }

        [Fact]
        public async Task ACancelWrittenDuringTheExchangeReachesTheTerminal()
        {
            string last = await dal.ProcessTransactionAsync(settings, Purchase, message =>
            {
                if (message.Contains("PRESENT CARD"))
                {
                    Assert.True(dal.SendInTransactionMessage("{\"version\":1,\"message_type\":\"cancel\"}").Result);
                }
                return !message.Contains("PRESENT CARD") && !message.Contains("cancel_response");
            });

            Assert.Contains("TRANSACTION CANCELLED", last);
        }

        [Fact]
        public async Task SendInTransactionMessageWithNothingInFlightAnswersFalse()
        {
            Assert.False(await dal.SendInTransactionMessage("{\"version\":1,\"message_type\":\"cancel\"}"));
        }

        [Fact]
        public async Task AnAddressWhereNothingListensFails()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            settings.SetValue(SettingType.EFT_PayEx_Port, ((IPEndPoint)free.LocalEndpoint).Port);
            free.Stop();

            await Assert.ThrowsAsync<SocketException>(() => dal.ProcessTransactionAsync(settings, Purchase, message => true));
        }
    }
}
