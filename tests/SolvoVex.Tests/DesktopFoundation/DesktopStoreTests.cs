using SolvoVex.Desktop;

namespace SolvoVex.Tests;

public sealed class DesktopStoreTests
{
    [Fact]
    public void WriteAtomicallyReplacesTheFileWholeAndRefusesALinkedFolder()
    {
        var root = Directory.CreateTempSubdirectory("solvovex-store-").FullName;
        try
        {
            var path = Path.Combine(root, "profile", "client.json");
            UnattendedAccessProfileStore.WriteAtomically(path, [1, 2, 3, 4]);
            UnattendedAccessProfileStore.WriteAtomically(path, [9]);
            Assert.Equal([9], File.ReadAllBytes(path));
            Assert.Equal(["client.json"], Directory.GetFiles(Path.GetDirectoryName(path)!).Select(Path.GetFileName));

            var linked = Path.Combine(root, "linked");
            Directory.CreateSymbolicLink(linked, Path.GetDirectoryName(path)!);
            Assert.Throws<IOException>(() => UnattendedAccessProfileStore.WriteAtomically(Path.Combine(linked, "client.json"), [7]));
            Assert.Equal([9], File.ReadAllBytes(path));
        }
        finally { Directory.Delete(root, true); }
    }
}
