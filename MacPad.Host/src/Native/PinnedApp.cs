/*
 * Immutable record pairing an app name with its shortcut path and target path.
 */
namespace MacPad.Host.Native;

public sealed record PinnedApp(string Name, string ShortcutPath, string TargetPath);
