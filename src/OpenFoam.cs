using System;
using System.Collections.Generic;
using Avalonia.Media.Imaging;
using EmulsionProcessEngine.MetaFoamModules.Analytics.HistogramStuff;
using EmulsionProcessEngine.MetaFoamModules.Core;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MetaFOAMAvalonia.Core.Models.Configuration;
using MetaFOAMAvalonia.Core.Models.Configuration.Modules.Annotation;
using MetaFOAMAvalonia.Core.Logging;
using MetaFOAMAvalonia.Core.Paths;
using MetaFOAMAvalonia.Core.Services.Configuration;
using MetaFOAMAvalonia.MathHelpers;
using MetaFOAMAvalonia.OpenFoamCommunication;
using Newtonsoft.Json;
using Microsoft.Win32;
using MetaFOAMAvalonia.Core.ViewModels;
using MetaFOAM;
using static MetaFOAM.Consts;
using static MetaFOAMAvalonia.Core.Paths.AppPaths;

namespace MetaFOAM
{
    public interface IRunnableCase
    {
        string RunMeshing(OpenFoamEngine engine, bool parallel, bool headless = false, int timeoutMinutes = 120);

        string RunSimulation(OpenFoamEngine engine, bool parallel, int directionIndex = -1,
            bool headless = false, int timeoutMinutes = 240);

        bool IsEngineAvailable(OpenFoamEngine engine, out string reason);
        string RunCheckMesh(OpenFoamEngine engine, string regionName = null, int timeoutMinutes = 10);

        public string RunMeshAndSimulate(OpenFoamEngine engine, bool parallel, int directionIndex = -1, int timeoutMinutes = 360)
        {
            return RunMeshing(engine, parallel, headless: true, timeoutMinutes: timeoutMinutes / 2)
                + Environment.NewLine
                + RunSimulation(engine, parallel, directionIndex, headless: false);
        }

        int DirectionCount => 1;
        IReadOnlyList<string> DirectionLabels => Array.Empty<string>();
    }
}
