/*
 * Builds fixed numerics presets, one per level from 1 to 5. Each pairs OpenFOAM convection scheme
 * strings with under-relaxation factors and a non-orthogonal corrector count. Every setter is
 * private and init-only, so ForLevel is the only way to obtain a profile. The Text properties
 * render the factors for insertion into dictionary templates. Equation relaxation has no value of
 * its own and follows momentum relaxation.
 */
using System;

namespace MetaFOAM
{
    /// <summary>
    /// Numerics presets for turbulent Boussinesq runs. Level 1 (most accurate
    /// but least robust) through Level 5 (most robust, least accurate but, hopefully, most convergent),
    /// with the current app settings as Level 4 (the default).
    /// Robustness comes from higher under-relaxation and fewer non-orthogonal
    /// correctors; accuracy from higher-order (linearUpwindV) convection for U.
    /// </summary>
    public sealed class NumericsProfile
    {
        /// <summary>
        /// Holds the level after clamping, not the one the caller asked for.
        /// </summary>
        public int Level { get; private init; }
        public string Label { get; private init; }
        /// <summary>OpenFOAM divSchemes entry for div(phi,U).</summary>
        public string DivU { get; private init; }
        /// <summary>OpenFOAM divSchemes entry for div(phi,k) and div(phi,epsilon).</summary>
        public string DivTurbulence { get; private init; }
        public double PressureRelaxation { get; private init; }
        public double MomentumRelaxation { get; private init; }
        public double TurbulenceRelaxation { get; private init; }
        public double EquationRelaxation => MomentumRelaxation;
        /// <summary>
        /// The presets set this to 1, 2 or 3.
        /// </summary>
        public int NonOrthogonalCorrectors { get; private init; }

        // Pre-formatted invariant strings for templating.
        public string PressureRelaxationText => PressureRelaxation.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// The 0.### pattern keeps at most three decimals and drops trailing zeros, so 0.85 prints
        /// as 0.85 and 0.6 as 0.6. Invariant culture keeps a dot separator under any locale.
        /// </summary>
        public string MomentumRelaxationText => MomentumRelaxation.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        public string TurbulenceRelaxationText => TurbulenceRelaxation.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        public string EquationRelaxationText => MomentumRelaxationText;

        public static NumericsProfile ForLevel(int level)
        {
            // Out-of-range input is clamped first: 0 or -3 give level 1 and 9 gives level 5.
            switch (Math.Clamp(level, 1, 5))
            {
                // From level 1 to level 5 the factors fall steadily: pressure 0.6, 0.5, 0.45, 0.4,
                // 0.3; momentum 0.85 to 0.5; turbulence 0.7 to 0.25. The corrector count never
                // falls, going 1, 2, 2, 2, 3.
                case 1:
                    return new NumericsProfile
                    {
                        Level = 1,
                        Label = "1 - Most accurate (least robust)",
                        DivU = "bounded Gauss linearUpwindV grad(U)",
                        DivTurbulence = "bounded Gauss limitedLinear 1",
                        PressureRelaxation = 0.6,
                        MomentumRelaxation = 0.85,
                        TurbulenceRelaxation = 0.7,
                        NonOrthogonalCorrectors = 1
                    };
                case 2:
                    return new NumericsProfile
                    {
                        Level = 2,
                        Label = "2 - Accurate",
                        DivU = "bounded Gauss limitedLinearV 1",
                        DivTurbulence = "bounded Gauss limitedLinear 1",
                        PressureRelaxation = 0.5,
                        MomentumRelaxation = 0.75,
                        TurbulenceRelaxation = 0.6,
                        NonOrthogonalCorrectors = 2
                    };
                // Uses the same scheme names as level 2, but both limiter coefficients drop from 1
                // to 0.5.
                case 3:
                    return new NumericsProfile
                    {
                        Level = 3,
                        Label = "3 - Balanced",
                        DivU = "bounded Gauss limitedLinearV 0.5",
                        DivTurbulence = "bounded Gauss limitedLinear 0.5",
                        PressureRelaxation = 0.45,
                        MomentumRelaxation = 0.7,
                        TurbulenceRelaxation = 0.5,
                        NonOrthogonalCorrectors = 2
                    };
                // Shares level 4's upwind schemes and differs only in relaxation and correctors.
                // Pressure goes from 0.4 to 0.3, momentum from 0.6 to 0.5, turbulence from 0.4 to
                // 0.25, and a third corrector is added.
                case 5:
                    return new NumericsProfile
                    {
                        Level = 5,
                        Label = "5 - Most robust (least accurate)",
                        DivU = "bounded Gauss upwind",
                        DivTurbulence = "bounded Gauss upwind",
                        PressureRelaxation = 0.3,
                        MomentumRelaxation = 0.5,
                        TurbulenceRelaxation = 0.25,
                        NonOrthogonalCorrectors = 3
                    };
                // Because of the clamp, only level 4 reaches this branch.
                default:
                    return new NumericsProfile
                    {
                        Level = 4,
                        Label = "4 - Robust (current default)",
                        DivU = "bounded Gauss upwind",
                        DivTurbulence = "bounded Gauss upwind",
                        PressureRelaxation = 0.4,
                        MomentumRelaxation = 0.6,
                        TurbulenceRelaxation = 0.4,
                        NonOrthogonalCorrectors = 2
                    };
            }
        }
    }
}
