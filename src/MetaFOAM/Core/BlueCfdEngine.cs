/*
 * Runs OpenFOAM command lists natively on Windows through cmd.exe and a blueCFD-Core environment
 * batch. Each run first rewrites every command with NormalizeForBlueCfd, writes the result as a
 * batch file in the case directory and hands it to cmd.exe through the injected executor.
 * RunInteractive starts the batch and returns at once, while RunHeadless waits for it and throws
 * on a timeout or a non-zero exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace MetaFOAM
{
    public sealed class BlueCfdEngine : IOpenFoamEngine
    {
        private readonly ICommandExecutor _executor;

        public BlueCfdEngine(ICommandExecutor? executor = null)
        {
            _executor = executor ?? new ProcessCommandExecutor();
        }

        public string Name => "BlueCFD";

        /// <summary>
        /// The parameterless check uses the install location from UmfInstallConfig, while the
        /// profile overload below checks that profile's own setvars path; both go through the
        /// private check.
        /// </summary>
        public bool IsAvailable(out string reason)
            => IsAvailable(UmfInstallConfig.BlueCfdSetvarsBatch, out reason);

        public bool IsAvailable(OpenFoamInstallProfile profile, out string reason)
            => IsAvailable(profile.BlueCfdSetvarsBatch, out reason);

        /// <summary>
        /// The OS is checked before the file system, so on other platforms the message names the
        /// platform rather than a missing file. On success reason is empty, not null.
        /// </summary>
        private static bool IsAvailable(string setvarsBatch, out string reason)
        {
            if (!OperatingSystem.IsWindows())
            {
                reason = "BlueCFD is only available on Windows.";
                return false;
            }
            if (!System.IO.File.Exists(setvarsBatch))
            {
                reason =
                    $"BlueCFD setvars batch not found at '{setvarsBatch}'. " +
                    "Install blueCFD-Core 2024 under 'C:\\blueCFD-Core\\2024', " +
                    "or set EDDY3D_BLUECFD_DIR to the install folder.";
                return false;
            }
            reason = string.Empty;
            return true;
        }

        public IReadOnlyList<string> GetEnvPreamble(EngineRunContext ctx)
        {
            // Have cmd read the rest of the batch (written as UTF-8) as UTF-8, load the blueCFD-Core environment from the
            // profile's setvars batch, prepend the profile's PATH entries and change into the case directory.
            return new[]
            {
                "chcp 65001 >nul",
                "setlocal enableextensions",
                $"call \"{ctx.Profile.BlueCfdSetvarsBatch}\"",
                $"set PATH={ctx.Profile.BlueCfdPathPrepend};%PATH%",
                $"cd /d \"{ctx.CaseDir}\""
            };
        }

        /// <summary>
        /// Writes the commands exactly as given, one per line, and overwrites any file of the same
        /// name. Nothing is prepended, so environment setup comes only from whatever the list
        /// contains, such as GetEnvPreamble's lines.
        /// </summary>
        public string WriteRunScript(EngineRunContext ctx, string fileName, IReadOnlyList<string> commands)
        {
            string scriptPath = System.IO.Path.Combine(ctx.CaseDir, fileName);
            System.IO.File.WriteAllLines(scriptPath, commands);
            return scriptPath;
        }

        /// <summary>
        /// Builds a new array and leaves the caller's list unchanged; the run methods assign it
        /// back to their commands parameter, so both the script and the returned text show the
        /// rewritten commands.
        /// </summary>
        private static IReadOnlyList<string> NormalizeAll(IReadOnlyList<string> commands)
        {
            var result = new string[commands.Count];
            for (int i = 0; i < commands.Count; i++)
            {
                result[i] = NormalizeForBlueCfd(commands[i]);
            }
            return result;
        }

        /// <summary>
        /// The rewrites run in a fixed order: FOAM_USER paths, then the MPI launcher, then the tee
        /// redirection. Example: 'mpirun -np 4 simpleFoam -parallel 2&gt;&amp;1 | tee -a
        /// log.simpleFoam' becomes 'mpiexec -n 4 simpleFoam -parallel &gt;&gt; log.simpleFoam
        /// 2&gt;&amp;1'.
        /// </summary>
        public static string NormalizeForBlueCfd(string command)
        {
            if (string.IsNullOrWhiteSpace(command)) return command;

            // 1. FOAM_USER_* env vars -> Windows %VAR% / "%VAR%\name".
            command = Regex.Replace(
                command,
                @"\$FOAM_USER_APPBIN/([A-Za-z0-9_]+)",
                "\"%FOAM_USER_APPBIN%\\\\$1\"");
            command = Regex.Replace(
                command,
                @"\$FOAM_USER_LIBBIN/([A-Za-z0-9_]+)",
                "\"%FOAM_USER_LIBBIN%\\\\$1\"");

            // Handles bare references that are not followed by '/name'; the path forms above were
            // already turned into %VAR% text, so they are not matched a second time.
            command = command.Replace("$FOAM_USER_APPBIN", "%FOAM_USER_APPBIN%");
            command = command.Replace("$FOAM_USER_LIBBIN", "%FOAM_USER_LIBBIN%");

            // 2. MPI launcher: MS-MPI on Windows ships `mpiexec` only; `mpirun` is a
            //    pure-Unix name.
            command = Regex.Replace(command, @"\bmpirun\b", "mpiexec");
            // Applies to every command, not only MPI lines, and needs whitespace on both sides, so
            // '-npx' or a '-np' at the very end is left alone.
            command = Regex.Replace(command, @"\s-np\s+", " -n ");

            // 3. Replace `2>&1 | tee -a X` with `>> X 2>&1` so both streams are still
            //    appended to the per-command log.
            var teeMatch = Regex.Match(command, @"^(.*)\s+2>&1\s+\|\s+tee\s+-a\s+(.+)$");
            // The greedy first group makes the last '2>&1 | tee -a' in the line the one that is
            // rewritten; if either side is blank the command stays as it was.
            if (teeMatch.Success)
            {
                string before = teeMatch.Groups[1].Value.TrimEnd();
                string target = teeMatch.Groups[2].Value.Trim();
                if (!string.IsNullOrWhiteSpace(before) && !string.IsNullOrWhiteSpace(target))
                {
                    command = $"{before} >> {target} 2>&1";
                }
            }

            return command;
        }

        public string RunInteractive(EngineRunContext ctx, IReadOnlyList<string> commands, string? scriptFileName = null)
        {
            commands = NormalizeAll(commands);
            string scriptPath = WriteRunScript(ctx, scriptFileName ?? "Run.bat", commands);
            // Nothing is redirected and a console window is allowed, so the batch runs in a
            // visible cmd window that the method does not wait for.
            var psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                RedirectStandardOutput = false,
                CreateNoWindow = false,
                WorkingDirectory = ctx.CaseDir
            };
            psi.ArgumentList.Add("/C");
            psi.ArgumentList.Add(scriptPath);
            _executor.Start(psi);
            // Returns the normalized commands joined by ', ', not process output, because no
            // output is captured here.
            return string.Join(", ", commands);
        }

        public string RunHeadless(EngineRunContext ctx, IReadOnlyList<string> commands, int timeoutMinutes = 120, string? scriptFileName = null)
        {
            commands = NormalizeAll(commands);
            string scriptPath = WriteRunScript(ctx, scriptFileName ?? "Run_headless.bat", commands);
            var psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                WorkingDirectory = ctx.CaseDir
            };
            psi.ArgumentList.Add("/c");
            psi.ArgumentList.Add(scriptPath);

            CommandResult result;
            try
            {
                result = _executor.Execute(psi, timeoutMinutes);
            }
            catch (TimeoutException)
            {
                throw new TimeoutException($"Batch '{scriptPath}' timed out after {timeoutMinutes} minutes.");
            }

            string output = result.StdOut + result.StdErr;
            if (result.ExitCode != 0)
            {
                // A non-zero exit throws a plain Exception that carries the combined output,
                // stdout first and then stderr, so output is returned only on success.
                throw new Exception($"Batch '{scriptPath}' failed with exit code {result.ExitCode}.{Environment.NewLine}{output}");
            }
            return output;
        }
    }
}
