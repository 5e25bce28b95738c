using System.Collections.Generic;

namespace MetaFOAM
{
    /// <summary>
    /// One numbered step of a meshing or simulation run: its commands and the log file they write.
    /// </summary>
    public sealed class OpenFoamStep
    {
        public OpenFoamStep(int number, string name, string logFile, List<string> commands, bool cleanup = false, string? generatedTriSurface = null)
        {
            Number = number;
            Name = name;
            LogFile = logFile;
            Commands = commands;
            Cleanup = cleanup;
            GeneratedTriSurface = generatedTriSurface;
        }

        public int Number { get; }
        public string Name { get; }
        public string LogFile { get; }
        public List<string> Commands { get; }

        /// <summary>True for a step whose commands remove what they made once done.</summary>
        public bool Cleanup { get; }

        /// <summary>The triangulated surface the step writes into constant/triSurface, if any.</summary>
        public string? GeneratedTriSurface { get; }
    }
}
