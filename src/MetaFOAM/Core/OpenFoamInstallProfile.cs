using System.IO;

namespace MetaFOAM
{
    /// <summary>
    /// Where the engines find OpenFOAM: the blueCFD-Core environment on Windows, the image and
    /// environment inside the Docker container.
    /// </summary>
    public sealed class OpenFoamInstallProfile
    {
        public string BlueCfdSetvarsBatch { get; set; } = UmfInstallConfig.BlueCfdSetvarsBatch;

        /// <summary>MSYS2's usr\bin, so that cp, rm, sed and tee in the steps run under cmd.exe.</summary>
        public string BlueCfdPathPrepend { get; set; } = Path.Combine(UmfInstallConfig.BlueCfdCoreDir, "msys64", "usr", "bin");

        public string DockerImageName { get; set; } = "openfoam/openfoam12-paraview510";

        public string DockerPlatform { get; set; } = "linux/amd64";

        /// <summary>Folder of mpirun inside the container, put in front of PATH.</summary>
        public string DockerMpiPath { get; set; } = "/usr/bin";

        public string DockerOpenFoamBashrc { get; set; } = "/opt/openfoam12/etc/bashrc";
    }
}
