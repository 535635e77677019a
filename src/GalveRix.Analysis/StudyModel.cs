/*
 * Plain, mutable classes and records that hold the inputs of an analysis study: regular or
 * irregular sea states, soil layers, seabed contact, power take-offs, wind turbine rotors,
 * floating bodies and FEA studies. Property initializers supply the defaults, so an instance built
 * by System.Text.Json keeps them for any key the JSON leaves out. The JsonPropertyName attributes
 * pin the exact JSON key, so a serializer naming policy cannot rename those short properties. The
 * records at the end group a JSON input object with error and warning lists and study identity.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalveRix.Analysis;

/// <summary>
/// Regular-wave and irregular-sea fields sit side by side. Most are nullable, so a value absent
/// from the input stays null instead of turning into zero, while Kind starts as "regular".
/// </summary>
public sealed class SeaState
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "regular";
    /// <summary>Regular-wave theory: airy | stokes | cnoidal | solitary.</summary>
    public string? Theory { get; set; }
    /// <summary>Regular wave height (m).</summary>
    [JsonPropertyName("H")] public double? H { get; set; }
    /// <summary>Regular wave period (s).</summary>
    [JsonPropertyName("T")] public double? T { get; set; }
    public int? Order { get; set; }
    /// <summary>Irregular-sea spectrum: JONSWAP | Bretschneider | TMA | PiersonMoskowitz | …</summary>
    public string? Spectrum { get; set; }
    /// <summary>Irregular-sea significant wave height (m).</summary>
    [JsonPropertyName("Hs")] public double? Hs { get; set; }
    /// <summary>Irregular-sea peak period (s).</summary>
    [JsonPropertyName("Tp")] public double? Tp { get; set; }
    public double? Gamma { get; set; }
    public int? Seed { get; set; }
    public int? Components { get; set; }
    /// <summary>
    /// Not nullable, so an absent heading reads as 0 degrees.
    /// </summary>
    public double Heading { get; set; } // deg
    public string? Stretching { get; set; }
    public bool? Doppler { get; set; }
    /// <summary>Directional spreading exponent m.</summary>
    public double? Spreading { get; set; }
    public int? Directions { get; set; }
    /// <summary>
    /// Stays null, not an empty list, when the input gives no partitions.
    /// </summary>
    public List<SeaPartition>? Partitions { get; set; }
}

/// <summary>
/// Type starts as "clay" and Gamma as 9000 N/m³. The remaining strength and stiffness values are
/// nullable and stay null unless the input sets them.
/// </summary>
public sealed class SoilLayer
{
    public double Top { get; set; }
    public double Bottom { get; set; }
    public string Type { get; set; } = "clay";
    /// <summary>Submerged unit weight γ' (N/m³).</summary>
    public double Gamma { get; set; } = 9000;
    public double? CuTop { get; set; }
    public double? CuBottom { get; set; }
    public double? Eps50 { get; set; }
    [JsonPropertyName("J")] public double? J { get; set; }
    public double? Phi { get; set; }
    public string? Density { get; set; } // "dense" | "loose"
    /// <summary>
    /// The attribute maps the lowercase JSON key "k" onto the capitalised property K.
    /// </summary>
    [JsonPropertyName("k")] public double? K { get; set; }
    [JsonPropertyName("Dr")] public double? Dr { get; set; }
    [JsonPropertyName("G0Top")] public double? G0Top { get; set; }
    [JsonPropertyName("G0Bottom")] public double? G0Bottom { get; set; }
}

/// <summary>Seabed contact settings.</summary>
public sealed class SeabedSettings
{
    /// <summary>
    /// Contact defaults to a stiffness of 1e6 and a friction value of 0.5 when the input omits
    /// them.
    /// </summary>
    public double Stiffness { get; set; } = 1e6;
    public double Friction { get; set; } = 0.5;
}

/// <summary>A power take-off (PTO) on a floating body.</summary>
public sealed class Pto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Each instance gets its own arrays. Point starts at (0, 0, 0) and Axis at the unit vector (0,
    /// 0, 1).
    /// </summary>
    public double[] Point { get; set; } = new double[3];
    public int Body { get; set; }
    /// <summary>
    /// Nullable, unlike Body, so a PTO can leave this reference unset.
    /// </summary>
    public int? Base { get; set; }
    public double[] Axis { get; set; } = new double[] { 0, 0, 1 };
    public double Damping { get; set; }
    public double Stiffness { get; set; }
    public double? MaxForce { get; set; }
    /// <summary>PTO kind; linear by default.</summary>
    public string Kind { get; set; } = "linear";
}

/// <summary>A wind turbine rotor on a structural node.</summary>
public sealed class Rotor
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int Node { get; set; }
    public double Heading { get; set; }
    /// <summary>Rotor model: "curve" or "openfast".</summary>
    public string Model { get; set; } = "curve";
    public double[]? HubOffset { get; set; }
    public RotorOpenFast? OpenFast { get; set; }
    /// <summary>
    /// Both start as fresh objects carrying their own defaults, so an omitted block still yields
    /// usable values.
    /// </summary>
    public RotorWind Wind { get; set; } = new();
    public RotorThrust Thrust { get; set; } = new();
}

public sealed class RotorWind
{
    /// <summary>
    /// The default speed of 11.4 equals the default Rated value in RotorThrust.
    /// </summary>
    public double Speed { get; set; } = 11.4;
    public double Shear { get; set; } = 0.14;
    public double Intensity { get; set; }
    public int Seed { get; set; } = 1;
}

public sealed class RotorThrust
{
    public double[]? U { get; set; }
    public double[]? T { get; set; }
    /// <summary>
    /// With no overrides the thrust settings are diameter 126, cut-in 3, rated 11.4 and cut-out 25.
    /// </summary>
    public double Diameter { get; set; } = 126;
    public double Rated { get; set; } = 11.4;
    public double CutIn { get; set; } = 3;
    public double CutOut { get; set; } = 25;
    public double CtBelowRated { get; set; } = 0.8;
    public double ExponentAboveRated { get; set; } = 1.2;
}

public sealed class RotorOpenFast
{
    /// <summary>AeroDyn input file.</summary>
    public string AeroDyn { get; set; } = "builtin:NREL5MW/AeroDyn.dat";
    /// <summary>
    /// These numeric defaults apply whenever an OpenFast block is present but leaves the fields
    /// out.
    /// </summary>
    public double HubRadius { get; set; } = 1.5;
    public double BladeLength { get; set; } = 61.5;
    public double Precone { get; set; } = -2.5;
    public double Tilt { get; set; } = 5;
    public double RotorSpeed { get; set; } = 12.1;
    public double Pitch { get; set; } = 0;
    public double? RotorInertia { get; set; }
    public double? GeneratorInertia { get; set; }
    /// <summary>Gearbox ratio.</summary>
    public double? Gearbox { get; set; }
    public double? RatedGenSpeed { get; set; }
    public double? RatedPower { get; set; }
    public RotorDiscon? Discon { get; set; }
    public bool Controller { get; set; } = true;
}

public sealed class RotorDiscon
{
    public string Library { get; set; } = "builtin:libdiscon.dll";
    public string Input { get; set; } = "builtin:NREL5MW/deck/DISCON.IN";
}

public sealed class FloatingBody
{
    public int Id { get; set; }
    public string Name { get; set; } = "body1";
    public double Mass { get; set; }
    public double[] Cog { get; set; } = new double[3];
    /// <summary>
    /// Inertia defaults to an empty array rather than null, so its Length is 0 when omitted. Cog
    /// defaults to three zeros.
    /// </summary>
    public double[] Inertia { get; set; } = Array.Empty<double>();
    public string HydroFile { get; set; } = "";
    /// <summary>
    /// Starts as an empty list, so it can be iterated without a null check.
    /// </summary>
    public List<int> Attach { get; set; } = new();
    public double[]? LinearDamping { get; set; }
    public double[]? QuadraticDamping { get; set; }
    public List<HullMember>? HullMembers { get; set; }
    public List<HullPlate>? Plates { get; set; }
    public HullCoefficientTable? WindCoefficients { get; set; }
    public HullCoefficientTable? CurrentCoefficients { get; set; }
    public DriftTable? Drift { get; set; }
    public bool? SlowDrift { get; set; }
    public string? Hydrostatics { get; set; }
    public string? MeshFile { get; set; }
}

public sealed class FeaStudy
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public StudyOptions? Options { get; set; }
}

/// <summary>
/// Positional record with value equality. Errors and Warnings are compared as references, not by
/// their elements.
/// </summary>
public sealed record Translation(System.Text.Json.Nodes.JsonObject Input, IReadOnlyList<string> Errors, IReadOnlyList<string> Warnings, StudyInfo Study);
/// <summary>
/// Id is nullable, so a study can be described before it has an id.
/// </summary>
public sealed record StudyInfo(int? Id, string Name, string Type);
public sealed record LineMember(FeaElement Element, BeamProfile Profile, FeaCurve? Curve);
