/*
 * Starts processes for the engines: Execute captures output and enforces a timeout, Start launches
 * and returns at once, and StartAndWait blocks until the process exits. Each of them sets
 * UseShellExecute to false on the caller's ProcessStartInfo.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace MetaFOAM
{
    public readonly struct CommandResult
    {
        public CommandResult(int exitCode, string stdout, string stderr)
        {
            ExitCode = exitCode;
            StdOut = stdout;
            StdErr = stderr;
        }

        public int ExitCode { get; }
        public string StdOut { get; }
        public string StdErr { get; }
    }

    public sealed class ProcessCommandExecutor : ICommandExecutor
    {
        public CommandResult Execute(ProcessStartInfo startInfo, int timeoutMinutes)
        {
            // Overrides whatever the engine set: both streams redirected, no shell, no window.
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;

            var stdout = new StringBuilder();
            var stderr = new StringBuilder();

            using var p = new Process { StartInfo = startInfo };
            // Async line events keep both pipes drained while the process runs; null Data marks
            // the end of a stream and is skipped.
            p.OutputDataReceived += (_, args) => { if (args.Data != null) stdout.AppendLine(args.Data); };
            p.ErrorDataReceived += (_, args) => { if (args.Data != null) stderr.AppendLine(args.Data); };

            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();

            // Minutes become milliseconds (120 gives 7,200,000); zero or a negative value means no
            // limit.
            int waitMs = timeoutMinutes > 0 ? timeoutMinutes * 60 * 1000 : Timeout.Infinite;
            if (waitMs != Timeout.Infinite)
            {
                if (!p.WaitForExit(waitMs))
                {
                    // The whole process tree is killed, so children started by cmd.exe or docker
                    // stop too.
                    try { p.Kill(entireProcessTree: true); } catch { }
                    throw new TimeoutException($"Command '{startInfo.FileName}' timed out after {timeoutMinutes} minutes.");
                }
            }
            // Second no-arg wait ensures we've drained redirected output/error.
            p.WaitForExit();

            return new CommandResult(p.ExitCode, stdout.ToString(), stderr.ToString());
        }

        public bool Start(ProcessStartInfo startInfo)
        {
            startInfo.UseShellExecute = false;
            return Process.Start(startInfo) != null;
        }

        public void StartAndWait(ProcessStartInfo startInfo)
        {
            startInfo.UseShellExecute = false;
            using var p = Process.Start(startInfo);
            if (p == null) return;
            p.WaitForExit();
        }
    }
}
