using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace GalveRix.Analysis;

// The .feaproj document. Property names match the JSON keys.

/// <summary>Deserialize with <c>FeaProject.Parse(json)</c>: keys are camelCase, while the .NET
/// model types are local (FeaNode, FeaMaterial); the contract is the JSON schema, not CLR names.</summary>
public sealed class FeaProject
{
    /// <summary>
    /// A document that is just null deserialises to null and is reported as empty.
    /// </summary>
    public static FeaProject Parse(string json) =>
        JsonSerializer.Deserialize<FeaProject>(json, Json) ??
        throw new FormatException("The project document is empty.");

    // Web defaults: camelCase keys, case-insensitive reading.
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A key missing from the document keeps the initializer's value. An explicit JSON null on a
    /// reference-type property sets it to null instead.
    /// </summary>
    public string Version { get; set; } = "";
    public ProjectInfo Project { get; set; } = new();
    public FeaGeometry Geometry { get; set; } = new();
    public List<FeaMaterial> Materials { get; set; } = new();
    public List<BeamProfile> Profiles { get; set; } = new();
    public MeshData Mesh { get; set; } = new();
    public List<FeaLoad> Loads { get; set; } = new();
    public List<FeaConstraint> Constraints { get; set; } = new();
    public List<FeaRigidLink> RigidLinks { get; set; } = new();
    public List<FeaStudy> Studies { get; set; } = new();
    public List<FeaLoadCase> LoadCases { get; set; } = new();
    /// <summary>
    /// Offshore data exists only when this is present.
    /// </summary>
    public OffshoreSettings? Offshore { get; set; } // null for a land structure
}

public sealed class ProjectInfo
{
    public string Name { get; set; } = "";
    public string Units { get; set; } = "";
}

public sealed class FeaGeometry
{
    public List<FeaNode> Nodes { get; set; } = new();
    public List<FeaCurve> Curves { get; set; } = new();
    public List<FeaSurface> Surfaces { get; set; } = new();
}

public sealed class FeaNode { public int Id { get; set; } public double X { get; set; } public double Y { get; set; } public double Z { get; set; } }

/// <summary>Beam-section knobs of a <see cref="FeaCurve"/>.</summary>
public sealed class CurveSection
{
    public string? Profile { get; set; }
    /// <summary>Cable formulation: "ancf" for an ANCF cable; otherwise the cable is a bar.</summary>
    public string? Formulation { get; set; }
    public double? Roll { get; set; }
    /// <summary>Per-member eccentricity from the node line, in member axes; applied as a rigid offset.</summary>
    public double[]? Offset { get; set; }
    public string Element { get; set; } = "";
    public string Material { get; set; } = "";
}

/// <summary>Per-member hydrodynamic settings of a <see cref="FeaCurve"/>; a null field leaves
/// the member on the model defaults.</summary>
public sealed class MemberHydro
{
    public bool? Wet { get; set; }
    // keeps the capitalised key under camelCase naming
    [JsonPropertyName("Cd")]
    public double? Cd { get; set; }
    /// <summary>
    /// Reading is case-insensitive under the Web defaults, so the attribute matters for the key
    /// written back.
    /// </summary>
    [JsonPropertyName("Cm")]
    public double? Cm { get; set; }
    public bool? Flooded { get; set; }
    public bool? Shielded { get; set; }
    public bool? Growth { get; set; }
    public bool? Pile { get; set; }
    public double? DragDiameter { get; set; }
    public double? BuoyancyArea { get; set; }
    public double? CdAir { get; set; }
    /// <summary>Soil law for the pile springs: "pisa" for the PISA curves, anything else the API p-y curves.</summary>
    public string? SoilModel { get; set; }
}

public sealed class FeaCurve
{
    public int Id { get; set; }
    public List<int> Nodes { get; set; } = new();
    public CurveSection? Section { get; set; }
    public MemberHydro? Offshore { get; set; }
}

/// <summary>Shell section of a <see cref="FeaSurface"/>: thickness, offset from the surface and material.</summary>
public sealed class ShellSection
{
    public double Thickness { get; set; }
    public double? Offset { get; set; }
    public string Material { get; set; } = "";
}

public sealed class FeaSurface
{
    public int Id { get; set; }
    public List<int> Nodes { get; set; } = new();
    public ShellSection? Section { get; set; }
}

public sealed class FeaMaterial
{
    public string Name { get; set; } = "";
    // keeps the capitalised key under camelCase naming
    [JsonPropertyName("E")]
    public double E { get; set; }
    public double Nu { get; set; }
    public double Density { get; set; }
    /// <summary>Thermal expansion coefficient (per degree); temperature loads need it.</summary>
    public double? Alpha { get; set; }
    public string? Grade { get; set; }
}

/// <summary>A beam cross-section: its shape, dimensions and section properties</summary>
public sealed class BeamProfile
{
    public string Name { get; set; } = "";
    public string Shape { get; set; } = "";
    public double[] Dims { get; set; } = Array.Empty<double>();
    /// <summary>
    /// Fixed keys make the section constants serialise as "A", "Iy", "Iz" and "J" rather than
    /// camelCased.
    /// </summary>
    [JsonPropertyName("A")]
    public double A { get; set; }
    [JsonPropertyName("Iy")]
    public double Iy { get; set; }
    [JsonPropertyName("Iz")]
    public double Iz { get; set; }
    [JsonPropertyName("J")]
    public double J { get; set; }
    public double Cy { get; set; }
    public double Cz { get; set; }
    public PrincipalAxes? Principal { get; set; }
}

/// <summary>Principal bending axes of a section: the beam axes rotated by the angle,
/// eccentricities in the same frame</summary>
public sealed class PrincipalAxes
{
    public double Angle { get; set; }
    [JsonPropertyName("Iy")]
    public double Iy { get; set; }
    [JsonPropertyName("Iz")]
    public double Iz { get; set; }
    public double Cy { get; set; }
    public double Cz { get; set; }
}

public sealed class MeshSource
{
    public string Kind { get; set; } = ""; // "curve" | "surface"
    public int Id { get; set; }
}

/// <summary>A materialised element; provenance (curves/surfaces it came
/// from) is what lets stages keep results visible in the modeller</summary>
public sealed class FeaElement
{
    public int Id { get; set; }
    public string Type { get; set; } = ""; // Beam|Truss|Cable|Spring|Shell|Triangle|Quad|Tetra|Hexa
    public List<int> Nodes { get; set; } = new();
    public string Material { get; set; } = "";
    public MeshSource? Source { get; set; }
    public string? Profile { get; set; }
    public double? Thickness { get; set; }
}

public sealed class MeshData { public List<FeaElement> Elements { get; set; } = new(); }

public sealed class FeaLoad
{
    public int Id { get; set; }
    public string Type { get; set; } = ""; // Force | Moment | Gravity | Distributed | Temperature | Pressure | Area
    public double[] Direction { get; set; } = new double[3];
    public double Magnitude { get; set; }
    public List<int> Targets { get; set; } = new(); // node, curve or surface ids
    public string? Case { get; set; }
    public bool? Projected { get; set; }
    /// <summary>Area load: "one-way" spans a rectangle across its short sides; otherwise all edges share it</summary>
    public string? Distribution { get; set; }

    /// <summary>True for a Force or Moment applied to at least one target that is not a node.</summary>
    public bool IsTotal
    {
        get
        {
            // Only Force and Moment loads can be totals.
            if (Type is not ("Force" or "Moment")) return false;
            // A null On, or one listing only nodes, gives false. Targets is not consulted.
            return On?.Any(t => t.Kind != "node") == true;
        }
    }

    /// <summary>This load at <paramref name="factor"/> the magnitude (others copied by reference) —
    /// how a load case's partial factor is applied to a reference load.</summary>
    public FeaLoad Scaled(double factor)
    {
        // MemberwiseClone is shallow, so Direction, Targets, On and Profile stay shared with the
        // original. Editing them through either load changes both.
        var scaled = (FeaLoad)MemberwiseClone();
        // e.g. a magnitude of 10 with factor 1.35 gives 13.5.
        scaled.Magnitude = Magnitude * factor;
        return scaled;
    }
    public List<FeaModelTarget>? On { get; set; }
    /// <summary>Profile of an area load over space:
    /// uniform when absent</summary>
    public LoadProfile? Profile { get; set; }
}

/// <summary>A region in space measured along a direction from an origin;
/// direction + length define the distribution</summary>
public sealed class LoadProfile
{
    public double[] Origin { get; set; } = new double[3];
    /// <summary>
    /// The default points along +x.
    /// </summary>
    public double[] Direction { get; set; } = { 1, 0, 0 };
    /// <summary>Along-direction extent — the other end of the piecewise-linear
    /// distribution</summary>
    public double Length { get; set; }
    /// <summary>"triangle" (linear to zero at Length)
    /// | "band" (constant across the region)</summary>
    public string Shape { get; set; } = "triangle";

    /// <summary>
    /// Classifies a point by its projection s on the unit direction: -1 before the origin, 0 within
    /// [0, Length] and 1 beyond, with 1e-9 of slack at both ends. For example, with origin 0,
    /// direction (2, 0, 0) and Length 4, x = 3 gives 0 and x = 5 gives 1.
    /// </summary>
    public int Region(double x, double y, double z)
    {
        var d = Direction;
        var n = Math.Sqrt(d[0] * d[0] + d[1] * d[1] + d[2] * d[2]);
        // Written as !(n > 0) so that a NaN length fails too. A zero or NaN direction puts every
        // point beyond the region.
        if (!(n > 0)) return 1;
        // Dividing by n makes the direction's length irrelevant.
        var s = ((x - Origin[0]) * d[0] + (y - Origin[1]) * d[1] + (z - Origin[2]) * d[2]) / n;
        if (s < -1e-9) return -1;
        return s > Length + 1e-9 ? 1 : 0;
    }

    /// <summary>Magnitude factor at the point, 0..1</summary>
    public double Factor(double x, double y, double z)
    {
        var d = Direction;
        var n = Math.Sqrt(d[0] * d[0] + d[1] * d[1] + d[2] * d[2]);
        // Without a usable direction and a positive Length there is no region, so the factor is 0
        // everywhere.
        if (!(n > 0) || !(Length > 0)) return 0;
        var s = ((x - Origin[0]) * d[0] + (y - Origin[1]) * d[1] + (z - Origin[2]) * d[2]) / n;
        if (s < -1e-9 || s > Length + 1e-9) return 0;
        // A triangle falls from 1 at the origin to 0 at Length, e.g. Length 4 and s = 1 give 0.75.
        // Max holds the 1e-9 slack past Length at 0.
        return Shape == "band" ? 1 : Math.Max(0, 1 - s / Length); // fraction, not percent
    }
}

public sealed class FeaLoadCase
{
    public string Name { get; set; } = "";
    public string? Category { get; set; } // Permanent | Imposed | Wind | Other
    public bool? SelfWeight { get; set; }
}

/// <summary>A load/constraint target, tagged with the kind of model object it names</summary>
public sealed class FeaModelTarget
{
    public string Kind { get; set; } = ""; // node | hydrodynamics | curve | surface | shell
    public int Id { get; set; }
}

/// <summary>A support: the freedoms it holds at its target nodes, by type or, for
/// Custom, as given</summary>
public sealed class FeaConstraint
{
    public int Id { get; set; }
    public string Type { get; set; } = ""; // Fixed | Pin | Roller | Symmetry | Custom
    public List<int> Targets { get; set; } = new();
    public bool[]? Dofs { get; set; }   // [x,y,z,rx,ry,rz]; Custom: the held freedoms
    public string? Axis { get; set; }
}

/// <summary>A link between two nodes — rigid on the constrained DOFs, a spring when
/// Spring is set.</summary>
public sealed class FeaRigidLink
{
    public int Id { get; set; }
    public int Master { get; set; }
    public int Slave { get; set; }
    public bool[]? Dofs { get; set; } // [x,y,z,rx,ry,rz]
    public FeaRigidLinkSpring? Spring { get; set; }
}

public sealed class FeaRigidLinkSpring
{
    /// <summary>
    /// The empty default fails IsValid until an axis is set.
    /// </summary>
    public double[] Axis { get; set; } = Array.Empty<double>(); // direction in model axes (any length)
    public double K { get; set; }
    /// <summary>Finite positive stiffness along a finite, non-zero 3-vector axis.</summary>
    public bool IsValid => double.IsFinite(K) && K > 0 && Axis is { Length: 3 } a
        && a.All(double.IsFinite) && a.Any(x => x != 0);
}

/// <summary>Per-analysis options</summary>
public sealed class StudyOptions
{
    // Load combination: case name -> factor
    public Dictionary<string, double>? LoadCases { get; set; }
    /// <summary>true: analyze each case and emit per-case results; false: a single
    /// combined case</summary>
    public bool? PerCase { get; set; }
    /// <summary>Case-name -> mass factor</summary>
    public Dictionary<string, double>? MassCases { get; set; }
    public List<double>? BaseShearTarget { get; set; } // [x,y,z] N
    public bool? SpectrumDesign { get; set; }
    public int? Modes { get; set; }
    public double? Duration { get; set; }
    public double? TimeStep { get; set; }
    /// <summary>
    /// This one is in percent. The time-history ThDamping is passed on as given and defaults to
    /// 0.05 when absent or negative.
    /// </summary>
    public double? Damping { get; set; }        // percent
    public int? LoadSteps { get; set; }
    /// <summary>x|y|resultant; default x</summary>
    public string? PushDirection { get; set; }
    /// <summary>uniform|parabolic|inverse_parabolic; default uniform</summary>
    public string? PushPattern { get; set; }
    public double? TargetDrift { get; set; }     // drift ratio
    public bool? PushShear { get; set; }
    public bool? PushStopAtShear { get; set; }
    public bool? PushCyclic { get; set; }
    /// <summary>Chronological +/−/0 branch lengths of a cyclic push</summary>
    public List<double>? PushAmplitudes { get; set; }
    public int? PushCycles { get; set; }
    /// <summary>bar|blended|rigid; default bar</summary>
    public string? FrameGeometry { get; set; }
    public double? HingeHardening { get; set; }
    public JsonNode? Fiber { get; set; }
    public JsonNode? ThRecords { get; set; }
    /// <summary>
    /// An index into ThRecords. Out-of-range values are clamped, and an unusable record gives way
    /// to the first usable one.
    /// </summary>
    public int? ThRecord { get; set; }
    /// <summary>
    /// Multiplies every sample of the record being run. Missing or non-positive means 1.
    /// </summary>
    public double? ThScale { get; set; }
    public double? ThDamping { get; set; }
    public double? ThTail { get; set; }
    public double? ThDriftLimit { get; set; }
    /// <summary>
    /// Missing or non-positive means 1.
    /// </summary>
    public int? ThSubSteps { get; set; }
    /// <summary>1-based mode numbers used for time-history damping</summary>
    public List<int>? ThDampModes { get; set; }
    /// <summary>Incremental dynamic analysis: the scales the record is run at</summary>
    public JsonNode? ThIda { get; set; }
    public string? RunCache { get; set; }
    public JsonNode? ThRemoval { get; set; }
    public JsonNode? Jacket { get; set; }
    // Time history: components picks the record's components (h1|h1h2|all); swap exchanges the
    // two horizontal ones; frameStride thins the recorded history; floorDamping overrides the global floor
    public string? ThComponents { get; set; }
    /// <summary>
    /// Takes effect only when a second horizontal component survives ThComponents.
    /// </summary>
    public bool? ThSwap { get; set; }
    /// <summary>
    /// Forwarded only when positive.
    /// </summary>
    public double? ThFrameStride { get; set; }
    public double? ThFloorDamping { get; set; }
    /// <summary>Batch-run suite: named ground-motion records × scales, all solved with this case's
    /// settings</summary>
    public JsonNode? ThSuite { get; set; }
    /// <summary>Collapse assessment switches</summary>
    public JsonNode? Collapse { get; set; }
    /// <summary>OpenSees translation block</summary>
    public JsonNode? OpenSees { get; set; }

    // Offshore design loads; every option is omitted when unset.
    public int? SeaState { get; set; }
    public int? PhaseSteps { get; set; }
    public double? PermanentFactor { get; set; }
    public double? EnvironmentalFactor { get; set; }
    public double? Ramp { get; set; }            // seconds
    public bool? HydroMass { get; set; }
    public bool? StaticStart { get; set; }
    public string? Integrator { get; set; }
    public string? Radiation { get; set; }
    /// <summary>Design case ids of a Wave or Pushover study; none = the study's sea state</summary>
    public List<int>? Cases { get; set; }
    public bool? AllPhases { get; set; }
    public List<double>? Headings { get; set; }  // degrees
    public List<double>? Periods { get; set; }   // seconds
    public double? WaveHeight { get; set; }      // metres
    public bool? DynamicResponse { get; set; }
    public double? DampingRatio { get; set; }

    /// <summary>Equilibrium upright-to-offset analysis</summary>
    public double? MaxOffset { get; set; }
    public int? OffsetSteps { get; set; }
    public List<int>? BrokenLines { get; set; }
    public int? BreakLine { get; set; }          // curve id of the line that fails
    public double? BreakTime { get; set; }
    public bool? ForceHistory { get; set; }
    /// <summary>"native" (default) | "opensees" | "mfem" | "chrono" (frame studies)</summary>
    public string? Solver { get; set; }
    public bool? OpenSeesLicence { get; set; }
    public int? Order { get; set; }
    public string? LineSolver { get; set; }

    // Response-spectrum table
    public SpectrumTable? Spectrum { get; set; }

    public List<double>? Directions { get; set; } // spectrum: X, Y, Z excitation factors
    public string? Combination { get; set; }
    public GroundMotion? GroundMotion { get; set; }
    public string? PushoverPattern { get; set; }
    public PointLoad? PointLoad { get; set; }
    public double? Fy { get; set; }               // pushover yield strength (Pa)
    public double? Imperfection { get; set; }     // overall geometric amplitude
    public bool? MidSpanHinges { get; set; }      // pushover: hinges at mid-span too (default on)
    public double? MaxFactor { get; set; }        // pushover: largest load factor
    public double? LoadIncrement { get; set; }    // pushover load factor per step
    /// <summary>Time-varying loads sampled each solver step</summary>
    public List<LoadHistory>? LoadHistories { get; set; }
    public bool? PlasticHinges { get; set; }
    public bool? BodyInteraction { get; set; }
    /// <summary>Collapse threshold on horizontal floor displacement</summary>
    public double? CollapseDisplacement { get; set; }
}

/// <summary>A time-varying load: samples T with values V over the given nodes</summary>
public sealed class LoadHistory
{
    public string Name { get; set; } = "";
    public List<int> Nodes { get; set; } = new();
    public List<double> T { get; set; } = new();
    public List<double> V { get; set; } = new();
    public double[]? F { get; set; }
    public double[]? M { get; set; }
}

public sealed class PointLoad
{
    public int Node { get; set; }
    public double[] Force { get; set; } = new double[3];
}

public sealed class SpectrumTable
{
    [JsonPropertyName("T")]
    public List<double> T { get; set; } = new();
    [JsonPropertyName("Sa")]
    public List<double> Sa { get; set; } = new();
}

public sealed class GroundMotion
{
    public double Dt { get; set; }
    public List<double>? X { get; set; }
    public List<double>? Y { get; set; }
    public List<double>? Z { get; set; }
    public double? Scale { get; set; }
}

// --- Offshore ---------------------------------------

/// <summary>Environment/seabed/winds/decks/hydro coefficients; null Offshore = land model</summary>
public sealed class OffshoreSettings
{
    public string Code { get; set; } = "";           // template / wave code id
    /// <summary>
    /// Applies when the document omits the key.
    /// </summary>
    public double WaterDensity { get; set; } = 1025;
    public double WaterDepth { get; set; }           // metres below still water (down-positive)
    public double MslZ { get; set; }                 // z of mean sea level (z up)
    public double KinematicsFactor { get; set; } = 1;
    public HydroCoefficients? Coefficients { get; set; }
    public SeabedSettings? Seabed { get; set; }
    /// <summary>Current profile points over depth</summary>
    public List<CurrentPoint> Current { get; set; } = new();
    public double CurrentBlockage { get; set; } = 1;   // (0.001…1]
    public bool? CurrentStretching { get; set; }
    public List<GrowthZone> MarineGrowth { get; set; } = new();
    public WindSettings? Wind { get; set; }            // absent = unloaded
    public double? SlamCoefficient { get; set; }
    public List<SoilLayer> Soil { get; set; } = new();
    public bool? SoilCyclic { get; set; }
    public string? PisaClay { get; set; }
    public List<SeaState> SeaStates { get; set; } = new();
    public ScourSettings? Scour { get; set; }
    public List<FloatingBody> Bodies { get; set; } = new();
    public List<Pto> Ptos { get; set; } = new();
    public List<Rotor> Rotors { get; set; } = new();
    public List<WindArea> WindAreas { get; set; } = new();
    public List<Deck> Decks { get; set; } = new();
    public List<DesignCase> DesignCases { get; set; } = new();
    public List<Buoy> Buoys { get; set; } = new();
}

public sealed class ScourSettings
{
    public double General { get; set; }  // >= 0
    public double Local { get; set; }    // >= 0
}

/// <summary>A point buoy on a structural node</summary>
public sealed class Buoy
{
    public int Id { get; set; }
    public int Node { get; set; }        // structural node
    public string Name { get; set; } = "";
    public double Mass { get; set; }     // kg, >= 0
    public double Volume { get; set; }   // m³, >= 0
    public double? CdA { get; set; }     // drag cross-section, optional
}

public sealed class WindSettings
{
    public double Speed { get; set; }        // m/s at reference height
    public double Heading { get; set; }      // degrees, direction of travel
    public string Profile { get; set; } = "npd";  // exp|npd|api|noble
    public double? Exponent { get; set; }    // exp power-law
    public double? Averaging { get; set; }   // mean-wind averaging time, s
    public string Spectrum { get; set; } = "none"; // none|kaimal|davenport
    public double? Intensity { get; set; }   // > 0
    public int? Seed { get; set; }
    public double? Rho { get; set; }
}

/// <summary>One wind area over a set of nodes</summary>
public sealed class WindArea
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public List<int> Nodes { get; set; } = new();
    public double AreaX { get; set; }        // [m²]
    public double AreaY { get; set; }        // [m²]
    public double Z { get; set; }            // elevation of a lumped area
    public double Cs { get; set; } = 1;   // [-]
}

public sealed class Deck
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public List<int> Nodes { get; set; } = new();  // upper nodes
    public double ZBottom { get; set; }
    public double ZTop { get; set; }
    public double XMin { get; set; }
    public double XMax { get; set; }
    public double YMin { get; set; }
    public double YMax { get; set; }
    public string Equipment { get; set; } = "heavy"; // heavy|moderate|light
}

public sealed class DesignCase
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Category { get; set; } = "extreme"; // permanent|operational|extreme|accidental
    public int SeaState { get; set; }        // id of its sea state
    public double Heading { get; set; }      // degrees
    public double PermanentFactor { get; set; } = 1;
    public double EnvironmentalFactor { get; set; } = 1;
    public double? CurrentFactor { get; set; }
    public double? CurrentHeading { get; set; }
    public double? WindSpeed { get; set; }   // present in pairs
    public double? WindHeading { get; set; }
    public double? Occurrences { get; set; } // expected occurrences/yr, >= 0
}

/// <summary>One superimposed partition of a multi-spectral sea state, added to its siblings.</summary>
public sealed class SeaPartition
{
    [JsonPropertyName("Hs")]
    public double Hs { get; set; }
    [JsonPropertyName("Tp")]
    public double Tp { get; set; }
    public string Spectrum { get; set; } = "jonswap";  // jonswap|pm|rayleigh|pierson
    public double? Gamma { get; set; }                  // jonswap peak enhancement; null = spectrum default
    public double Heading { get; set; }                 // degrees the wave comes from (N is 0°, E is 90°)
    public double? Spreading { get; set; }              // degrees; null = unshaped
}

public sealed class HydroCoefficients
{
    public double CdSmooth { get; set; } = 0.65;
    public double CdRough { get; set; } = 1.05;
    public double CmSmooth { get; set; } = 1.6;
    public double CmRough { get; set; } = 1.2;
}

public sealed class CurrentPoint
{
    public double Z { get; set; }
    public double Speed { get; set; }
    public double Heading { get; set; }
}

public sealed class GrowthZone
{
    public double ZTop { get; set; }
    public double ZBottom { get; set; }
    public double Thickness { get; set; }
    public double Density { get; set; } = 1325;
}

// --- Floating-body hull data ---------------------
// Read with the rest of the Offshore model (see FloatingBody)

/// <summary>A 1D Hydrodynamics member</summary>
public sealed class HullMember
{
    [JsonPropertyName("D")] public double D { get; set; }      // Cylinder diameter; 0 for a Beam section
    public double[] A { get; set; } = new double[3];           // end A point
    public double[] B { get; set; } = new double[3];           // end B point
    [JsonPropertyName("Cd")] public double Cd { get; set; } = 1;
}

/// <summary>A 3D Hydrodynamics plate</summary>
public sealed class HullPlate
{
    public double[] Centre { get; set; } = new double[3]; // centroid of the face
    public double[]? Normal { get; set; }                // unit outward normal
    public double Area { get; set; }
    /// <summary>
    /// Plates default to Cd 4, while hull members default to 1.
    /// </summary>
    [JsonPropertyName("Cd")] public double Cd { get; set; } = 4;
}

/// <summary>Mean drift loads tabulated over frequency and heading</summary>
public sealed class DriftTable
{
    public double[] Omega { get; set; } = Array.Empty<double>();    // rad/s
    public double[] Headings { get; set; } = Array.Empty<double>(); // radians
    // [iOmega][iHeading]
    public double[][] Fx { get; set; } = Array.Empty<double[]>();
    public double[][]? Fy { get; set; }
    public double[][]? Mz { get; set; }
}

/// <summary>Resolved 3D Cd table: centre, length and projected areas with a root-to-tip table</summary>
public sealed class HullCoefficientTable
{
    public double[] Centre { get; set; } = new double[3];
    /// <summary>
    /// Defaults to 1 when absent.
    /// </summary>
    public double Length { get; set; } = 1;
    public double AreaX { get; set; }
    public double AreaY { get; set; }
    /// <summary>Root-to-tip rows, each {fraction in [0,1], Cd}</summary>
    public List<double[]> Table { get; set; } = new();
}
