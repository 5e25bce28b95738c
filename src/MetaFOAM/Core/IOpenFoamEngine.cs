using System.Collections.Generic;
using System.IO;

namespace MetaFOAM
{
    /// <summary>
    /// Per-run context shared between engine implementations. Engines wrap their native launchers
    /// (cmd.exe for BlueCFD, docker run for Docker) so that callers do not have to know which
    /// OpenFOAM installation they are hitting.
    /// </summary>
    public sealed class EngineRunContext
    {
        /// <summary>
        /// MountDir starts equal to caseDir; set it to an ancestor through the init accessor.
        /// </summary>
        public EngineRunContext(string caseDir, OpenFoamInstallProfile profile)
        {
            CaseDir = caseDir;
            Profile = profile;
            MountDir = caseDir;
        }

        public string CaseDir { get; }
        public OpenFoamInstallProfile Profile { get; }

        /// <summary>
        /// Directory mounted into the container. Defaults to <see cref="CaseDir"/>. When it is an
        /// ancestor of <see cref="CaseDir"/>, the case runs in the matching subpath given by
        /// <see cref="ContainerCaseDir"/>.
        /// </summary>
        public string MountDir { get; init; }

        /// <summary>
        /// ContainerCaseDir builds on this. Example: MountDir "C:\proj", CaseDir "C:\proj\cases\a"
        /// gives "/case/cases/a". The equality check is an ordinal string compare, so "C:\proj\"
        /// against "C:\proj" takes the relative path "." and gives "/case/.".
        /// </summary>
        public string ContainerMountPoint { get; init; } = "/case";

        /// <summary>CPU cap for the Docker run (<c>--cpus=N</c>). 0 = unlimited.</summary>
        public int Cpus { get; init; }

        /// <summary>
        /// The case's working directory inside the container: <see cref="ContainerMountPoint"/>
        /// when the case sits at the mount point, otherwise the matching subpath below it.
        /// </summary>
        public string ContainerCaseDir =>
            MountDir == CaseDir
                ? ContainerMountPoint
                : ContainerMountPoint + "/" + Path.GetRelativePath(MountDir, CaseDir).Replace('\\', '/');
    }

    /// <summary>
    /// Abstract OpenFOAM execution backend. Implementations: <see cref="BlueCfdEngine"/> (native
    /// Windows via blueCFD-Core 2024) and <see cref="DockerEngine"/> (Linux container image).
    /// </summary>
    public interface IOpenFoamEngine
    {
        string Name { get; }
        /// <summary>
        /// Availability without a profile. The overload below falls back to this unless an engine
        /// supplies its own.
        /// </summary>
        bool IsAvailable(out string reason);

        /// <summary>
        /// Backend-specific preamble commands that set up the OpenFOAM environment and change into
        /// the case directory.
        /// </summary>
        IReadOnlyList<string> GetEnvPreamble(EngineRunContext ctx);

        /// <summary>
        /// Write an executable script into the case directory. Windows BlueCFD uses .bat files;
        /// Unix Docker uses .sh files.
        /// </summary>
        string WriteRunScript(EngineRunContext ctx, string fileName, IReadOnlyList<string> commands);

        /// <summary>
        /// Launch OpenFOAM in interactive mode (visible terminal).
        /// </summary>
        string RunInteractive(EngineRunContext ctx, IReadOnlyList<string> commands, string? scriptFileName = null);

        /// <summary>
        /// Launch OpenFOAM in headless mode and capture stdout/stderr. Throws on non-zero exit.
        /// </summary>
        string RunHeadless(EngineRunContext ctx, IReadOnlyList<string> commands, int timeoutMinutes = 120, string? scriptFileName = null);

        // Default: ignore the profile and use the engine's own availability check.
        bool IsAvailable(OpenFoamInstallProfile profile, out string reason)
            => IsAvailable(out reason);
    }
}
