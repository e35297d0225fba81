using System.Collections.Generic;

namespace Microsoft.Shell
{
    /// <summary>
    /// Implemented by the app that keeps only one running instance.
    /// </summary>
    public interface ISingleInstanceApp
    {
        /// <summary>
        /// Called when this instance receives command line arguments 
        /// from another instance attempting to start.
        /// </summary>
        bool SignalExternalCommandLineArgs(IList<string> args);
    }
}
