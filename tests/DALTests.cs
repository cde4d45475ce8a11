/*
 * Exercises the DAL on its own, outside the plug-in, against the address and port settings the
 * shared base class prepares for each test.
 */
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Plugin.Payex.Switch;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace MelveDex.Engine.Plugin.Payex.Tests
{
    public class DALTests : WithTerminal
    {
        const string PurchaseMessage = "{\"version\":1,\"message_type\":\"init_transaction\",\"data\":{\"transaction_type\":\"purchase\",\"amount_authorized\":1000}}";

        readonly DAL dal = new DAL();

        [Fact]
        public async Task SendInTransactionMessageWithNothingInFlightAnswersFalse()
        {
            Assert.False(await dal.SendInTransactionMessage("{\"version\":1,\"message_type\":\"cancel\"}"));
        }

        [Fact]
        public async Task AnAddressWhereNothingListensFails()
        {
            // Binding to port 0 makes the system pick a free port, and stopping the listener right
            // after leaves nothing listening there, so the connect must fail with a
            // SocketException.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            settings.SetValue(SettingType.EFT_PayEx_Port, ((IPEndPoint)free.LocalEndpoint).Port);
            free.Stop();

            await Assert.ThrowsAsync<SocketException>(() => dal.ProcessTransactionAsync(settings, PurchaseMessage, message => true));
        }
    }
}
