namespace GalveRix.Tests.Tools;

// Each test's own temporary folder, deleted after it.
public abstract class TempFolder : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own uniquely named folder.
    /// </summary>
    protected readonly string folder = Directory.CreateTempSubdirectory("galverix-tools-").FullName;

    /// <summary>
    /// Recursive, so it also removes everything the tools wrote, including subfolders.
    /// </summary>
    public virtual void Dispose() => Directory.Delete(folder, true);
}
