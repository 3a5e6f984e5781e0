/*
 * Wraps Velopack's UpdateManager with a signed feed and hash-checked packages, and gives the UI a
 * service that runs one operation at a time. HostUpdateService guards with an interlocked flag, so
 * a check and an install never overlap; a check stores Available, which InstallAsync downloads and
 * schedules for apply-and-restart. VelopackUpdateBackend forwards to VerifiedUpdateManager, whose
 * source is SignedUpdateSource. The feed is read under a size cap and its Ed25519 signature is
 * checked against the embedded key, and only full packages passing ValidateAsset are kept. Package
 * bytes are length- and SHA-256-checked while streaming, and the manager verifies the file on disk
 * before and after download.
 */
using Velopack;
using Velopack.Sources;

namespace MacPad.Host.Updates;

internal sealed class VelopackUpdateBackend : IHostUpdateBackend
{
    private readonly VerifiedUpdateManager _manager = new();
    public bool IsInstalled => _manager.IsInstalled;
    public Task<UpdateInfo?> CheckAsync() => _manager.CheckForUpdatesAsync();
    public Task DownloadAsync(UpdateInfo update, Action<int> progress, CancellationToken cancellation)
        => _manager.DownloadUpdatesAsync(update, progress, cancellation);
    /// <summary>
    /// Velopack waits for this process to exit, applies the package and restarts with the tray
    /// argument, so the caller must exit afterwards for the apply to proceed.
    /// </summary>
    public void PrepareRestart(UpdateInfo update)
        => _manager.WaitExitThenApplyUpdates(update.TargetFullRelease, silent: false, restart: true, restartArgs: [MacPad.Host.Session.AutoStart.TrayArgument]);
}

internal sealed class VerifiedUpdateManager : UpdateManager
{
    public VerifiedUpdateManager() : base(new SignedUpdateSource()) { }

    public override async Task DownloadUpdatesAsync(UpdateInfo updates, Action<int>? progress = null, CancellationToken cancelToken = default)
    {
        var asset = updates.TargetFullRelease;
        SignedUpdateSource.ValidateAsset(asset);
        var path = Path.Combine(Locator.PackagesDir ?? throw new InvalidOperationException("未找到更新目录。"), asset.FileName);
        // A cached package that fails verification is deleted so the base download fetches a fresh
        // copy, while other errors propagate.
        if (File.Exists(path))
        {
            try { await SignedUpdateSource.VerifyPackageAsync(path, asset, cancelToken); }
            catch (InvalidDataException) { File.Delete(path); }
        }
        await base.DownloadUpdatesAsync(updates, progress, cancelToken);
        // The finished file is checked again against the signed size and hash, so a mismatching
        // package throws before PrepareRestart can be reached.
        await SignedUpdateSource.VerifyPackageAsync(path, asset, cancelToken);
    }
}

public sealed class HostUpdateService
{
    private readonly IHostUpdateBackend _backend;
    /// <summary>
    /// 0 means idle and 1 means a check or install is running.
    /// </summary>
    private int _busy;

    public bool IsBusy => Volatile.Read(ref _busy) != 0;
    public bool IsInstalled => _backend.IsInstalled;
    public UpdateInfo? Available { get; private set; }

    public HostUpdateService(IHostUpdateBackend backend) => _backend = backend;

    public async Task<bool> CheckAsync()
    {
        // The flag is set only if it was 0; otherwise the call returns false and leaves Available
        // untouched.
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return false;
        try
        {
            if (!_backend.IsInstalled) throw new InvalidOperationException("请先安装官网完整更新版，再使用自动更新。");
            Available = await _backend.CheckAsync();
            return true;
        }
        finally { Volatile.Write(ref _busy, 0); }
    }

    public async Task<bool> InstallAsync(Action<int> progress, CancellationToken cancellation)
    {
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return false;
        try
        {
            var update = Available ?? throw new InvalidOperationException("请先检查更新。");
            await _backend.DownloadAsync(update, progress, cancellation);
            // A cancel that lands after the download finished still stops before the restart is
            // scheduled.
            cancellation.ThrowIfCancellationRequested();
            _backend.PrepareRestart(update);
            return true;
        }
        finally { Volatile.Write(ref _busy, 0); }
    }
}

public sealed class SignedUpdateSource : IUpdateSource
{
    /// <summary>
    /// Base64 Ed25519 public key that GetReleaseFeed passes to VerifyFeed.
    /// </summary>
    public const string PublicKey = "insbVfysuT5eNgHkMPnxQlWcqDZEm696jIwyipXqpnU=";
    public const string FeedBaseUrl = "https://macpad.veltafen.com/updates/windows/";
    /// <summary>
    /// A 1 MiB cap on the signed envelope, applied to the header, the streamed body and
    /// VerifyFeed's input.
    /// </summary>
    public const int MaxFeedBytes = 1_048_576;
    /// <summary>
    /// One shared client with redirects disabled, used when no client is injected.
    /// </summary>
    private static readonly HttpClient DefaultClient = CreateHttpClient();
    private readonly HttpClient _client;

    public SignedUpdateSource(HttpClient? client = null) => _client = client ?? DefaultClient;

    public async Task<VelopackAssetFeed?> GetReleaseFeed(
        Velopack.Logging.IVelopackLogger logger, string appId, string channel,
        Guid? stagingId = null, VelopackAsset? latestLocalRelease = null)
    {
        // One 20-second budget covers both the response headers and the whole body read.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var response = await _client.GetAsync(FeedBaseUrl + "signed-releases.json", HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > MaxFeedBytes) throw new InvalidDataException("更新列表过大。");
        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
        using var memory = new MemoryStream();
        var buffer = new byte[8192]; int count;
        while ((count = await stream.ReadAsync(buffer, timeout.Token).ConfigureAwait(false)) > 0)
        {
            // Covers a missing or wrong Content-Length. Example: with 1,048,000 bytes held, a
            // further 8,192-byte chunk would exceed 1,048,576 and throws.
            if (memory.Length + count > MaxFeedBytes) throw new InvalidDataException("更新列表过大。");
            memory.Write(buffer, 0, count);
        }
        return VerifyFeed(memory.ToArray(), PublicKey);
    }

    /// <summary>
    /// The envelope is JSON holding base64 "feed" and "signature" fields; the signature is checked
    /// over the decoded feed bytes, not the envelope text.
    /// </summary>
    public static VelopackAssetFeed VerifyFeed(byte[] envelope, string publicKey)
    {
        if (envelope.Length > MaxFeedBytes) throw new InvalidDataException("更新列表过大。");
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(envelope);
            var feed = Convert.FromBase64String(document.RootElement.GetProperty("feed").GetString()!);
            var signature = Convert.FromBase64String(document.RootElement.GetProperty("signature").GetString()!);
            var verifier = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
            verifier.Init(false, new Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters(Convert.FromBase64String(publicKey), 0));
            verifier.BlockUpdate(feed, 0, feed.Length);
            // Ed25519 signatures are exactly 64 bytes, so any other length is rejected before
            // verification is trusted.
            if (signature.Length != 64 || !verifier.VerifySignature(signature)) throw new InvalidDataException("更新签名无效，未安装任何文件。");
            // The strict decoder throws on invalid UTF-8, which the filter below turns into
            // InvalidDataException.
            var acceptedFeed = VelopackAssetFeed.FromJson(new System.Text.UTF8Encoding(false, throwOnInvalidBytes: true).GetString(feed));
            // Delta packages are dropped, and a single invalid full asset rejects the whole feed.
            var assets = acceptedFeed.Assets.Where(asset => asset.Type == VelopackAssetType.Full).ToArray();
            foreach (var asset in assets) ValidateAsset(asset);
            return new VelopackAssetFeed { Assets = assets };
        }
        catch (Exception error) when (error is System.Text.Json.JsonException or FormatException or ArgumentException or KeyNotFoundException or InvalidOperationException or NullReferenceException)
        { throw new InvalidDataException("无法验证更新列表。", error); }
    }

    public static void ValidateAsset(VelopackAsset asset)
    {
        // Requires the expected package id, a non-prerelease version, a full package, a file name
        // of letters, digits, dots and hyphens only, a 64-digit hex hash, and a size from 1 byte
        // to 512 MiB. The positive size keeps the percentage division in DownloadReleaseEntry
        // valid.
        if (asset.PackageId != "MacPadHost" || asset.Version is null || asset.Type != VelopackAssetType.Full ||
            asset.Version.IsPrerelease || !System.Text.RegularExpressions.Regex.IsMatch(asset.FileName ?? "", @"\AMacPadHost-[0-9A-Za-z.\-]+-full\.nupkg\z") ||
            !System.Text.RegularExpressions.Regex.IsMatch(asset.SHA256 ?? "", @"\A[0-9a-fA-F]{64}\z") || asset.Size <= 0 || asset.Size > 512L * 1024 * 1024)
            throw new InvalidDataException("更新包信息无效。");
    }

    public async Task DownloadReleaseEntry(Velopack.Logging.IVelopackLogger logger, VelopackAsset releaseEntry, string localFile, Action<int> progress, CancellationToken cancelToken = default)
    {
        ValidateAsset(releaseEntry);
        // The linked source adds a 20-minute limit on top of the caller's token.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancelToken);
        timeout.CancelAfter(TimeSpan.FromMinutes(20));
        cancelToken = timeout.Token;
        using var response = await _client.GetAsync(FeedBaseUrl + releaseEntry.FileName, HttpCompletionOption.ResponseHeadersRead, cancelToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // A declared length that differs from the feed is rejected before anything is written;
        // without a header, the loop enforces the size.
        if (response.Content.Headers.ContentLength is { } length && length != releaseEntry.Size) throw new InvalidDataException("更新包长度不匹配。");
        await using var input = await response.Content.ReadAsStreamAsync(cancelToken).ConfigureAwait(false);
        await using var output = new FileStream(localFile, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        var buffer = new byte[81920]; long total = 0; int count;
        while ((count = await input.ReadAsync(buffer, cancelToken).ConfigureAwait(false)) > 0)
        {
            total += count;
            if (total > releaseEntry.Size) throw new InvalidDataException("更新包长度不匹配。");
            hash.AppendData(buffer, 0, count);
            await output.WriteAsync(buffer.AsMemory(0, count), cancelToken).ConfigureAwait(false);
            // Example: with Size 40,000,000 and 10,000,000 bytes read, progress reports 25.
            progress((int)(total * 100 / releaseEntry.Size));
        }
        // Both the byte count and the streamed hash must match the signed entry, and the hash
        // comparison takes fixed time.
        if (total != releaseEntry.Size || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), Convert.FromHexString(releaseEntry.SHA256)))
            throw new InvalidDataException("更新包校验失败，未安装任何文件。");
    }

    /// <summary>
    /// Rereads the whole file from disk and throws unless its length and SHA-256 match the asset.
    /// </summary>
    public static async Task VerifyPackageAsync(string path, VelopackAsset asset, CancellationToken token)
    {
        ValidateAsset(asset);
        await using var stream = File.OpenRead(path);
        if (stream.Length != asset.Size || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            await System.Security.Cryptography.SHA256.HashDataAsync(stream, token).ConfigureAwait(false), Convert.FromHexString(asset.SHA256)))
            throw new InvalidDataException("更新包校验失败，未安装任何文件。");
    }

    /// <summary>
    /// With redirects off, a redirect response fails EnsureSuccessStatusCode instead of being
    /// followed; the 20-minute timeout matches the download limit.
    /// </summary>
    private static HttpClient CreateHttpClient() => new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromMinutes(20)
    };
}
