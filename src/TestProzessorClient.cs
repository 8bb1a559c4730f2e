/*
 * Runs one request/response exchange at a time with a test server over a TCP connection to the
 * local address, which is opened when the client is constructed. Each public request builds a
 * protocol data unit with a command and optional data and passes it to
 * transmitToServerAndGetResponse. That method announces the unit's size, waits for a matching
 * acknowledgement, then pushes the unit and returns the server's reply. Error replies become
 * exceptions through handleServerError, and other unexpected replies end in a null result or are
 * ignored. All exchanges share the single _tcpClient, and shutdown must come last because it sends
 * a shutdown command before closing the socket.
 */
using CatChecker.Library.Log;
using CatChecker.TestLibrary;
using System;
using System.Net.Sockets;
using System.Threading;

namespace CatChecker.TestProzessor
{
    public class TestProzessorClient
    {
        /// <summary>
        /// Port the constructor connects to; changing it later does not reconnect.
        /// </summary>
        public int tcpServerPort { get; set; }
        /// <summary>
        /// Sent as the data of requestTestConfiguration, so it must be set before that call;
        /// otherwise the default 0 is sent.
        /// </summary>
        public int testIdToRun
        {
            get { return _testIdToRun; }
            set { _testIdToRun = value; }
        }

        private int _testIdToRun;
        /// <summary>
        /// Fetched when the client is constructed; Main creates the client only after
        /// initializeLogger has set up the logger instance.
        /// </summary>
        private ILogger _logger = LoggerFactory.getInstance(typeof(TestProzessorClient));
        private TcpClient _tcpClient = null;

        public TestProzessorClient(int tcpPort)
        {
            tcpServerPort = tcpPort;
            // The TcpClient(string, int) constructor connects synchronously, so an unreachable
            // port throws a SocketException here, before any request is made.
            _tcpClient = new TcpClient(TestTier.localAddress.ToString(), tcpServerPort);
            _tcpClient.Client.DontFragment = true;
        }

        /// <summary>
        /// The shutdown command needs the open stream, so it goes before Close; if the exchange
        /// throws, Close is skipped.
        /// </summary>
        public void shutdown()
        {
            sendByeToServer();
            _tcpClient.Close();
        }

        // requested the setup from server on which tests must run
        public TestSetup requestTestSetup()
        {
            _logger.message("#TestProzessorClient# requesting setup...");
            TestTierServerProtocolServiceDataUnit sdu_request_setup = new TestTierServerProtocolServiceDataUnit();
            sdu_request_setup.protocolCommand = TestTierServerProtocol.protocolCommands.request_setup;

            // send protocol command, recieve response
            TestTierServerProtocolServiceDataUnit sdu = transmitToServerAndGetResponse(sdu_request_setup);
            // An error reply throws. A reply with any command other than response_setup falls
            // through to the null return.
            if (sdu.protocolCommand == TestTierServerProtocol.protocolCommands.error)
            {
                handleServerError(sdu);
            }
            else if (sdu.protocolCommand == TestTierServerProtocol.protocolCommands.response_setup)
            {
                _logger.message("#TestProzessorClient# recieved setup ...");
                // The data is cast directly, so a payload of another type throws
                // InvalidCastException.
                return (TestSetup)sdu.data;
            }

            return null;
        }

        public TestTierConfigurationEntry requestTestConfiguration()
        {
            _logger.message("#TestProzessorClient# request testconfiguration of nr. " + _testIdToRun);
            TestTierConfigurationEntry result = null;

            // compose SDU
            TestTierServerProtocolServiceDataUnit sdu_request_testCfg = new TestTierServerProtocolServiceDataUnit();
            sdu_request_testCfg.protocolCommand = TestTierServerProtocol.protocolCommands.request_testConfigEntry;
            // The test id travels as a boxed int in the unit's data.
            sdu_request_testCfg.data = _testIdToRun;

            // send to server, recieve response
            TestTierServerProtocolServiceDataUnit sdu = transmitToServerAndGetResponse(sdu_request_testCfg);
            if (sdu.protocolCommand == TestTierServerProtocol.protocolCommands.error)
            {
                handleServerError(sdu);
            }
            else if (sdu.protocolCommand == TestTierServerProtocol.protocolCommands.response_testConfigEntry)
            {
                _logger.message("#TestProzessorClient# recieved test configuration...");
                result = (TestTierConfigurationEntry)sdu.data;
            }

            // Stays null when the reply is neither an error nor response_testConfigEntry.
            return result;
        }

        // requests a test result from the server (usually a previous (pre)constraint test)
        public TestResult requestTestResult(int testID)
        {
            TestResult result = null;
            _logger.message("#TestProzessorClient# request testresult of nr. " + testID);

            // compose SDU
            TestTierServerProtocolServiceDataUnit sdu_request_testRes = new TestTierServerProtocolServiceDataUnit();
            sdu_request_testRes.protocolCommand = TestTierServerProtocol.protocolCommands.request_testResult;
            sdu_request_testRes.data = testID;

            // send to server
            TestTierServerProtocolServiceDataUnit sdu = transmitToServerAndGetResponse(sdu_request_testRes);
            // Logged before the command is checked, so error replies also appear in the log.
            _logger.message("#TestProzessorClient# recieving data... " + sdu.ToString());
            if (sdu.protocolCommand == TestTierServerProtocol.protocolCommands.error)
            {
                handleServerError(sdu);
            }
            else if (sdu.protocolCommand == TestTierServerProtocol.protocolCommands.response_testResult)
            {
                // A response_testResult with null data means the server has no result for that id;
                // result then stays null and no cast is attempted.
                if (sdu.data != null)
                {
                    _logger.message("#TestProzessorClient# recieved constraint result from test " + ((TestResult)sdu.data).testID);
                    result = (TestResult)sdu.data;
                }
            }

            return result;
        }

        public void sendTestResult(TestResult result)
        {
            _logger.message("#TestProzessorClient# sending test result...");
            TestTierServerProtocolServiceDataUnit sdu_sendResult = new TestTierServerProtocolServiceDataUnit();
            // Sent under the response_result command. Any reply other than ack_response_result,
            // error replies included, is neither logged nor thrown.
            sdu_sendResult.protocolCommand = TestTierServerProtocol.protocolCommands.response_result;
            sdu_sendResult.data = result;

            // send to server
            TestTierServerProtocolServiceDataUnit sdu = transmitToServerAndGetResponse(sdu_sendResult);
            if (sdu.protocolCommand == TestTierServerProtocol.protocolCommands.ack_response_result)
            {
                _logger.message("#TestProzessorClient# server recieved result..");
            }
        }

        /// <summary>
        /// Reports a message to the server as notify_error; only an ack_error reply is logged, and
        /// other replies are ignored.
        /// </summary>
        public void sendError(string msg)
        {
            _logger.message("#TestProzessorClient# send error to server...");
            TestTierServerProtocolServiceDataUnit sdu_error = new TestTierServerProtocolServiceDataUnit();
            sdu_error.protocolCommand = TestTierServerProtocol.protocolCommands.notify_error;
            sdu_error.data = msg;

            TestTierServerProtocolServiceDataUnit sdu_response = transmitToServerAndGetResponse(sdu_error);
            if (sdu_response.protocolCommand == TestTierServerProtocol.protocolCommands.ack_error)
            {
                _logger.message("#TestProzessorClient# server recieved error...");
            }
        }

        /// <summary>
        /// Two-phase exchange over one stream. Example: if getDataSizeForSDU returns 512, a
        /// notify_dataSize unit carrying 512 is pushed and the reply must be ack_notify_dataSize
        /// with data 512. A reply carrying 500 throws "ACK'ed size problem - sent: 512, recieved:
        /// 500" and the payload is never pushed.
        /// </summary>
        public TestTierServerProtocolServiceDataUnit transmitToServerAndGetResponse(TestTierServerProtocolServiceDataUnit sdu)
        {
            // TestTierService Instanz.. short handly declared
            TestTierServerProtocolService s = new TestTierServerProtocolService(sdu, _tcpClient.GetStream());

            // send packetsize
            _logger.message("#TestProzessorClient# [pushData]: sending packet size for next packet...");
            TestTierServerProtocolServiceDataUnit sdu_sendSize = new TestTierServerProtocolServiceDataUnit();
            sdu_sendSize.protocolCommand = TestTierServerProtocol.protocolCommands.notify_dataSize;
            sdu_sendSize.data = s.getDataSizeForSDU(sdu);
            // The service was constructed with the payload, so s.sdu is switched to the size
            // notice for the first push and restored to the payload before the second.
            s.sdu = sdu_sendSize;
            s.pushData(_tcpClient);
            _logger.message("#TestProzessorClient# [pushData]: sent (size: " + sdu_sendSize.data + ")...");

            // recieve size of data for this transmission
            TestTierServerProtocolServiceDataUnit sdu_response = s.getData(_tcpClient, -1);
            // Any reply other than the size acknowledgement aborts the exchange, with the reply's
            // command and data (an error reply's data is the server's message).
            if (sdu_response.protocolCommand != TestTierServerProtocol.protocolCommands.ack_notify_dataSize)
            {
                throw new Exception("size not ack'ed - recieved: " + sdu_response.protocolCommand + ", " + Convert.ToString(sdu_response.data));
            }
            // Both values go through Convert.ToInt32, so the comparison is numeric whatever boxed
            // type each side carries.
            if (Convert.ToInt32(sdu_response.data) != Convert.ToInt32(sdu_sendSize.data))
            {
                throw new Exception("ACK'ed size problem - sent: " + Convert.ToInt32(sdu_sendSize.data) + ", recieved: " + Convert.ToInt32(sdu_response.data));
            }
            _logger.message("#TestProzessorClient# [pushData]: server ack'ed size: " + sdu_sendSize.data);
            Thread.Sleep(50);

            // push data..
            _logger.message("#TestProzessorClient# pushing data (size: " + sdu_sendSize.data + ")...");
            // Restores the payload as the unit to push after the size handshake.
            s.sdu = sdu;
            s.pushData(_tcpClient);

            // RESPONSE
            sdu_response = s.getData(_tcpClient, -1);
            // Returned without inspection; each caller checks the command itself.
            return sdu_response;
        }

        /// <summary>
        /// Called by shutdown. A reply other than ack_shutdown is not treated as a failure.
        /// </summary>
        public void sendByeToServer()
        {
            TestTierServerProtocolServiceDataUnit sdu = new TestTierServerProtocolServiceDataUnit();
            _logger.message("#TestProzessorClient# send bye to server...");
            sdu.protocolCommand = TestTierServerProtocol.protocolCommands.shutdown;

            // SDU => Paket zusammenstellen und an Server senden..
            TestTierServerProtocolServiceDataUnit sdu_response = transmitToServerAndGetResponse(sdu);
            if (sdu_response.protocolCommand == TestTierServerProtocol.protocolCommands.ack_shutdown)
            {
                _logger.message("#TestProzessorClient# server send bye too.. exiting..");
            }
        }

        /// <summary>
        /// Always throws, so callers reach their null return only for replies that are neither an
        /// error nor the expected response.
        /// </summary>
        public void handleServerError(TestTierServerProtocolServiceDataUnit sdu)
        {
            // Convert.ToString(null) yields an empty string, so an error reply without data
            // produces an exception with an empty message.
            throw new Exception(Convert.ToString(sdu.data));
        }
    }
}
