using CatChecker.Library;
using CatChecker.Library.Log;
using CatChecker.MainApplication;
using CatChecker.TestProzessor;
using System;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// These run one after another against one stand-in; Main runs in a domain of its own, as in its process.
public class MainTests
{
    private static readonly MainApplication standIn = startStandIn();
    private static readonly string port = standIn.port.ToString();
    private static readonly string logs = LoggerGlobals.LogPath + "TestProzessorLogs" + Path.DirectorySeparatorChar;

    private static MainApplication startStandIn()
    {
        MainApplication standIn = new MainApplication(0, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../CONF/tests.xml"));
        new Thread(standIn.serve) { IsBackground = true }.Start();
        return standIn;
    }

    private static void main(params string[] args)
    {
        AppDomainSetup setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory + Path.DirectorySeparatorChar };
        AppDomain.CreateDomain("TestProzessor", null, setup).ExecuteAssembly(typeof(TestProzessorStart).Assembly.Location, args);
    }

    private static string console(Action action)
    {
        StringWriter output = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(output);
        try { action(); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    [Fact]
    public void MainWithoutArgumentsPrintsUsage()
    {
        Assert.Contains("Usage:           TestProzessor.exe <HOST-Port> <TestID> <DebugMode>", console(() => TestProzessorStart.Main(new string[0])));
    }

    [Fact]
    public void MainRunsTheTestAndSendsItsResult()
    {
        string log = logs + "CatChecker__TestProzessor_Test_1_" + DateTime.Now.ToString("yyyy_MM_dd") + ".log";
        Directory.CreateDirectory(logs);
        File.Delete(log);
        standIn.results.Clear();
        main(port, "1", "true");
        Assert.Equal(TestState.passed, standIn.results[1].state);
        Assert.True(File.Exists(log));
    }

    [Fact]
    public void ServerErrorThrowsAndErrorReportIsAcknowledged()
    {
        TestProzessorClient client = new TestProzessorClient(standIn.port) { testIdToRun = 99 };
        Assert.Equal("unknown test id 99", Assert.Throws<Exception>(() => client.requestTestConfiguration()).Message);
        ILogger logger = LoggerFactory.getInstance(typeof(TestProzessorClient));
        logger.LoggingActive = logger.PrintDebugMessages = logger.PrintToConsole = true;
        Assert.Contains("server recieved error", console(() => client.sendError("disk full")));
        Assert.Contains("disk full", standIn.errors);
        client.shutdown();
    }
}
