namespace GalveRix.Analysis;

public static partial class OpenSeesRunner
{
    /// <summary>The outputs' header: $feaOut, $feaRecOn, proc fea_out_rec (and fea_out_frame) with the recorders of the
    /// spec; OutputFooter closes them.</summary>
    private static string OutputHeader(OutputSpec spec, Plan plan, List<(int id, string type)> links, List<int> removed) =>
        throw new NotImplementedException("OpenSees static/modal run: OutputHeader is filled by the issue on OpenSees static/modal run");
}
