using System.Diagnostics;

namespace MetaFOAM
{
    /// <summary>
    /// Starts the processes the engines launch; the seam through which their command lines are checked.
    /// </summary>
    public interface ICommandExecutor
    {
        /// <summary>Runs to the end (or the timeout) and returns the exit code and both outputs.</summary>
        CommandResult Execute(ProcessStartInfo startInfo, int timeoutMinutes);

        /// <summary>Starts without waiting.</summary>
        bool Start(ProcessStartInfo startInfo);

        /// <summary>Starts and waits for the exit.</summary>
        void StartAndWait(ProcessStartInfo startInfo);
    }
}
