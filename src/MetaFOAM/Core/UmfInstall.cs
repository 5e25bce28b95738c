using System;
using System.IO;

namespace MetaFOAM
{
    /// <summary>
    /// Where blueCFD-Core 2024 is installed: EDDY3D_BLUECFD_DIR, else C:\blueCFD-Core\2024.
    /// </summary>
    public static class UmfInstallConfig
    {
        public static string BlueCfdCoreDir
        {
            get
            {
                string? dir = Environment.GetEnvironmentVariable("EDDY3D_BLUECFD_DIR");
                return string.IsNullOrWhiteSpace(dir) ? @"C:\blueCFD-Core\2024" : dir;
            }
        }

        /// <summary>The batch that loads the OpenFOAM 12 environment.</summary>
        public static string BlueCfdSetvarsBatch => Path.Combine(BlueCfdCoreDir, "setvars", "setvars_OF12.bat");
    }

    public static class BlueCfdConfig
    {
        /// <summary>The bash of blueCFD's MSYS2.</summary>
        public static string Msys2BashExe => Path.Combine(UmfInstallConfig.BlueCfdCoreDir, "msys64", "usr", "bin", "bash.exe");
    }

    public static class UmfInstallCommandBuilder
    {
        /// <summary>
        /// The bash script, run in blueCFD's MSYS2 login shell, that loads OpenFOAM 12, clones
        /// urbanMicroclimateFoam into $HOME when it is missing, builds it with Allwmake, prints the
        /// outcome, keeps the window open <paramref name="pauseSeconds"/> and exits with the build's status.
        /// </summary>
        public static string BuildBlueCfdInstallScript(int pauseSeconds)
        {
            string ofDir = UmfInstallConfig.BlueCfdCoreDir.Replace("'", "'\\''");
            return string.Join("\n",
                $"OF_BASHRC=\"$(cygpath -u '{ofDir}' 2>/dev/null || echo '{ofDir}')/OpenFOAM-12/etc/bashrc\"",
                "UMF_DIR=\"$HOME/urbanMicroclimateFoam\"",
                "echo \"Loading OpenFOAM 12 from $OF_BASHRC\"",
                "source \"$OF_BASHRC\" \\",
                "  && { [ -d \"$UMF_DIR\" ] || git clone https://github.com/OpenFOAM-BuildingPhysics/urbanMicroclimateFoam.git \"$UMF_DIR\"; } \\",
                "  && cd \"$UMF_DIR\" && ./Allwmake",
                "status=$?",
                "if [ $status -eq 0 ]; then echo \"urbanMicroclimateFoam built in $UMF_DIR.\"; else echo \"urbanMicroclimateFoam install FAILED (exit $status).\"; fi",
                $"sleep {pauseSeconds}",
                "exit $status");
        }
    }
}
