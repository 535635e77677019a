using GalveRix.Analysis;

// Runs one study of a project file the way the desktop's host does: through the analysis
// service it registers as IAnalysisService; or, with the verb export, writes the study's
// OpenSees files (model.tcl, model.py, README) into a folder, as the desktop's OpenSees build does.
//   RunStudy <project.feaproj> <StudyType> [studyId]
//   RunStudy export <project.feaproj> <StudyType> [studyId] [folder]
bool export = args.Length > 0 && args[0] == "export";
string[] rest = export ? args[1..] : args;
if (rest.Length < 2)
{
    Console.Error.WriteLine("Usage: RunStudy [export] <project.feaproj> <StudyType> [studyId] [folder]");
    return 2;
}
int? studyId = rest.Length > 2 ? int.Parse(rest[2]) : null;
if (export)
{
    var build = OpenSeesExport.Build(File.ReadAllText(rest[0]), rest[1], studyId);
    Console.WriteLine(build.Message);
    foreach (var warning in build.Warnings) Console.WriteLine("warning: " + warning);
    string folder = rest.Length > 3 ? rest[3] : "opensees-export";
    Directory.CreateDirectory(folder);
    foreach (var file in build.Files)
    {
        File.WriteAllText(Path.Combine(folder, file.Name), file.Content);
        Console.WriteLine(Path.Combine(folder, file.Name));
    }
    return build.Ok ? 0 : 1;
}
IAnalysisService service = new ChronoAnalysisService();
var result = await service.RunAsync(rest[1], File.ReadAllText(rest[0]), studyId,
    new Progress<AnalysisProgress>(p => Console.Error.WriteLine($"{p.Fraction:P0} {p.Stage}")), CancellationToken.None);
Console.WriteLine(result.Message);
if (result.Json is not null) Console.WriteLine(result.Json);
return result.Success ? 0 : 1;
