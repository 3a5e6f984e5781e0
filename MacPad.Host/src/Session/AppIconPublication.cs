/*
 * Decides whether app icons travel inline or on request, reduces inline icon bytes to hashes when
 * both sides support on-demand icons, and answers later icon requests in batches.
 */
namespace MacPad.Host.Session;

using MacPad.Core;

internal static class AppIconPublication
{
    internal static bool IconsOnDemand(uint clientCapabilities, uint hostCapabilities) =>
        (clientCapabilities & ClientCapabilities.AppIconsOnDemand) != 0 &&
        (hostCapabilities & HostCapabilities.AppIconsOnDemand) != 0;

    internal static List<RunningAppInfo> Prepare(List<RunningAppInfo> apps, bool iconsOnDemand)
    {
        if (!iconsOnDemand) return apps;
        foreach (var app in apps)
        {
            // An app with no icon, or an empty one, gets hash 0.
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
        foreach (var appId in requestedIds)
        {
            // Stops once RequestAppIcons.MaximumCount icons are collected; duplicate and
            // unannounced ids are skipped before any icon is fetched.
            if (entries.Count >= RequestAppIcons.MaximumCount) break;
            if (!seen.Add(appId) || !announced(appId)) continue;
            var png = iconFor(appId);
            if (png is not { Length: > 0 }) continue;
            entries.Add(new AppIconEntry(appId, AppIconHash.Of(png), png));
        }
        return AppIcons.Batches(entries);
    }
}
