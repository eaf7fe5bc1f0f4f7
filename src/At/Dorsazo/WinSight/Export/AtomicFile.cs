using System.IO;
using System.Text;
using At.Dorsazo.WinSight.Services;

namespace At.Dorsazo.WinSight.Export;

public static class AtomicFile
{
    // Build into a file in the destination directory, then move into place. Moving
    // within one volume is atomic and the destination is replaced in one step.
    public static void Write(string path, Action<string> write)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(write);

        // A relative destination is resolved once, so the temporary file and the
        // destination always lie in the same directory.
        path = Path.GetFullPath(path);

        // The GUID keeps concurrent exports from sharing a temporary name, and keeping the
        // destination's directory makes the move a same-volume rename.
        var temporaryPath = Path.Combine(
            Path.GetDirectoryName(path)!,
            $"~winsight-{Guid.NewGuid():N}{Path.GetExtension(path)}");

        try
        {
            write(temporaryPath);
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone and File.Delete does nothing.
            // After a failure it removes the partial file, and the original exception still
            // propagates.
            try { File.Delete(temporaryPath); }
            catch (Exception exception) { DiagnosticsLog.Warning($"Temporary file could not be removed: {exception.Message}"); }
        }
    }

    // Opens the temporary file exclusively, flushes the writer and then the stream to
    // disk before the file is moved into place.
    public static void WriteAllText(string path, string contents, Encoding encoding)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // Write does not create the directory; only this path does.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);

        Write(path, temporary =>
        {
            // CreateNew fails rather than reuse an existing file.
            using var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            using var writer = new StreamWriter(stream, encoding);
            writer.Write(contents);
            // The writer flushes first so its buffered characters reach the stream before the disk
            // flush.
            writer.Flush();
            stream.Flush(flushToDisk: true);
        });
    }
}
