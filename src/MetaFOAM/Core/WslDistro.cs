using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace MetaFOAM
{
    /// <summary>
    /// Picks the WSL distribution to run commands in, from the installed ones (cached).
    /// </summary>
    public static class WslDistro
    {
        private static List<string>? _installed;

        /// <summary>Runs `wsl -l -q`; replaceable for tests.</summary>
        internal static ICommandExecutor Executor { get; set; } = new ProcessCommandExecutor();

        /// <summary>The preferred distribution when installed, else the first Ubuntu one, else null.</summary>
        public static string? Resolve(string preferred)
        {
            _installed ??= ListInstalled();
            return _installed.FirstOrDefault(d => string.Equals(d, preferred, StringComparison.OrdinalIgnoreCase))
                ?? _installed.FirstOrDefault(d => d.StartsWith("Ubuntu", StringComparison.OrdinalIgnoreCase));
        }

        public static void InvalidateCache()
        {
            _installed = null;
        }

        private static List<string> ListInstalled()
        {
            // wsl.exe writes its listing in UTF-16LE.
            ProcessStartInfo psi = new ProcessStartInfo { FileName = "wsl", StandardOutputEncoding = Encoding.Unicode };
            psi.ArgumentList.Add("-l");
            psi.ArgumentList.Add("-q");
            try
            {
                CommandResult result = Executor.Execute(psi, 1);
                if (result.ExitCode != 0)
                {
                    return new List<string>();
                }
                return result.StdOut.Split('\n')
                    .Select(l => l.Trim('\0', '\r', ' ', '\uFEFF'))
                    .Where(l => l.Length > 0)
                    .ToList();
            }
            catch (Exception)
            {
                return new List<string>();
            }
        }
    }
}
