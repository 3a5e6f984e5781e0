namespace MacPad.Host.Session;

using System.Text;
using MacPad.Core;

/// <summary>
/// Which host notices are current, and which need repeating. Each code keeps a
/// stable notice id so the deck can tell a revision from a stale copy.
/// </summary>
/// <remarks>
/// Deliberately transport-free and self-clocking: the caller passes the tick, so a
/// test drives the 30-second repeat window with numbers instead of sleeping.
/// </remarks>
internal sealed class HostNoticeCenter
{
    /// <summary>How long an unchanged notice is quiet before it is worth repeating.</summary>
    internal const long RepeatIntervalMs = 30000;

    /// <summary>The longest notice text, in UTF-8 bytes.</summary>
    private const int MaxTextUtf8Bytes = HostNotice.MaximumTextBytes;

    private readonly Dictionary<HostNoticeCode, uint> _ids = [];
    private readonly Dictionary<HostNoticeCode, Shown> _showing = [];
    private uint _nextId = 1;

    /// <summary>New connection: nothing is showing there.</summary>
    public void Reset()
    {
        _ids.Clear();
        _showing.Clear();
        _nextId = 1;
    }

    /// <summary>
    /// The notice to send now, or null when the same notice went out within the repeat
    /// interval. The text is fitted to the size bound before it is compared or sent.
    /// </summary>
    public HostNotice? Prepare(
        HostNoticeSeverity severity, HostNoticeCode code, string text, HostNoticeAction action, long nowTick)
    {
        text = Fit(text);
        if (_showing.TryGetValue(code, out var shown) &&
            shown.Severity == severity &&
            shown.Action == action &&
            string.Equals(shown.Text, text, StringComparison.Ordinal) &&
            nowTick - shown.Tick < RepeatIntervalMs)
        {
            return null;
        }
        _showing[code] = new Shown(severity, text, action, nowTick);
        return new HostNotice(severity, code, text, IdFor(code), action);
    }

    /// <summary>
    /// Retracts the notice, or null when this code had nothing out.
    /// </summary>
    public HostNotice? PrepareClear(HostNoticeCode code)
    {
        if (!_showing.Remove(code))
        {
            return null;
        }
        return new HostNotice(
            HostNoticeSeverity.Info, code, string.Empty, IdFor(code), HostNoticeAction.None);
    }

    /// <summary>True while the deck was last told this code is current under that id.</summary>
    public bool IsCurrent(HostNoticeCode code, uint noticeId)
        => _showing.ContainsKey(code) && _ids.TryGetValue(code, out var id) && id == noticeId;

    /// <summary>True while the deck is being told about this code.</summary>
    public bool IsShowing(HostNoticeCode code) => _showing.ContainsKey(code);

    private uint IdFor(HostNoticeCode code)
    {
        if (!_ids.TryGetValue(code, out uint id))
        {
            id = _nextId++;
            _ids[code] = id;
        }
        return id;
    }

    /// <summary>
    /// Fitted on the UTF-8 byte count: text over the bound is shortened to the longest
    /// prefix that fits rather than rejected.
    /// </summary>
    internal static string Fit(string text)
    {
        if (Encoding.UTF8.GetByteCount(text) <= MaxTextUtf8Bytes)
        {
            return text;
        }
        int length = text.Length;
        while (length > 0 &&
               (Encoding.UTF8.GetByteCount(text.AsSpan(0, length)) > MaxTextUtf8Bytes ||
                char.IsHighSurrogate(text[length - 1])))
        {
            length--;
        }
        return text[..length];
    }

    private readonly struct Shown(
        HostNoticeSeverity severity, string text, HostNoticeAction action, long tick)
    {
        public readonly HostNoticeSeverity Severity = severity;
        public readonly string Text = text;
        public readonly HostNoticeAction Action = action;
        public readonly long Tick = tick;
    }
}
