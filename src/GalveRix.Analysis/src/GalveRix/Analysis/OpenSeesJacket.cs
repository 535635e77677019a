namespace GalveRix.Analysis;

public static partial class OpenSeesJacket
{
}
