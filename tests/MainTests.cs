using CatChecker.Library;
using CatChecker.Library.Log;
using CatChecker.MainApplication;
using CatChecker.TestLibrary;
using CatChecker.TestProzessor;
using System;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// These run one after another against one stand-in; Main runs in a domain of its own, as in its process.
public class MainTests
{
    /// <summary>
    /// Built once, when the class is first used; port 0 lets the listener take a free port, read
    /// back through standIn.port.
    /// </summary>
    private static readonly MainApplication standIn = startStandIn();
    private static readonly string port = standIn.port.ToString();
    private static readonly string logs = LoggerGlobals.LogPath + "TestProzessorLogs" + Path.DirectorySeparatorChar;

    private static MainApplication startStandIn()
    {
        MainApplication standIn = new MainApplication(0, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../CONF/tests.xml"));
        // A background thread, so the endless serve loop does not keep the test process alive.
        new Thread(standIn.serve) { IsBackground = true }.Start();
        return standIn;
    }

    private static void main(params string[] args)
    {
        AppDomainSetup setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory + Path.DirectorySeparatorChar };
        AppDomain.CreateDomain("TestProzessor", null, setup).ExecuteAssembly(typeof(TestProzessorStart).Assembly.Location, args);
    }

    /// <summary>
    /// Collects what is written to Console.Out during the action; the finally block restores the
    /// previous writer even when the action throws.
    /// </summary>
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

    private static string logFile(string testId, int daysBack)
    {
        Directory.CreateDirectory(logs);
        // For test 1 and daysBack 40 this names a log whose date part is the day forty days ago,
        // in the year_month_day pattern.
        return logs + "CatChecker__TestProzessor_Test_" + testId + "_" + DateTime.Now.AddDays(-daysBack).ToString("yyyy_MM_dd") + ".log";
    }

    [Fact]
    public void MainRunsTheTestSendsItsResultAndRotatesOldLogs()
    {
        File.Delete(logFile("1", 0));
        // The 40-day-old file must be deleted by rotation while the 1-day-old one stays, so the
        // retention limit lies between them.
        File.WriteAllText(logFile("1", 40), "");
        File.WriteAllText(logFile("1", 1), "");
        standIn.results.Clear();
        main(port, "1", "true");
        Assert.Equal(TestState.passed, standIn.results[1].state);
        Assert.True(File.Exists(logFile("1", 0)));
        Assert.False(File.Exists(logFile("1", 40)));
        Assert.True(File.Exists(logFile("1", 1)));
    }

    [Fact]
    public void ConstraintTestGetsTheStoredResultOrRunsWithoutOne()
    {
        standIn.results.Clear();
        main(port, "2");
        Assert.Equal(TestState.passed, standIn.results[2].state);
        // A failed stored result for test 1 is what the second run of test 2 receives as its
        // constraint result.
        standIn.results[1] = new TestResult { testID = 1, state = TestState.failed };
        main(port, "2");
        Assert.Equal("constraint test 1 did not pass", standIn.results[2].message);
    }

    [Fact]
    public void NonNumericTestIdIsLogged()
    {
        File.Delete(logFile("abc", 0));
        main("1", "abc");
        Assert.True(File.Exists(logFile("abc", 0)));
    }

    [Fact]
    public void ServerErrorThrowsAndErrorReportIsAcknowledged()
    {
        TestProzessorClient client = new TestProzessorClient(standIn.port) { testIdToRun = 99 };
        Assert.Equal("unknown test id 99", Assert.Throws<Exception>(() => client.requestTestConfiguration()).Message);
        ILogger logger = LoggerFactory.getInstance(typeof(TestProzessorClient));
        // All three flags are set so the client's message lines reach the captured console.
        logger.LoggingActive = logger.PrintDebugMessages = logger.PrintToConsole = true;
        Assert.Contains("server recieved error", console(() => client.sendError("disk full")));
        Assert.Contains("disk full", standIn.errors);
        client.shutdown();
    }
}
