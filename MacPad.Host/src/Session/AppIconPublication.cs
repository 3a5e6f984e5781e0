namespace MacPad.Host.Session;

using MacPad.Core;

internal static class AppIconPublication
{
    internal static bool IconsOnDemand(uint clientCapabilities, uint hostCapabilities) =>
        (clientCapabilities & 64u) != 0 &&
        (hostCapabilities & 64u) != 0;

    internal static List<RunningAppInfo> Prepare(List<RunningAppInfo> apps, bool iconsOnDemand)
    {
        if (!iconsOnDemand) return apps;
        foreach (var app in apps)
        {
            app.IconHash = app.IconPng is { Length: > 0 } icon ? AppIconHash.Of(icon) : 0;
            app.IconPng = null;
        }
        return apps;
    }

    internal static List<AppIcons> Answer(
        IEnumerable<string> requestedIds, Func<string, bool> announced, Func<string, byte[]> iconFor)
    {
        var entries = new List<AppIconEntry>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var bundleId in requestedIds)
        {
            if (entries.Count >= 256) break;
            if (!seen.Add(bundleId) || !announced(bundleId)) continue;
            var png = iconFor(bundleId);
            if (png is not { Length: > 0 }) continue;
            entries.Add(new AppIconEntry(bundleId, AppIconHash.Of(png), png));
        }
        return AppIcons.Batches(entries);
    }
}
