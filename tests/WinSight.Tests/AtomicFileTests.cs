/*
 * Checks AtomicFile only from outside, in two cases. A write that succeeds replaces the target,
 * even where its folders do not exist yet, and leaves only that file in the folder. A write whose
 * callback throws lets the same exception through, keeps the old contents and leaves no partial
 * file behind.
 */
using System.Text;
using At.Dorsazo.WinSight.Export;

namespace WinSight.Tests;

// Exports and the preferences file are written through AtomicFile.
public class AtomicFileTests
{
    [Fact]
    public void Atomic_write_replaces_the_file_and_leaves_no_temporary_file()
    {
        var directory = Path.Combine(Path.GetTempPath(), $"winsight-atomic-{Guid.NewGuid():N}");
        var path = Path.Combine(directory, "nested", "Winsight-Info.txt");
        try
        {
            AtomicFile.WriteAllText(path, "first", Encoding.UTF8);
            // Writing a second time over the same path, with a non-ASCII character, shows that the
            // contents are replaced and come back intact in UTF-8.
            AtomicFile.WriteAllText(path, "second ✓", Encoding.UTF8);

            Assert.Equal("second ✓", File.ReadAllText(path));
            // A temporary file left beside the target would show up here as a second entry.
            Assert.Equal(new[] { path }, Directory.GetFiles(Path.GetDirectoryName(path)!));
        }
        finally
        {
            Directory.Delete(directory, recursive: true);
        }
    }

    [Fact]
    public void Atomic_write_that_fails_keeps_the_original_and_removes_the_partial_file()
    {
        var directory = Directory.CreateTempSubdirectory("winsight-atomic-").FullName;
        var path = Path.Combine(directory, "report.csv");
        try
        {
            File.WriteAllText(path, "original");

            // The callback is given a temporary path and throws after filling it, which makes the
            // write fail partway through.
            var error = Assert.Throws<IOException>(() => AtomicFile.Write(path, temporary =>
            {
                File.WriteAllText(temporary, "partial");
                throw new IOException("disk full");
            }));

            Assert.Equal("disk full", error.Message);
            Assert.Equal("original", File.ReadAllText(path));
            Assert.Equal(new[] { path }, Directory.GetFiles(directory));
        }
        finally
        {
            Directory.Delete(directory, recursive: true);
        }
    }
}
