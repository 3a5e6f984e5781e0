/*
 * Checks that update feeds are taken only when signed and limited to this product's full,
 * non-prerelease packages. Each test builds feed JSON from asset entries, wraps it in an envelope
 * with the base64 feed and an Ed25519 signature over those exact bytes, and for the HTTP path
 * serves it through a fake handler. VerifyFeed is given the signing key explicitly, while
 * GetReleaseFeed uses the product's own key, so a freshly generated key is refused there. The last
 * test checks that the update service refuses before consulting a backend that is not installed.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using MacPad.Core;
using MacPad.Host.Updates;
using Velopack;

namespace MacPad.Host.Tests;

public class UpdateFeedTests
{
    /// <summary>
    /// The same hash text goes into every asset; no test compares it with package contents.
    /// </summary>
    private const string Sha256 = "9f86d081884c7d659a2feaa0c55ad015a3bf4f1b2b0b822cd15d6c15b0f00a08";

    /// <summary>
    /// With the $$ raw string, {{ }} interpolates and single braces stay literal JSON. The defaults
    /// give the file name MacPadHost-1.2.0-full.nupkg.
    /// </summary>
    private static string Asset(string type = "Full", string packageId = "MacPadHost", string version = "1.2.0") =>
        $$"""{"PackageId":"{{packageId}}","Version":"{{version}}","Type":"{{type}}","FileName":"{{packageId}}-{{version}}-{{type.ToLowerInvariant()}}.nupkg","SHA256":"{{Sha256}}","Size":1234}""";

    private static byte[] Feed(params string[] assets) =>
        Encoding.UTF8.GetBytes($$"""{"Assets":[{{string.Join(",", assets)}}]}""");

    private static byte[] Envelope(byte[] feed, byte[] signature) => JsonSerializer.SerializeToUtf8Bytes(new
    {
        feed = Convert.ToBase64String(feed),
        signature = Convert.ToBase64String(signature),
    });

    /// <summary>
    /// The feed is signed with the same key whose public half the caller supplies, so the envelope
    /// verifies unless that key or the feed changes.
    /// </summary>
    private static byte[] Envelope(Ed25519KeyPair key, params string[] assets) =>
        Envelope(Feed(assets), key.Sign(Feed(assets)));

    /// <summary>
    /// Answers every request with 200 and the fixed body, and keeps the requested URI so the test
    /// can check the address.
    /// </summary>
    private sealed class FeedServer(byte[] body) : HttpMessageHandler
    {
        public Uri? Requested;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requested = request.RequestUri;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
        }
    }

    [Fact]
    public async Task A_feed_not_signed_with_the_product_key_is_refused()
    {
        // The generated key differs from the product key, so the exact refusal message is
        // expected, after the feed has been fetched from FeedBaseUrl plus signed-releases.json.
        var server = new FeedServer(Envelope(Ed25519KeyPair.Generate(), Asset()));
        var source = new SignedUpdateSource(new HttpClient(server));

        var refusal = await Assert.ThrowsAsync<InvalidDataException>(
            () => source.GetReleaseFeed(null!, "MacPadHost", "win"));

        Assert.Equal("更新签名无效，未安装任何文件。", refusal.Message);
        Assert.Equal(SignedUpdateSource.FeedBaseUrl + "signed-releases.json", server.Requested?.ToString());
    }

    [Fact]
    public void A_signed_feed_keeps_only_full_packages_and_any_change_voids_it()
    {
        var key = Ed25519KeyPair.Generate();
        var publicKey = Convert.ToBase64String(key.PublicKey);

        // The Delta asset is dropped and only the Full 1.2.0 asset remains.
        var feed = SignedUpdateSource.VerifyFeed(Envelope(key, Asset(), Asset(type: "Delta")), publicKey);
        var asset = Assert.Single(feed.Assets);
        Assert.Equal(("1.2.0", VelopackAssetType.Full), (asset.Version!.ToString(), asset.Type));

        // The feed claims 1.3.0 but carries the signature of the 1.2.0 feed, so verification must
        // fail.
        var tampered = Envelope(Feed(Asset(version: "1.3.0")), key.Sign(Feed(Asset())));
        Assert.Throws<InvalidDataException>(() => SignedUpdateSource.VerifyFeed(tampered, publicKey));
    }

    [Theory]
    [InlineData("OtherApp", "1.2.0")]
    [InlineData("MacPadHost", "1.2.0-beta")]
    public void A_signed_feed_naming_another_product_or_a_prerelease_is_refused(string packageId, string version)
    {
        var key = Ed25519KeyPair.Generate();
        Assert.Throws<InvalidDataException>(() => SignedUpdateSource.VerifyFeed(
            Envelope(key, Asset(packageId: packageId, version: version)), Convert.ToBase64String(key.PublicKey)));
    }

    /// <summary>
    /// Reports not installed. CheckAsync throws a different message, so if the service reached it,
    /// the message check below would fail.
    /// </summary>
    private sealed class NotInstalled : IHostUpdateBackend
    {
        public bool IsInstalled => false;
        public Task<UpdateInfo?> CheckAsync() => throw new InvalidOperationException("must not be reached");
        public Task DownloadAsync(UpdateInfo update, Action<int> progress, CancellationToken cancellation) => Task.CompletedTask;
        public void PrepareRestart(UpdateInfo update) { }
    }

    [Fact]
    public async Task A_copy_that_was_not_installed_by_the_updater_never_checks_the_feed()
    {
        var service = new HostUpdateService(new NotInstalled());
        var refusal = await Assert.ThrowsAsync<InvalidOperationException>(service.CheckAsync);
        Assert.Equal("请先安装官网完整更新版，再使用自动更新。", refusal.Message);
        // A refused check must not leave the service marked busy.
        Assert.False(service.IsBusy);
    }
}
