/*
 * Declares the contract for asynchronous analysis runs: a study run, a connection run with a
 * thread count defaulting to 0, and a Netgen run, plus the solver version.
 */
namespace GalveRix.Analysis;

public interface IAnalysisService
{
    string SolverVersion { get; }

    Task<AnalysisResult> RunAsync(string studyType, string modelJson, int? studyId, IProgress<AnalysisProgress> progress, CancellationToken cancellation);

    Task<AnalysisResult> RunConnectionAsync(string inputJson, IProgress<AnalysisProgress> progress, CancellationToken cancellation, int threads = 0);

    Task<AnalysisResult> RunNetgenAsync(string inputJson, IProgress<AnalysisProgress> progress, CancellationToken cancellation);
}
