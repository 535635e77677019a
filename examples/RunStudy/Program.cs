using GalveRix.Analysis;

// Runs one study of a project file the way the desktop's host does: through the analysis
// service it registers as IAnalysisService. Usage: RunStudy <project.feaproj> <StudyType> [studyId]
if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: RunStudy <project.feaproj> <StudyType> [studyId]");
    return 2;
}
IAnalysisService service = new ChronoAnalysisService();
int? studyId = args.Length > 2 ? int.Parse(args[2]) : null;
var result = await service.RunAsync(args[1], File.ReadAllText(args[0]), studyId,
    new Progress<AnalysisProgress>(p => Console.Error.WriteLine($"{p.Fraction:P0} {p.Stage}")), CancellationToken.None);
Console.WriteLine(result.Message);
if (result.Json is not null) Console.WriteLine(result.Json);
return result.Success ? 0 : 1;
