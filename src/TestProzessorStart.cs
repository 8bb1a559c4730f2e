/*
 * Starts a process that runs a single test, taking the server port and test id from the command
 * line. It first creates a log file named after the test id, then connects a TestProzessorClient
 * and fetches the setup, the test configuration and, when one is configured, a constraint test's
 * result. Next it loads the configured test class from cclib_tests.dll by reflection, hands it
 * these values and runs it. Reporting happens in testDone, the handler for the test's testDone
 * event, which sends the result and then shuts the client down. Client and logger live in static
 * fields so the handler can reach them, and exceptions in both methods are caught and logged.
 */
using System.Collections;
using CatChecker.Library.Log;
using CatChecker.TestLibrary;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace CatChecker.TestProzessor
{
    public static class TestProzessorStart
    {
        /// <summary>
        /// Static so testDone, invoked through the test's event, can reach the same connection Main
        /// opened.
        /// </summary>
        private static TestProzessorClient _tpC = null;
        private static ILogger logger = null;

        public static void Main(string[] args)
        {
            ArrayList list = new ArrayList(args);
            // Fewer than two arguments prints usage and returns; the third, DebugMode, is
            // optional.
            if(list.Count < 2)
            {
                Console.WriteLine("");
                Console.WriteLine("##### " + Assembly.GetExecutingAssembly().GetName().Name + " (" + Assembly.GetExecutingAssembly().GetName().ProcessorArchitecture + ") #####");
                Console.WriteLine("");
                Console.WriteLine("Usage:           " + Assembly.GetExecutingAssembly().GetName().Name +
                                  ".exe <HOST-Port> <TestID> <DebugMode>");
                Console.WriteLine("");
                Console.WriteLine("Parameters:");
                Console.WriteLine("- HOST-Port:       TCP Port zur CAT-Checker Hauptapplikation");
                Console.WriteLine("- TestID:          ID des auszuführenden Tests (siehe ../CONF/tests.xml)");
                Console.WriteLine("- DebugMode:       true = DebugMode an, false = DebugMode aus");
                return;
            }

            try
            {
                // The log file is named after the test id in args[1], so the logger must exist
                // before anything else can log; a non-numeric id throws only once the logger is
                // assigned, so the catch below logs it.
                initializeLogger(list[1].ToString());
                // Only exactly three arguments take this branch. Console output and debug messages
                // are switched on whatever the value is; only LoggingActive follows it, and a
                // value bool.Parse rejects throws a FormatException that the catch logs.
                if (args.Count() == 3)
                {
                    logger.LoggingActive = bool.Parse(list[2].ToString());
                    logger.PrintDebugMessages = true;
                    logger.PrintToConsole = true;
                }
                // Makes Thread.CurrentPrincipal in this app domain resolve to a WindowsPrincipal
                // for the process's Windows user.
                AppDomain.CurrentDomain.SetPrincipalPolicy(System.Security.Principal.PrincipalPolicy.WindowsPrincipal);

                logger.message("#TestProzessor# ######################## START ######################");
                logger.message("#TestProzessor# testID: " + list[1]);
                logger.message("#TestProzessor# CAT_Checker_UI TCP Port: " + list[0]);

                // prepare client stuff..
                _tpC = new TestProzessorClient(int.Parse(list[0].ToString()));
                // Set before requestTestConfiguration, which sends this id to the server.
                _tpC.testIdToRun = int.Parse(list[1].ToString());

                // request setup
                TestSetup setup = _tpC.requestTestSetup();
                // If requestTestSetup returned null, this dereference throws and the catch below
                // logs it.
                logger.message("#TestProzessor# recieved setup - connectRemote: " + setup.connectRemote + "; hostName: " + setup.hostName);

                // request testConfiguration
                TestTierConfigurationEntry testConfig = _tpC.requestTestConfiguration();
                // A null configuration likewise throws here and is logged by the catch.
                logger.message("#TestProzessor# recieved testconfiguration - class: " + testConfig.testClass + " category: " + testConfig.category);

                TestResult constraintTestResult = null;
                // this test depends on the result of another test having the constraintID... fetching result from server
                if (testConfig != null)
                {
                    // A positive constraintID names the test whose result this test depends on; 0
                    // or less means no prior result is fetched.
                    if (testConfig.constraintID > 0)
                    {
                        logger.message("#TestProzessor# having constraintID... fetching testResult from server from testID " + testConfig.constraintID);
                        constraintTestResult = _tpC.requestTestResult(testConfig.constraintID);
                        // requestTestResult returns null when the server answers with empty data;
                        // the test then runs without a constraint result.
                        logger.message("#TestProzessor# recieved constraint testresult from test " + constraintTestResult?.testID);
                    }
                }

                // compose test-dll and full classname
                string path = AppDomain.CurrentDomain.BaseDirectory + "cclib_tests.dll";
                // Example: category "A" and testClass "B" give "CatChecker.TestLibrary.A.B".
                string fqn = "CatChecker.TestLibrary." + testConfig.category + "." + testConfig.testClass;

                // test starten...
                logger.message("#TestProzessor# load class in assembly '" + path + "' via reflection: " + fqn + "...");
                Assembly assembly = Assembly.LoadFrom(path);
                // Assembly.GetType returns null for an unknown name, so the next line then throws
                // a NullReferenceException that the catch logs.
                Type t = assembly.GetType(fqn);
                logger.message("#TestProzessor# create instance... from " + t.FullName);
                // Needs a public parameterless constructor, and the cast throws if the type does
                // not implement ITest.
                ITest it = (ITest)Activator.CreateInstance(t);
                logger.message("#TestProzessor# run test...");
                // Attached before run so a result raised during the run reaches testDone.
                it.testDone += testDone;

                // set constraintTestResult if given from server
                if (constraintTestResult != null)
                {
                    it.constraintTestResult = constraintTestResult;
                }
                // Configuration, setup and logger are all assigned before run is called.
                it.testConfiguration = testConfig;
                it.testSetup = setup;

                // Give logger to Test
                it.logger = logger;
                it.run();
            }
            catch (Exception e)
            {
                // Main still returns normally after logging.
                logger.error("#TestProzessor# " + e.Message + "; " + e.ToString());
            }
        }

        /// <summary>
        /// Sends the result before shutdown, because shutdown closes the connection the result
        /// travels on.
        /// </summary>
        public static void testDone(object obj, TestResult testResult)
        {
            try
            {
                logger.message("#TestProzessor# Test finished... sending result to server...");
                // StateViewer.getStateString turns the numeric state into readable text for the
                // log.
                logger.message("#TestProzessor# TestResult.message: " + testResult.message + "; TestResult.state: " + CatChecker.Library.StateViewer.getStateString(testResult.state));
                _tpC.sendTestResult(testResult);

                _tpC.shutdown();
                logger.message("#TestProzessor# ######################## FINISH ######################");

            }
            catch (Exception e)
            {
                logger.error("#TestProzessor#" + e.Message + "; " + e.ToString());
            }
        }

        private static void initializeLogger(string testId)
        {
            // LogPath is concatenated directly, so it must end with a path separator for the
            // folder to land inside it.
            DirectoryInfo di = new DirectoryInfo(LoggerGlobals.LogPath + "TestProzessorLogs");
            if (!di.Exists)
                di.Create();
            Console.WriteLine("yyyy_MM_dd"); 
            string filePrefix = "CatChecker__TestProzessor_Test_" + testId + "_";
            // Rotation matches the files written below (prefix, date, ".log"), with 30 passed as
            // the last argument.
            LoggerImpl.doLogRotation(di, filePrefix, ".log", "yyyy_MM_dd", 30);
            // Example: test id 7 gives
            // "<LogPath>TestProzessorLogs\CatChecker__TestProzessor_Test_7_<yyyy_MM_dd>.log", one
            // name per test per day.
            string filename = di.FullName + @"\" + filePrefix + DateTime.Now.ToString("yyyy_MM_dd") + ".log";
            // The instance is initialized with the file first, so getInstance on the next line
            // returns a logger writing to it.
            LoggerFactory.InitializeLoggerInstance(filename, "CAT-Checker", 0, "TestProzessor");
            logger = LoggerFactory.getInstance(typeof(TestProzessorStart));
        }
    }
}
