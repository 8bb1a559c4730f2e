/*
 * Shared types of the test tier: serializable setup, configuration entry and result objects, the
 * ITest contract, and the command set of the protocol. TestTierServerProtocolService sends an SDU,
 * a command plus any serializable payload, with BinaryFormatter and reads one back, either from a
 * known byte count or straight from the stream. getDataSizeForSDU counts bytes with the same
 * serialization pushData writes, which lets a sender announce a unit's size before pushing it.
 */
using CatChecker.Library;
using CatChecker.Library.Log;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;

namespace CatChecker.TestLibrary
{
    public static class TestTier
    {
        // the main application runs on this machine
        public static readonly IPAddress localAddress = IPAddress.Loopback;
    }

    [Serializable]
    public class TestSetup
    {
        public bool connectRemote;
        public string hostName;
    }

    [Serializable]
    public class TestTierConfigurationEntry
    {
        public int testID;
        public string category;
        public string testClass;
        public int constraintID;
    }

    [Serializable]
    public class TestResult
    {
        public int testID;
        public string message;
        public TestState state;
    }

    public interface ITest
    {
        event EventHandler<TestResult> testDone;
        TestResult constraintTestResult { get; set; }
        TestTierConfigurationEntry testConfiguration { get; set; }
        TestSetup testSetup { get; set; }
        ILogger logger { get; set; }
        void run();
    }

    public class TestTierServerProtocol
    {
        public enum protocolCommands
        {
            request_setup, response_setup,
            request_testConfigEntry, response_testConfigEntry,
            request_testResult, response_testResult,
            response_result, ack_response_result,
            notify_error, ack_error,
            notify_dataSize, ack_notify_dataSize,
            shutdown, ack_shutdown,
            error
        }
    }

    [Serializable]
    public class TestTierServerProtocolServiceDataUnit
    {
        public TestTierServerProtocol.protocolCommands protocolCommand;
        /// <summary>
        /// Typed as object so one unit carries every command's payload; whatever is put here must
        /// be serializable for BinaryFormatter.
        /// </summary>
        public object data;
    }

    /// <summary>
    /// Writes and reads binary serialized SDUs on one connection's stream.
    /// </summary>
    public class TestTierServerProtocolService
    {
        private readonly NetworkStream _stream;
        private readonly BinaryFormatter _formatter = new BinaryFormatter();

        /// <summary>
        /// The unit pushData sends; callers replace it before each push.
        /// </summary>
        public TestTierServerProtocolServiceDataUnit sdu { get; set; }

        public TestTierServerProtocolService(TestTierServerProtocolServiceDataUnit sdu, NetworkStream stream)
        {
            this.sdu = sdu;
            _stream = stream;
        }

        public int getDataSizeForSDU(TestTierServerProtocolServiceDataUnit sdu)
        {
            return serialize(sdu).Length;
        }

        /// <summary>
        /// Writes only the serialized bytes, with no length prefix, so the receiver must learn the
        /// size separately or read with -1.
        /// </summary>
        public void pushData(TcpClient client)
        {
            byte[] bytes = serialize(sdu);
            _stream.Write(bytes, 0, bytes.Length);
        }

        // reads exactly size bytes, or for -1 one SDU straight from the stream
        public TestTierServerProtocolServiceDataUnit getData(TcpClient client, int size)
        {
            // A negative size lets the formatter read the network stream itself, taking as many
            // bytes as one serialized graph spans.
            if (size < 0)
                return (TestTierServerProtocolServiceDataUnit)_formatter.Deserialize(_stream);
            byte[] bytes = new byte[size];
            // Read may return fewer bytes than requested, so the loop asks for the remainder; 300
            // bytes arriving as 200 and 100 take two reads. A read of 0 means the peer closed
            // early.
            for (int read = 0, n; read < size; read += n)
                if ((n = _stream.Read(bytes, read, size - read)) == 0)
                    throw new IOException("connection closed after " + read + " of " + size + " bytes");
            // Only the collected bytes are deserialized, so any later bytes stay in the stream for
            // the next call.
            return (TestTierServerProtocolServiceDataUnit)_formatter.Deserialize(new MemoryStream(bytes));
        }

        private byte[] serialize(TestTierServerProtocolServiceDataUnit sdu)
        {
            MemoryStream ms = new MemoryStream();
            _formatter.Serialize(ms, sdu);
            return ms.ToArray();
        }
    }
}
