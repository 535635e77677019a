using GalveRix.HostServices;

namespace GalveRix.Tests.HostServices;

public class PluginStoreTests
{
    [Fact]
    public void InstallListAndRemoveStayInsideTheFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "galverix-plugins-" + Guid.NewGuid().ToString("N"));
        var store = new PluginStore(folder);
        try
        {
            // Directory parts are dropped and .js added, so the file lands in the store's own
            // folder.
            var location = store.Install("../sub/tools", "export const x = 1;");
            Assert.Equal(Path.Combine(folder, "tools.js"), location);
            store.Install("b.mjs", "//b");
            // Files other than .js and .mjs are not listed as plugins.
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a plugin");

            // The list is sorted by name.
            Assert.Equal(new[] { "b.mjs", "tools.js" }, store.List().Select(p => p.Name));
            Assert.Equal("export const x = 1;", store.List()[1].Source);

            var outside = Path.Combine(Path.GetTempPath(), "outside-" + Guid.NewGuid().ToString("N") + ".js");
            File.WriteAllText(outside, "//");
            // A path outside the folder is refused and the file is left in place.
            Assert.Throws<UnauthorizedAccessException>(() => store.Remove(outside));
            Assert.True(File.Exists(outside));
            File.Delete(outside);

            store.Remove(location);
            Assert.Equal(new[] { "b.mjs" }, store.List().Select(p => p.Name));
        }
        finally { Directory.Delete(folder, true); }
    }
}
