/*
 * Holds the inputs for a time-history analysis: solver options, soil layer properties, and a plan
 * with ground-motion records, damping, floor and storey geometry and optional element-removal
 * settings. Solver options use init properties backed by private fields, which start from the
 * primary-constructor parameters of the same names.
 */
using System.Text.Json;

namespace GalveRix.Analysis;

public static partial class OpenSeesRunner
{
    internal sealed partial record SolverSettings
    {
        public double RhoInf        // the spectral radius at infinite frequency (rhoInf)
        {
            get => rhoInf;
            init => rhoInf = value;
        }

        public bool ArcLength       // arc-length control
        {
            get => arcLength;
            init => arcLength = value;
        }

        /// <summary>
        /// Field initializers run during construction, so a constructor value stays unless an
        /// object initializer's init replaces it afterward.
        /// </summary>
        private double rhoInf = RhoInf;
        private bool arcLength = ArcLength;

        /// <summary>
        /// Explicit is true only for these two integrator names, matched exactly and
        /// case-sensitively.
        /// </summary>
        public bool Explicit => Integrator is "CentralDifference" or "ExplicitDifference";
    }

    internal sealed record SiteLayer(
        double Thickness,
        double Vs,
        double Rho,
        double Nu,
        string Model,
        double Phi,
        double Cu,
        double Dr,
        double Hpo,
        double K);

    public sealed class TimeHistoryPlan
    {
        public required double Dt { get; init; }
        public required double[] Accel { get; init; }
        public double[]? Accel2 { get; init; }          // orthogonal (bi-directional)
        public double[]? AccelV { get; init; }          // optional vertical-component excitation

        /// <summary>
        /// Any non-null Accel2 makes the plan bidirectional, even an empty array.
        /// </summary>
        public bool Bidirectional => Accel2 is not null;
        public required double Xi { get; init; }

        // Per-floor recorded response: (Z, nodes, their masses).
        public List<(double Z, int[] Nodes, double[] Masses)> Floors { get; } = [];

        public required double DriftLimit { get; init; }

        // Storeys: floor level and storey height.
        public required List<(double Z, double H)> Stories { get; init; }
        public double TotalMass { get; init; }

        // Ductility-based element removal.
        public bool Absolute { get; set; }              // the floor accelerations are absolute (multiple-support excitation): no ground motion added
        public RemovalPlan? Removal { get; init; }
        /// <summary>
        /// 0.05 applies whenever an initializer omits FloorDamping.
        /// </summary>
        public double FloorDamping { get; init; } = 0.05;
        public int HingeEvery { get; init; } = 1;
        public bool SummaryOnly { get; init; }
        public bool ModesOnly { get; init; }
    }

    public sealed record RemovalPlan(double Fracture, bool Crush, bool Shear, double ExtraTime);
}
