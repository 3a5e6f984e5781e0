namespace MacPad.Core;

public static class ChannelIdExtensions
{
    /// <summary>Control and Input require reliable, in-order delivery.</summary>
    public static bool IsReliable(this ChannelId c) => c is ChannelId.Control or ChannelId.Input;
}
