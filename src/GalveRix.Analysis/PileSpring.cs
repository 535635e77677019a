namespace GalveRix.Analysis;

/// <summary>
/// The soil springs at one node of a pile: lateral (p-y), shaft friction (t-z)
/// and end bearing (q-z).
/// </summary>
public sealed record PileSpring(
    int Node,
    double Depth,
    double Length,
    string Soil,
    int PyType,
    double Pult,
    double Y50,
    double Tult,
    double Z50,
    double Qult = 0,
    double Qz50 = 0);
