/*
 * Keeps recent diagnostic lines in a fixed 512-slot in-memory ring and queues each line for a
 * background thread that appends batches to host.log, rotating to host.log.1 near 1 MiB. Line
 * flattens newlines, redacts, truncates and timestamps a message, stores it in the ring under
 * Gate, then offers it to a bounded queue without blocking. ExportTo captures both file
 * generations under PersistentGate, takes a ring Snapshot, and zips them with a manifest through a
 * temporary file that is moved into place. Exported text is redacted again.
 */
namespace MacPad.Host.Session;

using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>Diagnostics that do not lose the crash. A bounded ring plus a
/// best-effort file, exported on demand. Deliberately not a logging framework:
/// one class, no configuration.</summary>
public static class Log
{
    /// <summary>
    /// Gate guards the ring; PersistentGate keeps rotation, appends and export reads of the log
    /// files from overlapping.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly object PersistentGate = new();
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: false);
    private const int Capacity = 512;
    private const int MaximumMessageLength = 512;
    private const long MaximumFileBytes = 1024L * 1024L;
    private static readonly string[] Entries = new string[Capacity];
    private static readonly string LogDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MacPadHost");
    private static readonly string PersistentLogPath = Path.Combine(LogDirectory, "host.log");
    private static readonly string PreviousLogPath = PersistentLogPath + ".1";
    /// <summary>
    /// The queue is bounded at 2048 pending lines, so a stalled disk caps memory use instead of
    /// growing the queue.
    /// </summary>
    private static readonly System.Collections.Concurrent.BlockingCollection<string> PendingWrites = new(
        new System.Collections.Concurrent.ConcurrentQueue<string>(), 2048);
    /// <summary>
    /// As a background thread it does not keep the process alive; the ProcessExit handler gives it
    /// a short chance to drain.
    /// </summary>
    private static readonly Thread WriterThread = new(WriterLoop)
    {
        IsBackground = true,
        Name = "macpad-log-writer",
    };
    /// <summary>
    /// _next is the slot the next line goes into; _count saturates at Capacity once the ring has
    /// wrapped.
    /// </summary>
    private static int _next, _count;
    public static string FilePath => PersistentLogPath;

    static Log()
    {
        WriterThread.Start();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => FlushAndStop();
    }

    public static void Line(string message)
    {
        // Newlines are flattened before redaction and truncation, so one call always yields one
        // line in the file. Cutting after redaction means a secret cannot survive as a partial
        // match.
        var line = LogSanitizer.Redact(message.Replace('\r', ' ').Replace('\n', ' '));
        if (line.Length > MaximumMessageLength) line = line[..MaximumMessageLength];
        var text = $"{DateTimeOffset.Now:O} {line}";
        lock (Gate)
        {
            // After 600 lines, _next is 600 % 512 = 88 and _count is 512, so slot 88 holds the
            // oldest surviving line.
            Entries[_next] = text;
            _next = (_next + 1) % Capacity;
            _count = Math.Min(_count + 1, Capacity);
        }
        // Durability stays best-effort: a full writer queue drops the line
        // from the file instead of blocking the caller.
        try { PendingWrites.TryAdd(text); }
        catch (InvalidOperationException) { /* shutdown; the call remains non-fatal */ }
    }

    private static void WriterLoop()
    {
        var pending = new StringBuilder();
        // The loop blocks until a line arrives and ends once CompleteAdding has been called and
        // the queue is empty.
        foreach (var first in PendingWrites.GetConsumingEnumerable())
        {
            pending.Clear();
            pending.AppendLine(first);
            // The length is checked before each append, so a batch can run slightly past 65_536
            // characters. Batching turns many lines into one file append.
            while (pending.Length < 65_536 && PendingWrites.TryTake(out var next))
                pending.AppendLine(next);
            AppendPersistent(pending.ToString());
        }
    }

    private static void AppendPersistent(string text)
    {
        try
        {
            lock (PersistentGate)
            {
                Directory.CreateDirectory(LogDirectory);
                var current = File.Exists(PersistentLogPath) ? new FileInfo(PersistentLogPath).Length : 0;
                // Rotation happens when the append would reach 1 MiB. At most host.log and
                // host.log.1 exist, each kept under that size unless a single batch is larger.
                if (current + Encoding.UTF8.GetByteCount(text) >= MaximumFileBytes)
                {
                    // Two small generations are enough for field support and
                    // keep injected padding/control data from accumulating.
                    File.Delete(PreviousLogPath);
                    File.Move(PersistentLogPath, PreviousLogPath);
                }
                File.AppendAllText(PersistentLogPath, text, Encoding.UTF8);
            }
        }
        catch { /* diagnostics are best-effort */ }
    }

    private static void FlushAndStop()
    {
        try { PendingWrites.CompleteAdding(); }
        catch (InvalidOperationException) { }
        // Joining from the writer thread itself would wait on its own completion, so that case
        // skips the join; otherwise the wait is capped at one second.
        if (!ReferenceEquals(Thread.CurrentThread, WriterThread))
            WriterThread.Join(TimeSpan.FromSeconds(1));
    }

    public static string Snapshot()
    {
        lock (Gate)
        {
            var sb = new StringBuilder();
            sb.AppendLine("MacPad Host Diagnostics");
            sb.AppendLine("machine=<not collected>");
            sb.AppendLine($"hostVersion={HostVersion.Display}");
            sb.AppendLine($"system={Environment.OSVersion}");
            sb.AppendLine($"runtime={Environment.Version}");
            sb.AppendLine($"exportedAt={DateTimeOffset.Now:O}");
            sb.AppendLine("persistentLog=host.log (packaged when available)");
            sb.AppendLine();
            sb.AppendLine("--- recent events ---");
            // Once full, the oldest entry sits at _next; before that, entries start at slot 0.
            var start = _count == Capacity ? _next : 0;
            for (var i = 0; i < _count; i++)
            {
                var e = Entries[(start + i) % Capacity];
                if (e != null) sb.AppendLine(e);
            }
            return sb.ToString();
        }
    }

    /// <summary>Diagnostic support needs the volatile snapshot together with the
    /// on-disk generations. The destination is committed only after the archive
    /// is fully written and flushed.</summary>
    public static void ExportTo(string path)
    {
        // Files are read before the ring snapshot, under PersistentGate, so rotation cannot move
        // host.log away mid-read.
        var persistentLogs = CapturePersistentLogs();
        WriteDiagnosticsPackageAtomic(path, Snapshot(), persistentLogs, DateTimeOffset.UtcNow);
    }

    private static List<DiagnosticTextFile> CapturePersistentLogs()
    {
        var logs = new List<DiagnosticTextFile>(2);
        lock (PersistentGate)
        {
            CapturePersistentLogLocked(PersistentLogPath, "host.log", logs);
            CapturePersistentLogLocked(PreviousLogPath, "host.log.1", logs);
        }
        return logs;
    }

    private static void CapturePersistentLogLocked(
        string sourcePath,
        string entryName,
        ICollection<DiagnosticTextFile> destination)
    {
        if (!File.Exists(sourcePath))
            return;

        try
        {
            // This content is sanitized here and again when written. Redaction is idempotent
            // because "pin=<redacted>" matches and is replaced by the same text.
            destination.Add(new DiagnosticTextFile(entryName, SanitizeDiagnosticText(
                File.ReadAllText(sourcePath, Encoding.UTF8))));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DecoderFallbackException)
        {
            // A damaged file should not erase the in-memory snapshot or other
            // generation. The exporter still produces a complete redacted zip.
            destination.Add(new DiagnosticTextFile(
                entryName,
                "persistent log unavailable (" + ex.GetType().Name + ")" + Environment.NewLine));
        }
    }

    internal static void WriteDiagnosticsPackageAtomic(
        string targetPath,
        string snapshot,
        IReadOnlyList<DiagnosticTextFile> persistentLogs,
        DateTimeOffset exportedAt)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetPath);
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(persistentLogs);

        var fullTargetPath = Path.GetFullPath(targetPath);
        var directory = Path.GetDirectoryName(fullTargetPath);
        if (directory is null)
            throw new ArgumentException("Diagnostics target must have a parent directory.", nameof(targetPath));
        Directory.CreateDirectory(directory);

        // The temporary name is dot-prefixed, made unique with a GUID and kept in the target's
        // directory, so the final Move is a rename on the same volume. CreateNew fails rather than
        // reuse an existing file.
        var temporaryPath = Path.Combine(
            directory,
            "." + Path.GetFileName(fullTargetPath) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.None,
                bufferSize: 64 * 1024,
                FileOptions.WriteThrough))
            {
                // leaveOpen keeps the stream usable after the archive is disposed. Disposal writes
                // the zip's central directory, which must happen before the flush and length check
                // below.
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true, Utf8NoBom))
                {
                    WriteTextEntry(archive, "Snapshot.txt", SanitizeDiagnosticText(snapshot), exportedAt);
                    foreach (var log in persistentLogs)
                        WriteTextEntry(archive, log.EntryName, SanitizeDiagnosticText(log.Content), exportedAt);
                    WriteTextEntry(archive, "manifest.txt", BuildManifest(exportedAt, persistentLogs), exportedAt);
                }

                stream.Flush(flushToDisk: true);
                if (stream.Length <= 0)
                    throw new IOException("Diagnostics package was empty after flushing.");
            }

            // The only externally visible change is a completed replacement.
            // Keep that replacement on the same filesystem even when the target
            // name already exists.
            File.Move(temporaryPath, fullTargetPath, overwrite: true);
        }
        finally
        {
            try
            {
                // After a successful Move the temporary file no longer exists, so this only
                // removes leftovers from a failed export.
                if (File.Exists(temporaryPath))
                    File.Delete(temporaryPath);
            }
            catch
            {
                // A leftover dot-prefixed temporary file is harmless and must
                // not replace the original IO/export exception.
            }
        }
    }

    private static void WriteTextEntry(ZipArchive archive, string entryName, string content, DateTimeOffset exportedAt)
    {
        // Names containing slashes, "." or ".." are rejected, so every entry stays at the archive
        // root.
        ValidateEntryName(entryName);
        var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        entry.LastWriteTime = exportedAt;
        using var entryStream = entry.Open();
        using var writer = new StreamWriter(entryStream, Utf8NoBom, bufferSize: 16 * 1024, leaveOpen: false);
        writer.Write(content);
    }

    private static void ValidateEntryName(string entryName)
    {
        if (string.IsNullOrWhiteSpace(entryName) ||
            entryName.Contains('/') ||
            entryName.Contains('\\') ||
            entryName is "." or "..")
        {
            throw new ArgumentException("Diagnostics entry names must be simple file names.", nameof(entryName));
        }
    }

    private static string BuildManifest(DateTimeOffset exportedAt, IReadOnlyList<DiagnosticTextFile> persistentLogs)
    {
        var manifest = new StringBuilder();
        manifest.AppendLine("MacPad Host Diagnostics Package");
        manifest.AppendLine("formatVersion=1");
        manifest.AppendLine($"exportedAt={exportedAt:O}");
        manifest.AppendLine("redaction=pairing codes, PINs, fingerprints, tokens, and secrets");
        manifest.AppendLine("contents=Snapshot.txt");
        foreach (var log in persistentLogs)
            manifest.AppendLine($"contents={log.EntryName}");
        manifest.AppendLine("contents=manifest.txt");
        return manifest.ToString();
    }

    private static string SanitizeDiagnosticText(string value)
    {
        // NUL characters are stripped and the machine name is replaced case-insensitively before
        // redaction, so host names also vanish from old file lines.
        var sanitized = value.Replace("\0", string.Empty);
        var machineName = Environment.MachineName;
        if (!string.IsNullOrWhiteSpace(machineName))
            sanitized = sanitized.Replace(machineName, "<machine>", StringComparison.OrdinalIgnoreCase);
        return LogSanitizer.Redact(sanitized);
    }

    internal readonly record struct DiagnosticTextFile(string EntryName, string Content);
}

internal static class LogSanitizer
{
    /// <summary>
    /// The key may be quoted and followed by ":", "=" or just whitespace. The value runs to a quote
    /// end or to whitespace, ",", ";", "}" or "]". For example, "pairing-code": "1234" becomes
    /// pairing-code=&lt;redacted&gt;, and token abc,x becomes token=&lt;redacted&gt;,x.
    /// </summary>
    private static readonly Regex SensitiveValue = new(
        @"(?ix)[""']?(?<key>pin|token|secret|fingerprint|pairing[ _-]?code|relay[ _-]?code)[""']?\s*(?::|=|\s)\s*(?:""[^""]*""|'[^']*'|[^\s,;}\]]+)",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    public static string Redact(string value) =>
        SensitiveValue.Replace(value, static match => $"{match.Groups["key"].Value}=<redacted>");
}
