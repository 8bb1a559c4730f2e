// Stand-in for the CAT-Checker main application, a host program that is not rebuilt here: it
// serves the TestProzessor protocol from a tests file through cclib's TestTierServerProtocolService.
using CatChecker.Library;
using CatChecker.TestLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Serialization;
using Command = CatChecker.TestLibrary.TestTierServerProtocol.protocolCommands;
using Sdu = CatChecker.TestLibrary.TestTierServerProtocolServiceDataUnit;

namespace CatChecker.MainApplication
{
    [XmlRoot("tests")]
    public class TestsFile
    {
        public TestSetup setup;
        [XmlElement("test")]
        public TestTierConfigurationEntry[] tests;
    }

    public class MainApplication
    {
        public readonly Dictionary<int, TestResult> results = new Dictionary<int, TestResult>();
        public readonly List<string> errors = new List<string>();
        private readonly TestsFile _tests;
        private readonly TcpListener _listener;

        public int port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        public MainApplication(int port, string testsFile)
        {
            using (StreamReader reader = new StreamReader(testsFile))
                _tests = (TestsFile)new XmlSerializer(typeof(TestsFile)).Deserialize(reader);
            _listener = new TcpListener(TestTier.localAddress, port);
            _listener.Start();
        }

        public static void Main(string[] args)
        {
            new MainApplication(int.Parse(args[0]), args[1]).serve();
        }

        // serves one TestProzessor connection after another until the process is stopped
        public void serve()
        {
            while (true)
                using (TcpClient client = _listener.AcceptTcpClient())
                    try
                    {
                        serveClient(client);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("connection lost: " + e.Message);
                    }
        }

        private void serveClient(TcpClient client)
        {
            TestTierServerProtocolService service = new TestTierServerProtocolService(null, client.GetStream());
            Command command;
            do
            {
                Sdu size = service.getData(client, -1);
                service.sdu = new Sdu { protocolCommand = Command.ack_notify_dataSize, data = size.data };
                service.pushData(client);
                Sdu request = service.getData(client, Convert.ToInt32(size.data));
                command = request.protocolCommand;
                service.sdu = answer(request);
                service.pushData(client);
            } while (command != Command.shutdown);
        }

        private Sdu answer(Sdu request)
        {
            switch (request.protocolCommand)
            {
                case Command.request_setup:
                    return new Sdu { protocolCommand = Command.response_setup, data = _tests.setup };
                case Command.request_testConfigEntry:
                    TestTierConfigurationEntry entry = _tests.tests.FirstOrDefault(t => t.testID == (int)request.data);
                    if (entry == null)
                        return new Sdu { protocolCommand = Command.error, data = "unknown test id " + request.data };
                    return new Sdu { protocolCommand = Command.response_testConfigEntry, data = entry };
                case Command.request_testResult:
                    TestResult stored;
                    results.TryGetValue((int)request.data, out stored);
                    return new Sdu { protocolCommand = Command.response_testResult, data = stored };
                case Command.response_result:
                    TestResult result = (TestResult)request.data;
                    results[result.testID] = result;
                    Console.WriteLine("result of test " + result.testID + ": " + StateViewer.getStateString(result.state) + "; " + result.message);
                    return new Sdu { protocolCommand = Command.ack_response_result };
                case Command.notify_error:
                    errors.Add((string)request.data);
                    Console.WriteLine("error: " + request.data);
                    return new Sdu { protocolCommand = Command.ack_error };
                case Command.shutdown:
                    return new Sdu { protocolCommand = Command.ack_shutdown };
                default:
                    return new Sdu { protocolCommand = Command.error, data = "unexpected " + request.protocolCommand };
            }
        }
    }
}
