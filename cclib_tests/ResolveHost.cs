/*
 * A test that resolves the setup's host name through DNS and reports the addresses through
 * testDone. testConfiguration, logger and a testDone handler are used without null checks, so all
 * must be set before run.
 */
using CatChecker.Library;
using CatChecker.Library.Log;
using System;
using System.Net;

namespace CatChecker.TestLibrary.Network
{
    /// <summary>
    /// Resolves the setup's host name; fails without resolving when a given constraint test did
    /// not pass.
    /// </summary>
    public class ResolveHost : ITest
    {
        public event EventHandler<TestResult> testDone;
        public TestResult constraintTestResult { get; set; }
        public TestTierConfigurationEntry testConfiguration { get; set; }
        public TestSetup testSetup { get; set; }
        public ILogger logger { get; set; }

        public void run()
        {
            // Starts as failed, so both the constraint branch and a thrown lookup leave it failed;
            // only a successful lookup sets passed.
            TestResult result = new TestResult { testID = testConfiguration.testID, state = TestState.failed };
            // A null constraint result lets the lookup run; any other state than passed, unknown
            // and error included, blocks it.
            if (constraintTestResult != null && constraintTestResult.state != TestState.passed)
            {
                result.message = "constraint test " + constraintTestResult.testID + " did not pass";
            }
            else
            {
                try
                {
                    // The message is the host name, a colon, then every resolved address separated
                    // by a comma and space.
                    result.message = testSetup.hostName + ": " + string.Join<IPAddress>(", ", Dns.GetHostAddresses(testSetup.hostName));
                    result.state = TestState.passed;
                }
                catch (Exception e)
                {
                    result.message = e.Message;
                }
            }
            logger.message("#ResolveHost# " + result.message);
            testDone(this, result);
        }
    }
}
