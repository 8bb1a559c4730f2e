/*
 * Exercises TestTierServerProtocolService over real loopback sockets. One test sends an SDU and
 * reads it back using its announced size; the other runs a fake server that acknowledges a wrong
 * size, which TestProzessorClient must refuse with an exception.
 */
using CatChecker.Library;
using CatChecker.TestLibrary;
using CatChecker.TestProzessor;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

public class ProtocolTests
{
    [Fact]
    public void SduArrivesEqualInItsAnnouncedSize()
    {
        TcpListener listener = new TcpListener(TestTier.localAddress, 0);
        listener.Start();
        TestTierServerProtocolServiceDataUnit sent = new TestTierServerProtocolServiceDataUnit
        {
            protocolCommand = TestTierServerProtocol.protocolCommands.response_result,
            data = new TestResult { testID = 7, message = "ok", state = TestState.failed }
        };
        int size;
        // The client connects and writes before the server accepts; the connection waits in the
        // listener's backlog and the bytes in the socket buffer.
        using (TcpClient client = new TcpClient(TestTier.localAddress.ToString(), ((IPEndPoint)listener.LocalEndpoint).Port))
        {
            TestTierServerProtocolService service = new TestTierServerProtocolService(sent, client.GetStream());
            size = service.getDataSizeForSDU(sent);
            service.pushData(client);
        }
        using (TcpClient server = listener.AcceptTcpClient())
        {
            TestTierServerProtocolServiceDataUnit got = new TestTierServerProtocolService(null, server.GetStream()).getData(server, size);
            TestResult result = (TestResult)got.data;
            Assert.Equal(sent.protocolCommand, got.protocolCommand);
            // Comparing arrays checks each element in turn, so one assertion covers all three
            // fields.
            Assert.Equal(new object[] { 7, "ok", TestState.failed }, new object[] { result.testID, result.message, result.state });
            // A read returning 0 shows the stream held exactly size bytes before the sender
            // closed.
            Assert.Equal(0, server.GetStream().Read(new byte[1], 0, 1));
        }
        listener.Stop();
    }

    [Fact]
    public async Task ClientRefusesAWrongSizeAcknowledgement()
    {
        TcpListener listener = new TcpListener(TestTier.localAddress, 0);
        listener.Start();
        Task server = Task.Run(() =>
        {
            using (TcpClient peer = listener.AcceptTcpClient())
            {
                TestTierServerProtocolService service = new TestTierServerProtocolService(null, peer.GetStream());
                // The client's size announcement is read with -1, since its own length is not
                // known in advance.
                int size = Convert.ToInt32(service.getData(peer, -1).data);
                // Acknowledges one more than announced, so 250 announced comes back as 251.
                service.sdu = new TestTierServerProtocolServiceDataUnit { protocolCommand = TestTierServerProtocol.protocolCommands.ack_notify_dataSize, data = size + 1 };
                service.pushData(peer);
            }
        });
        TestProzessorClient client = new TestProzessorClient(((IPEndPoint)listener.LocalEndpoint).Port);
        Exception e = Assert.Throws<Exception>(() => client.sendError("x"));
        Assert.StartsWith("ACK'ed size problem", e.Message);
        // Awaiting rethrows any exception from the fake server, so its failures fail the test.
        await server;
        listener.Stop();
    }
}
