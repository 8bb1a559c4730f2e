/*
 * Turns each TestState into a readable sentence for output. Both unknown and any value outside the
 * named members, such as an integer cast to the enum, fall through to the default "State unknown".
 */
namespace CatChecker.Library
{
    /// <summary>The states a test can end in.</summary>
    public enum TestState
    {
        unknown,
        passed,
        failed,
        error
    }

    public static class StateViewer
    {
        public static string getStateString(TestState state)
        {
            switch (state)
            {
                case TestState.passed: return "Test passed";
                case TestState.failed: return "Test failed";
                case TestState.error: return "Test ended with an error";
                default: return "State unknown";
            }
        }
    }
}
