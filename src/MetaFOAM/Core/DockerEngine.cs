/*
 * Runs OpenFOAM command lists inside a Linux container by calling the docker CLI. The commands are
 * joined with ' && ' into a single bash -c string, the mount directory is bind-mounted at the
 * context's container mount point, and the profile's image, platform and optional CPU cap are
 * passed to docker run. RunHeadless builds docker's argument list directly and waits through the
 * injected executor, throwing on a timeout or a non-zero exit. RunInteractive writes a launcher
 * script (bash opened in Terminal on macOS, a batch file opened in a console elsewhere) and
 * returns a timestamped log instead of throwing. WriteRunScript produces a standalone bash script,
 * and both run methods call it only when a script file name is given.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace MetaFOAM
{
    public sealed class DockerEngine : IOpenFoamEngine
    {
        private readonly ICommandExecutor _executor;

        public DockerEngine(ICommandExecutor? executor = null)
        {
            // A null executor falls back to ProcessCommandExecutor, which starts real processes.
            _executor = executor ?? new ProcessCommandExecutor();
        }

        public string Name => "Docker";

        public bool IsAvailable(out string reason)
        {
            // Checks only that a path was found and never starts docker or contacts the daemon.
            // Outside macOS GetDockerPath falls back to the bare name, so there this returns true;
            // EngineInstallationProbe.IsDockerInstalled is the check that actually runs docker.
            string? docker = GetDockerPath();
            if (string.IsNullOrEmpty(docker))
            {
                reason = "Docker not found. Please install Docker Desktop.";
                return false;
            }
            reason = string.Empty;
            return true;
        }

        // Cap the container at `ctx.Cpus` CPUs so it doesn't hog the host. 0 = no limit.
        private static string CpusArg(EngineRunContext ctx) => ctx.Cpus > 0 ? $"--cpus={ctx.Cpus} " : "";

        /// <summary>
        /// The preamble is bash. pipefail makes a pipeline such as 'solver | tee log' report the
        /// solver's failure. It uses ContainerCaseDir, so the cd includes the subpath when MountDir
        /// is an ancestor of CaseDir, then puts the MPI directory on PATH and sources the OpenFOAM
        /// bashrc.
        /// </summary>
        public IReadOnlyList<string> GetEnvPreamble(EngineRunContext ctx)
        {
            return new[]
            {
                "set -o pipefail",
                $"cd {ctx.ContainerCaseDir}",
                $"export PATH={ctx.Profile.DockerMpiPath}:$PATH",
                $"source {ctx.Profile.DockerOpenFoamBashrc}"
            };
        }

        /// <summary>
        /// Find Docker executable path. Outside macOS falls back to "docker.exe" resolved via PATH.
        /// </summary>
        public static string? GetDockerPath()
        {
            // On macOS only the listed install locations are probed, in order. The first existing
            // file wins, and null is returned if none exists.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                string[] candidates = new[]
                {
                    "/usr/local/bin/docker",
                    "/opt/homebrew/bin/docker",
                    "/Applications/Docker.app/Contents/Resources/bin/docker",
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".docker/bin/docker")
                };
                foreach (string candidate in candidates)
                {
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
                return null;
            }
            else
            {
                // On every platform other than macOS, the two Program Files locations are tried
                // first. The bare 'docker.exe' entry is accepted without a file check, so the OS
                // resolves it through PATH when the process starts.
                string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                string[] candidates = new[]
                {
                    Path.Combine(programFiles, "Docker", "Docker", "resources", "bin", "docker.exe"),
                    Path.Combine(programFiles, "Docker", "Docker", "resources", "docker.exe"),
                    "docker.exe"
                };

                foreach (string candidate in candidates)
                {
                    if (candidate == "docker.exe" || File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
                return "docker.exe";
            }
        }

        /// <summary>
        /// Only macOS changes PATH: the Docker install directories are placed in front of the
        /// inherited PATH (or '/usr/bin:/bin' if none is set), so lookups by name in the child
        /// process see them first. Elsewhere the child inherits the parent's environment unchanged.
        /// </summary>
        private static void ConfigureDockerEnvironment(ProcessStartInfo psi)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                string existingPath = Environment.GetEnvironmentVariable("PATH") ?? "/usr/bin:/bin";
                string[] dockerPathDirs = new[]
                {
                    "/usr/local/bin",
                    "/opt/homebrew/bin",
                    "/Applications/Docker.app/Contents/Resources/bin",
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".docker/bin")
                };
                string dockerPath = string.Join(":", dockerPathDirs) + ":" + existingPath;
                psi.Environment["PATH"] = dockerPath;
            }
        }

        /// <summary>
        /// Write a UTF-8 (no BOM) LF-terminated shell script so /bin/bash can interpret it.
        /// </summary>
        private static void WriteUnixScript(string path, string content)
        {
            // CRLF and lone CR both become LF because the scripts in this class are built with
            // \r\n, and bash would otherwise read a trailing carriage return as part of each
            // command.
            string normalized = content.Replace("\r\n", "\n").Replace("\r", "\n");
            // No BOM is written, because bytes in front of '#!' would stop the shebang line from
            // being recognised.
            File.WriteAllText(path, normalized, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        }

        /// <summary>
        /// Only writes files and never starts docker. The script starts a fresh container that runs
        /// the commands. The docker path is fixed at write time; /usr/local/bin/docker is used only
        /// when GetDockerPath returns null, which happens only on macOS.
        /// </summary>
        public string WriteRunScript(EngineRunContext ctx, string fileName, IReadOnlyList<string> commands)
        {
            string scriptPath = Path.Combine(ctx.CaseDir, fileName);
            // Joined with '&&', so the chain stops at the first command that fails.
            string combinedCommand = string.Join(" && ", commands);

            string dockerPath = GetDockerPath() ?? "/usr/local/bin/docker";
            string dockerImage = ctx.Profile.DockerImageName;
            string mountDir = ctx.MountDir;

            // Escape single quotes for the single-quoted bash -c argument
            string escapedCombinedCommand = combinedCommand.Replace("'", "'\"'\"'");

            // Inside the single-quoted bash -c argument, the MPI PATH export and the bashrc source
            // are run ahead of the commands. The working directory is the mount point itself, not
            // ContainerCaseDir. '-it' asks docker for a terminal, so the script is meant to run
            // from one. Escaping example: echo 'x' is embedded as echo '"'"'x'"'"', which closes
            // the quote, adds a double-quoted single quote and reopens it. The header timestamp
            // makes each rewrite different.
            string scriptContent =
                "#!/bin/bash\r\n" +
                "# Auto-generated script for Eddy3D Docker execution\r\n" +
                $"# Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\n" +
                "\r\n" +
                "export PATH=\"/usr/local/bin:/opt/homebrew/bin:/Applications/Docker.app/Contents/Resources/bin:$HOME/.docker/bin:$PATH\"\r\n" +
                "\r\n" +
                "echo \"Eddy3D Docker Runner\"\r\n" +
                $"echo \"Image: {dockerImage}\"\r\n" +
                $"echo \"Case: {mountDir}\"\r\n" +
                "echo \"----------------------------------------\"\r\n" +
                "\r\n" +
                $"{dockerPath} run --rm -it {CpusArg(ctx)}--platform {ctx.Profile.DockerPlatform} --entrypoint /bin/bash \\\r\n" +
                $"  -v \"{mountDir}:{ctx.ContainerMountPoint}\" \\\r\n" +
                $"  -w {ctx.ContainerMountPoint} {dockerImage} \\\r\n" +
                $"  -c '" +
                $"export PATH={ctx.Profile.DockerMpiPath}:$PATH && " +
                $"source {ctx.Profile.DockerOpenFoamBashrc} && " +
                $"{escapedCombinedCommand}" +
                $"'\r\n" +
                "\r\n" +
                "echo \"\"\r\n" +
                "echo \"----------------------------------------\"\r\n" +
                "echo \"Docker execution complete.\"\r\n";

            // The content is first written with LF endings, then marked executable, then given the
            // macOS .command wrapper that execs it.
            WriteUnixScript(scriptPath, scriptContent);
            MakeExecutable(scriptPath);
            WriteMacCommandWrapper(scriptPath);

            return scriptPath;
        }

        public string RunInteractive(EngineRunContext ctx, IReadOnlyList<string> commands, string? scriptFileName = null)
        {
            // A script name only causes a reusable copy to be written; the launch below still
            // builds and runs its own run_docker script.
            if (scriptFileName != null)
            {
                WriteRunScript(ctx, scriptFileName, commands);
            }

            // Unlike WriteRunScript, neither interactive launcher adds the MPI PATH export or the
            // bashrc source, so the commands list must carry its own environment setup, such as
            // GetEnvPreamble's lines.
            string combinedCommand = string.Join(" && ", commands);
            var sb = new StringBuilder();

            // Any exception during launch is caught and appended to the returned log, so this
            // method reports failure in its text rather than by throwing.
            try
            {
                sb.AppendLine($"{DateTime.Now:HH:mm:ss} Preparing interactive Docker command...");
                
                string? dockerPath = GetDockerPath();
                // Reached only on macOS when no probed location exists, since GetDockerPath
                // returns a bare name on other platforms.
                if (string.IsNullOrEmpty(dockerPath))
                {
                    sb.AppendLine("ERROR: Docker not found. Please install Docker Desktop.");
                    return sb.ToString();
                }
                sb.AppendLine($"{DateTime.Now:HH:mm:ss} Using Docker: {dockerPath}");

                string mountDir = ctx.MountDir;
                string dockerImage = ctx.Profile.DockerImageName;

                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    // The name is fixed, so each interactive run overwrites the previous
                    // run_docker.sh in the case directory.
                    string openCommandPath = Path.Combine(ctx.CaseDir, "run_docker.sh");
                    // Single quotes in the commands are escaped the same way as in WriteRunScript.
                    // STATUS is captured on the line right after docker, before any echo replaces
                    // $?, and '${STATUS:-1}' counts an unset status as failure.
                    string scriptContent =
                        "#!/bin/bash\r\n" +
                        "# Auto-generated script for Eddy3D Docker execution\r\n" +
                        "export PATH=\"/usr/local/bin:/opt/homebrew/bin:/Applications/Docker.app/Contents/Resources/bin:$HOME/.docker/bin:$PATH\"\r\n" +
                        "# Capture this window's tty so it can close ITSELF on success — closing the generic\r\n" +
                        "# \"front window\" races when several probing/run windows are open at once.\r\n" +
                        "export EDDY_TTY=$(tty)\r\n" +
                        "\r\n" +
                        "echo \"Starting Docker container...\"\r\n" +
                        $"echo \"Image: {dockerImage}\"\r\n" +
                        $"echo \"Case: {mountDir}\"\r\n" +
                        "echo \"----------------------------------------\"\r\n" +
                        "\r\n" +
                        $"{dockerPath} run --rm -it {CpusArg(ctx)}--platform {ctx.Profile.DockerPlatform} --entrypoint /bin/bash \\\r\n" +
                        $"  -v \"{mountDir}:{ctx.ContainerMountPoint}\" \\\r\n" +
                        $"  -w {ctx.ContainerMountPoint} {dockerImage} \\\r\n" +
                        $"  -c '{combinedCommand.Replace("'", "'\"'\"'")}'\r\n" +
                        "STATUS=$?\r\n" +
                        "\r\n" +
                        "echo \"\"\r\n" +
                        "echo \"----------------------------------------\"\r\n" +
                        "if [ \"${STATUS:-1}\" = \"0\" ]; then\r\n" +
                        "  echo \"Docker execution complete. Closing window...\"\r\n" +
                        "  # Auto-close on success (the run already lingered briefly inside the container). Close THIS\r\n" +
                        "  # window only, matched by its tty, so concurrent run/probe windows never close each other.\r\n" +
                        "  osascript \\\r\n" +
                        "    -e 'tell application \"Terminal\"' \\\r\n" +
                        "    -e 'repeat with w in windows' \\\r\n" +
                        "    -e 'repeat with t in tabs of w' \\\r\n" +
                        "    -e 'if tty of t is (system attribute \"EDDY_TTY\") then close w saving no' \\\r\n" +
                        "    -e 'end repeat' \\\r\n" +
                        "    -e 'end repeat' \\\r\n" +
                        "    -e 'end tell' >/dev/null 2>&1 &\r\n" +
                        "else\r\n" +
                        "  # The && chain stops at the first failed step, so the in-container linger is skipped.\r\n" +
                        "  # Keep the window open instead of closing it, so the error above stays readable.\r\n" +
                        "  printf '\\033[38;5;196mRUN FAILED (exit %s) - window kept open so you can read the error above.\\033[0m\\n' \"${STATUS:-unknown}\"\r\n" +
                        "  echo \"Press Return to close this window.\"\r\n" +
                        "  read _\r\n" +
                        "fi\r\n";
                    WriteUnixScript(openCommandPath, scriptContent);
                    sb.AppendLine($"{DateTime.Now:HH:mm:ss} Created script: {openCommandPath}");
                    
                    MakeExecutable(openCommandPath);
                    WriteMacCommandWrapper(openCommandPath);

                    // 'open -a Terminal' hands the script to Terminal, which runs it in a window;
                    // StartAndWait waits only for open itself, not for the container run.
                    var psi = new ProcessStartInfo("/usr/bin/open") { CreateNoWindow = true };
                    psi.ArgumentList.Add("-a");
                    psi.ArgumentList.Add("Terminal");
                    psi.ArgumentList.Add(openCommandPath);

                    sb.AppendLine($"{DateTime.Now:HH:mm:ss} Opening Terminal window...");
                    _executor.StartAndWait(psi);
                    sb.AppendLine($"{DateTime.Now:HH:mm:ss} Terminal window opened for Docker command.");
                }
                else
                {
                    // On platforms other than macOS a fixed-name batch file is written instead; it
                    // ends with pause so the console stays open after docker exits.
                    string batchScriptPath = Path.Combine(ctx.CaseDir, "run_docker.bat");
                    // Embedded double quotes become \" so they reach docker as literal quotes
                    // inside cmd's double-quoted -c argument; single quotes pass through
                    // unchanged.
                    string escapedCombinedCommand = combinedCommand.Replace("\"", "\\\"");
                    string batchContent = 
                        "@echo off\r\n" +
                        "chcp 65001 >nul\r\n" +
                        "REM Auto-generated script for Eddy3D Docker execution\r\n" +
                        "echo Starting Docker container...\r\n" +
                        $"echo Image: {dockerImage}\r\n" +
                        $"echo Case: {mountDir}\r\n" +
                        "echo ----------------------------------------\r\n" +
                        "\r\n" +
                        $"\"{dockerPath}\" run --rm -it {CpusArg(ctx)}--platform {ctx.Profile.DockerPlatform} --entrypoint /bin/bash " +
                        $"-v \"{mountDir}:{ctx.ContainerMountPoint}\" " +
                        $"-w {ctx.ContainerMountPoint} {dockerImage} " +
                        $"-c \"{escapedCombinedCommand}\"\r\n" +
                        "\r\n" +
                        "echo.\r\n" +
                        "echo ----------------------------------------\r\n" +
                        "echo Docker execution complete.\r\n" +
                        "pause\r\n";
                    // Written as UTF-8 without a BOM, to match the chcp 65001 line that switches
                    // cmd to UTF-8 and to keep '@echo off' as the first bytes.
                    File.WriteAllText(batchScriptPath, batchContent, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                    sb.AppendLine($"{DateTime.Now:HH:mm:ss} Created script: {batchScriptPath}");

                    try
                    {
                        // Windows Terminal is tried first. If starting wt.exe throws, for example
                        // because it cannot be found, cmd.exe /k runs the batch in a plain console
                        // that stays open.
                        var psi = new ProcessStartInfo("wt.exe");
                        psi.ArgumentList.Add(batchScriptPath);
                        _executor.Start(psi);
                    }
                    catch
                    {
                        var psi = new ProcessStartInfo("cmd.exe");
                        psi.ArgumentList.Add("/k");
                        psi.ArgumentList.Add(batchScriptPath);
                        _executor.Start(psi);
                    }
                    sb.AppendLine($"{DateTime.Now:HH:mm:ss} Terminal window opened for Docker command.");
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"Error launching interactive Docker: {ex.Message}");
            }

            return sb.ToString();
        }

        public string RunHeadless(EngineRunContext ctx, IReadOnlyList<string> commands, int timeoutMinutes = 120, string? scriptFileName = null)
        {
            // As in RunInteractive, a script name only writes a reusable copy; the run itself does
            // not use that file.
            if (scriptFileName != null)
            {
                WriteRunScript(ctx, scriptFileName, commands);
            }

            string combinedCommand = string.Join(" && ", commands);
            var sb = new StringBuilder();

            sb.AppendLine($"{DateTime.Now:HH:mm:ss} Preparing Docker command...");

            string? dockerPath = GetDockerPath();
            if (string.IsNullOrEmpty(dockerPath))
            {
                throw new Exception("Docker not found. Please install Docker Desktop.");
            }
            sb.AppendLine($"{DateTime.Now:HH:mm:ss} Using Docker: {dockerPath}");
            sb.AppendLine($"{DateTime.Now:HH:mm:ss} Launching Docker with command: {combinedCommand}");

            // Docker is called directly, with no script or shell, so each ArgumentList entry
            // reaches docker as one argument and the commands need no quote escaping. No -it is
            // passed, so docker does not need a terminal while its output is captured.
            var psi = new ProcessStartInfo
            {
                FileName = dockerPath,
                WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            };
            psi.ArgumentList.Add("run");
            psi.ArgumentList.Add("--rm");
            if (ctx.Cpus > 0)
            {
                psi.ArgumentList.Add($"--cpus={ctx.Cpus}");
            }
            psi.ArgumentList.Add("--platform");
            psi.ArgumentList.Add(ctx.Profile.DockerPlatform);
            psi.ArgumentList.Add("--entrypoint");
            psi.ArgumentList.Add("/bin/bash");
            psi.ArgumentList.Add("-v");
            psi.ArgumentList.Add(ctx.MountDir + ":" + ctx.ContainerMountPoint);
            psi.ArgumentList.Add("-w");
            // The container's working directory is the mount point, not ContainerCaseDir, so
            // commands start at the mount root.
            psi.ArgumentList.Add(ctx.ContainerMountPoint);
            psi.ArgumentList.Add(ctx.Profile.DockerImageName);
            psi.ArgumentList.Add("-c");
            psi.ArgumentList.Add(combinedCommand);
            ConfigureDockerEnvironment(psi);

            CommandResult result;
            try
            {
                result = _executor.Execute(psi, timeoutMinutes);
            }
            catch (TimeoutException)
            {
                throw new TimeoutException($"Docker command timed out after {timeoutMinutes} minutes.");
            }

            // The log is built in this order: the preparation lines, all stdout, all stderr, then
            // the exit code line. On failure the whole log becomes the exception message.
            sb.Append(result.StdOut);
            sb.Append(result.StdErr);
            sb.AppendLine($"{DateTime.Now:HH:mm:ss} Docker execution finished with exit code {result.ExitCode}");

            if (result.ExitCode != 0)
            {
                throw new Exception($"Docker command failed with exit code {result.ExitCode}.{Environment.NewLine}{sb}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Adds a sibling launcher, so run_docker.sh gets run_docker.command, which changes to its
        /// own folder and execs the .sh script. This happens only on macOS and only for .sh paths,
        /// and any failure is swallowed.
        /// </summary>
        private static void WriteMacCommandWrapper(string shPath)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return;
            if (!shPath.EndsWith(".sh", StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                string dir = Path.GetDirectoryName(shPath) ?? ".";
                string fileName = Path.GetFileName(shPath);
                string commandPath = Path.Combine(dir, Path.GetFileNameWithoutExtension(shPath) + ".command");
                string wrapper =
                    "#!/bin/bash\n" +
                    $"# Auto-generated double-click launcher for {fileName} (Finder runs .command in Terminal).\n" +
                    "cd \"$(dirname \"$0\")\" || exit 1\n" +
                    $"exec ./{fileName}\n";
                WriteUnixScript(commandPath, wrapper);
                MakeExecutable(commandPath);
            }
            catch
            {
                // Double-clicking is a convenience; headless runs don't need this file.
            }
        }

        private static void MakeExecutable(string filePath)
        {
            // Windows has no executable mode bit, so nothing runs there. Elsewhere the chmod is
            // waited on so the file is executable before any caller launches it, and errors are
            // ignored.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return;
            try
            {
                // Use the absolute path /bin/chmod so the call works without depending on PATH lookup.
                var psi = new ProcessStartInfo();
                psi.FileName = "/bin/chmod";
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.ArgumentList.Add("+x");
                psi.ArgumentList.Add(filePath);
                using (var p = Process.Start(psi))
                {
                    p?.WaitForExit();
                }
            }
            catch
            {
                // Silently fails if chmod cannot be run.
            }
        }
    }
}
