/*
 * Reports whether each OpenFOAM backend is installed, returning true or false plus a readable
 * detail string. The blueCFD check only looks at UmfInstallConfig paths on disk, while the WSL and
 * Docker checks run the tools through RunProcess with a 10-second limit and turn any failure into
 * a message via BuildProcessLog. The Docker check runs two steps in order: '--version' shows the
 * client runs, then 'info' shows the daemon answers. RunProcess turns start errors and timeouts
 * into exit code -1 instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace MetaFOAM
{
    public static class EngineInstallationProbe
    {
        /// <summary>
        /// Checks run in order (Windows, install directory, then setvars batch), so the details
        /// name the first piece that is missing.
        /// </summary>
        public static bool IsBlueCfdInstalled(out string details)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                details = "BlueCFD is only available on Windows.";
                return false;
            }

            string blueCfdDir = UmfInstallConfig.BlueCfdCoreDir;
            if (!Directory.Exists(blueCfdDir))
            {
                details =
                    $"blueCFD-Core 2024 not found (looked in {blueCfdDir}). " +
                    "Install it under C:\\blueCFD-Core\\2024, " +
                    "or set EDDY3D_BLUECFD_DIR to the install folder.";
                return false;
            }

            string setvars = UmfInstallConfig.BlueCfdSetvarsBatch;
            if (!File.Exists(setvars))
            {
                details =
                    $"blueCFD found at {blueCfdDir} but the OpenFOAM 12 environment batch is missing. " +
                    $"Expected {setvars}.";
                return false;
            }

            details = $"blueCFD-Core 2024 found at {blueCfdDir}";
            return true;
        }

        public static bool IsWslInstalled(out string details)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                details = "WSL is only available on Windows.";
                return false;
            }

            string? wslPath = ResolveWslPath();
            if (string.IsNullOrWhiteSpace(wslPath))
            {
                details = "wsl.exe not found.";
                return false;
            }

            // Only exit code 0 counts. A timeout or start failure comes back as -1, and its
            // message becomes the reason.
            ProcessResult statusResult = RunProcess(wslPath, 10_000, configureDockerPathOnMac: false, "--status");
            if (statusResult.ExitCode == 0)
            {
                details = "WSL is installed and responsive.";
                return true;
            }

            details = $"WSL check failed: {BuildProcessLog(statusResult)}";
            return false;
        }

        public static bool IsDockerInstalled(out string details)
        {
            string? dockerPath = GetDockerExecutablePath();
            if (string.IsNullOrWhiteSpace(dockerPath))
            {
                details = "Docker executable not found.";
                return false;
            }

            ProcessResult versionResult = RunProcess(dockerPath, 10_000, configureDockerPathOnMac: true, "--version");
            if (versionResult.ExitCode != 0)
            {
                details = $"Docker executable check failed: {BuildProcessLog(versionResult)}";
                return false;
            }

            // The '{{.ServerVersion}}' template keeps the output to one value. A failure here
            // after '--version' succeeded means the client exists but the daemon did not answer.
            ProcessResult infoResult = RunProcess(dockerPath, 10_000, configureDockerPathOnMac: true, "info", "--format", "{{.ServerVersion}}");
            if (infoResult.ExitCode != 0)
            {
                details = $"Docker daemon is not running: {BuildProcessLog(infoResult)}";
                return false;
            }

            details = "Docker is installed and daemon is running.";
            return true;
        }

        /// <summary>
        /// Differs from DockerEngine.GetDockerPath: macOS returns null when no candidate exists,
        /// Windows falls back to 'docker.exe', and any other OS falls back to 'docker'.
        /// </summary>
        public static string? GetDockerExecutablePath()
        {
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

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                string[] candidates = new[]
                {
                    Path.Combine(programFiles, "Docker", "Docker", "resources", "bin", "docker.exe"),
                    Path.Combine(programFiles, "Docker", "Docker", "resources", "docker.exe")
                };
                foreach (string candidate in candidates)
                {
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
                return "docker.exe";
            }

            return "docker";
        }

        /// <summary>
        /// System32 is tried first, then Sysnative, which a 32-bit process on 64-bit Windows uses
        /// to reach the real System32 past file-system redirection. Returns null if neither exists.
        /// </summary>
        private static string? ResolveWslPath()
        {
            string windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (string.IsNullOrWhiteSpace(windowsDir))
            {
                return null;
            }

            string wslFromSystem32 = Path.Combine(windowsDir, "System32", "wsl.exe");
            if (File.Exists(wslFromSystem32))
            {
                return wslFromSystem32;
            }

            // 32-bit host process fallback.
            string wslFromSysnative = Path.Combine(windowsDir, "Sysnative", "wsl.exe");
            if (File.Exists(wslFromSysnative))
            {
                return wslFromSysnative;
            }

            return null;
        }

        /// <summary>
        /// A timeoutMs above 0 waits that long and kills the process when it expires, while 0 or
        /// less waits indefinitely. Every failure path returns exit code -1 with the reason in
        /// StdErr.
        /// </summary>
        private static ProcessResult RunProcess(string fileName, int timeoutMs, bool configureDockerPathOnMac, params string[] args)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = fileName,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                };

                foreach (string arg in args)
                {
                    psi.ArgumentList.Add(arg);
                }

                // Uses the same macOS PATH prefix as DockerEngine, so docker lookups by name see
                // the install directories first.
                if (configureDockerPathOnMac && RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    string existingPath = Environment.GetEnvironmentVariable("PATH") ?? "/usr/bin:/bin";
                    string[] dockerPathDirs =
                    {
                        "/usr/local/bin",
                        "/opt/homebrew/bin",
                        "/Applications/Docker.app/Contents/Resources/bin",
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".docker/bin")
                    };
                    psi.Environment["PATH"] = string.Join(":", dockerPathDirs) + ":" + existingPath;
                }

                using var process = Process.Start(psi);
                if (process == null)
                {
                    return new ProcessResult(-1, string.Empty, "Process failed to start.");
                }

                if (timeoutMs > 0)
                {
                    if (!process.WaitForExit(timeoutMs))
                    {
                        // Errors from Kill, such as the process having exited in the meantime, are
                        // ignored, and the result is still reported as a timeout.
                        try { process.Kill(); } catch { }
                        return new ProcessResult(-1, string.Empty, "Process timed out.");
                    }
                }
                else
                {
                    process.WaitForExit();
                }

                // Output is trimmed so BuildProcessLog's blank checks work and the messages carry
                // no trailing newlines.
                string stdOut = process.StandardOutput.ReadToEnd().Trim();
                string stdErr = process.StandardError.ReadToEnd().Trim();
                return new ProcessResult(process.ExitCode, stdOut, stdErr);
            }
            catch (Exception ex)
            {
                return new ProcessResult(-1, string.Empty, ex.Message);
            }
        }

        /// <summary>
        /// Prefers stdout, then stderr, then 'exit code N'. For example, a timeout has empty stdout
        /// and gives 'Process timed out.'.
        /// </summary>
        private static string BuildProcessLog(ProcessResult result)
        {
            string reason = string.IsNullOrWhiteSpace(result.StdOut) ? result.StdErr : result.StdOut;
            if (string.IsNullOrWhiteSpace(reason))
            {
                reason = $"exit code {result.ExitCode}";
            }
            return reason;
        }

        private readonly struct ProcessResult
        {
            public ProcessResult(int exitCode, string stdOut, string stdErr)
            {
                ExitCode = exitCode;
                // Null outputs become empty strings, so callers can test and concatenate them
                // without null checks.
                StdOut = stdOut ?? string.Empty;
                StdErr = stdErr ?? string.Empty;
            }

            public int ExitCode { get; }
            public string StdOut { get; }
            public string StdErr { get; }
        }
    }
}
