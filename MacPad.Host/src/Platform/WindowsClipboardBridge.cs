/*
 * Carries clipboard contents between Windows and the deck. It reads the current text, image or
 * single file into a Clipboard message, and puts a received one on the Windows clipboard. Every
 * public call returns at once and works on the thread pool, and each clipboard access is sent with
 * Control.Invoke to one STA thread that starts on first use and keeps a message loop running.
 * Before a read, WaitForCopy can poll the clipboard sequence number until a copy just triggered
 * has landed and settled. Exceptions are logged rather than thrown, and the completion is then not
 * called.
 */
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using MacPad.Core;
using MacPad.Host.Session;
using Clipboard = MacPad.Core.Clipboard;
using WindowsClipboard = System.Windows.Forms.Clipboard;

namespace MacPad.Host.Platform;

/// <summary>
/// Moves clipboard contents between Windows and the deck's <see cref="Clipboard"/> messages. The clipboard is
/// touched only on one STA thread with a message loop; waiting and the completions run on the thread pool.
/// </summary>
internal static class WindowsClipboardBridge
{
    /// <summary>
    /// A read waits until two polls 25 ms apart see the same new sequence number, and gives up
    /// after 1.5 s.
    /// </summary>
    private const int SettlePollMs = 25;
    private const int SettleTimeoutMs = 1500;

    /// <summary>
    /// Lazy starts the thread on first access, thread-safely by default, so only one clipboard
    /// thread exists.
    /// </summary>
    private static readonly Lazy<Control> ClipboardThread = new(StartClipboardThread);

    public static uint SequenceNumber => GetClipboardSequenceNumber();

    /// <summary>Runs <paramref name="then"/> once the clipboard changed from the given sequence number and
    /// stopped changing, or after a timeout when the copy changed nothing.</summary>
    public static void AfterCopySettles(uint? sequenceBeforeCopy, Action then) =>
        RunInBackground(() =>
        {
            WaitForCopy(sequenceBeforeCopy);
            then();
        });

    /// <summary>Reads the clipboard, after a pending copy settled. The completion gets null when the contents
    /// exceed what the protocol carries.</summary>
    public static void CaptureCurrent(uint? sequenceBefore, Action<Clipboard?> completion) =>
        RunInBackground(() =>
        {
            WaitForCopy(sequenceBefore);
            completion(ClipboardThread.Value.Invoke(Capture));
        });

    /// <summary>Puts received contents on the clipboard; a file lands in a temporary folder and goes on as a
    /// file drop. The completion tells whether the contents are installed.</summary>
    public static void Install(Clipboard contents, Func<bool> stillConnected, Action<bool> completion) =>
        RunInBackground(() => completion(ClipboardThread.Value.Invoke(() => TryInstall(contents, stillConnected))));

    private static void RunInBackground(Action work) => Task.Run(() =>
    {
        try
        {
            work();
        }
        catch (Exception ex)
        {
            Log.Line("clipboard: " + ex.Message);
        }
    });

    private static Control StartClipboardThread()
    {
        Control? owner = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            owner = new Control();
            // Reading Handle creates the window on this thread, which Invoke needs to route calls
            // here; Application.Run then keeps the loop serving them.
            _ = owner.Handle;
            ready.Set();
            Application.Run();
        })
        {
            // A background thread lets the process exit without stopping this loop.
            IsBackground = true,
            Name = "MacPad clipboard",
        };
        // Clipboard calls through Windows Forms require a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Blocks until owner is assigned, so the returned reference is never null.
        ready.Wait();
        return owner!;
    }

    private static void WaitForCopy(uint? sequenceBefore)
    {
        // Null means no copy was triggered, so there is nothing to wait for.
        if (sequenceBefore is not { } before)
        {
            return;
        }
        long deadline = Environment.TickCount64 + SettleTimeoutMs;
        uint seen = before;
        while (Environment.TickCount64 < deadline)
        {
            Thread.Sleep(SettlePollMs);
            uint current = GetClipboardSequenceNumber();
            // Example: before 10, polls see 10, 11, 11 and return at the third, about 75 ms in; if
            // the number stays 10, the loop runs to the deadline.
            if (current != before && current == seen)
            {
                return;
            }
            seen = current;
        }
    }

    private static Clipboard? Capture()
    {
        try
        {
            // The order of checks sets priority: a file drop over text, text over an image. An
            // empty or unsupported clipboard becomes empty text.
            if (WindowsClipboard.ContainsFileDropList())
            {
                return CaptureFile(WindowsClipboard.GetFileDropList());
            }
            if (WindowsClipboard.ContainsText())
            {
                byte[] text = Encoding.UTF8.GetBytes(WindowsClipboard.GetText());
                // Text over the limit yields null, which CaptureCurrent passes on as too large.
                return text.Length <= ClipboardPolicy.MaximumTextBytes ? new Clipboard(ClipboardPolicy.TextMime, text) : null;
            }
            if (WindowsClipboard.ContainsImage() && WindowsClipboard.GetImage() is { } image)
            {
                using (image)
                {
                    return CaptureImage(image);
                }
            }
            return new Clipboard(ClipboardPolicy.TextMime, []);
        }
        catch (ExternalException ex)
        {
            Log.Line("clipboard read failed: " + ex.Message);
            // Windows Forms throws ExternalException when the clipboard cannot be opened; the deck
            // then gets an error message in place of contents.
            return new Clipboard(ClipboardPolicy.ErrorMime, Encoding.UTF8.GetBytes("无法读取电脑剪贴板"));
        }
    }

    /// <summary>One file within the limit travels; anything else gets the notice of what can.</summary>
    private static Clipboard CaptureFile(StringCollection files)
    {
        // Only a single existing file within MaximumFileBytes is read; several files, a folder or
        // an oversized file get the notice.
        string? path = files.Count == 1 ? files[0] : null;
        if (path is not null && File.Exists(path) && new FileInfo(path).Length <= ClipboardPolicy.MaximumFileBytes)
        {
            try
            {
                var payload = new ClipboardFilePayload(Path.GetFileName(path), File.ReadAllBytes(path));
                return new Clipboard(ClipboardPolicy.FileMime, payload.Encode());
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or WireException)
            {
                Log.Line("clipboard file not captured: " + ex.Message);
            }
        }
        return new Clipboard(ClipboardPolicy.ErrorMime, Encoding.UTF8.GetBytes(ClipboardPolicy.HostLocalFileNotice));
    }

    /// <summary>PNG keeps the image exact; a photo too large for that goes as JPEG.</summary>
    private static Clipboard? CaptureImage(Image image)
    {
        // PNG is tried first, and JPEG is encoded only when the PNG exceeds the image limit; null
        // when neither fits.
        foreach (var (format, mime) in new[] { (ImageFormat.Png, ClipboardPolicy.PngMime), (ImageFormat.Jpeg, ClipboardPolicy.JpegMime) })
        {
            using var stream = new MemoryStream();
            image.Save(stream, format);
            if (stream.Length <= ClipboardPolicy.MaximumImageBytes)
            {
                return new Clipboard(mime, stream.ToArray());
            }
        }
        return null;
    }

    private static bool TryInstall(Clipboard contents, Func<bool> stillConnected)
    {
        try
        {
            var data = new DataObject();
            switch (contents.Mime)
            {
                case ClipboardPolicy.TextMime:
                    data.SetData(DataFormats.UnicodeText, Encoding.UTF8.GetString(contents.Payload));
                    break;
                case ClipboardPolicy.PngMime:
                case ClipboardPolicy.JpegMime:
                    // A Bitmap loaded from a stream needs that stream to stay open, so a copy goes
                    // on the clipboard and the stream-backed one is disposed.
                    using (var stream = new MemoryStream(contents.Payload))
                    using (var image = new Bitmap(stream))
                    {
                        data.SetImage(new Bitmap(image));
                    }
                    break;
                case ClipboardPolicy.FileMime:
                    // A payload that cannot be decoded throws WireException, caught below.
                    data.SetFileDropList(new StringCollection { WriteTemporaryFile(ClipboardFilePayload.Decode(contents.Payload)) });
                    break;
                default:
                    return false;
            }
            // Checked after the data is built and just before writing, so contents from a session
            // that dropped meanwhile never replace the clipboard.
            if (!stillConnected())
            {
                return false;
            }
            // copy: true keeps the data on the clipboard after this process exits; up to 10 tries,
            // 100 ms apart, cover another program holding the clipboard open.
            WindowsClipboard.SetDataObject(data, copy: true, retryTimes: 10, retryDelay: 100);
            return true;
        }
        catch (Exception ex) when (ex is ExternalException or ArgumentException or IOException
            or UnauthorizedAccessException or WireException)
        {
            Log.Line("clipboard install failed: " + ex.Message);
            return false;
        }
    }

    private static string WriteTemporaryFile(ClipboardFilePayload file)
    {
        // A new GUID folder per file keeps the received file's name without clashing with earlier
        // files of the same name.
        string folder = Path.Combine(Path.GetTempPath(), "MacPadHost", "Clipboard", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, file.FileName);
        File.WriteAllBytes(path, file.Data);
        return path;
    }

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();
}
