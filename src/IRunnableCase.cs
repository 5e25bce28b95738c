/*
 * Declares what a runnable case offers against an OpenFOAM engine: meshing, simulation, mesh
 * checking and an engine availability test. A default method chains meshing and simulation and
 * joins the two returned strings with a newline.
 */
using System;
using System.Collections.Generic;

namespace MetaFOAM
{
    public interface IRunnableCase
    {
        string RunMeshing(IOpenFoamEngine engine, bool parallel, bool headless = false, int timeoutMinutes = 120);

        string RunSimulation(IOpenFoamEngine engine, bool parallel, int directionIndex = -1,
            bool headless = false, int timeoutMinutes = 240);

        bool IsEngineAvailable(IOpenFoamEngine engine, out string reason);
        string RunCheckMesh(IOpenFoamEngine engine, string regionName = null, int timeoutMinutes = 10);

        public string RunMeshAndSimulate(IOpenFoamEngine engine, bool parallel, int directionIndex = -1, int timeoutMinutes = 360)
        {
            // Integer division splits the timeout so the two parts always add up to the whole: 361
            // minutes gives meshing 180 and simulation 181. Meshing runs headless and simulation
            // does not.
            return RunMeshing(engine, parallel, headless: true, timeoutMinutes: timeoutMinutes / 2)
                + Environment.NewLine
                + RunSimulation(engine, parallel, directionIndex, headless: false, timeoutMinutes: timeoutMinutes - timeoutMinutes / 2);
        }

        int DirectionCount => 1;
        IReadOnlyList<string> DirectionLabels => Array.Empty<string>();
    }
}
