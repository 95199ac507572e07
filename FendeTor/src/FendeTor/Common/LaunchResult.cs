namespace FendeTor.Common
{
    // What actually happened when asking Windows to start a program.
    internal sealed class LaunchResult
    {
        internal bool Started;
        internal string Mode = "";
        /// <summary>
        /// Set only when the start did not happen; LogLine prints it as the skip reason.
        /// </summary>
        internal string Error;
    }
}
