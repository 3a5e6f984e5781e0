using Velopack;

namespace MacPad.Host.Updates;

/// <summary>The installer side of <see cref="HostUpdateService"/>.</summary>
public interface IHostUpdateBackend
{
    bool IsInstalled { get; }

    Task<UpdateInfo?> CheckAsync();

    Task DownloadAsync(UpdateInfo update, Action<int> progress, CancellationToken cancellation);

    void PrepareRestart(UpdateInfo update);
}
