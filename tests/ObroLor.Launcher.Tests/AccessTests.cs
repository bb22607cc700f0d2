/*
 * The launcher's access jobs through its own classes, against the stand-in service
 * (stubs/AccessService) on a free loopback port: a tester code, the Discord sign-in, cancel and
 * sign-out, a service that cannot be reached, and the signed bridge and launcher feeds.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ObroLor.Launcher;
using ObroLor.Launcher.Core.Access;
using ObroLor.Launcher.Core.Install;
using ObroLor.Launcher.Core.Manifests;
using ObroLor.Stubs;
using Org.BouncyCastle.Crypto.Parameters;

namespace ObroLor.Launcher.Tests;

public sealed class AccessTests : IDisposable
{
    /// <summary>
    /// One HttpClient is shared by every test in the class, and all helpers and WorkerAccess or
    /// DiscordSignIn instances below send through it.
    /// </summary>
    private static readonly HttpClient Http = new();
    /// <summary>
    /// Each test instance gets its own temporary folder, which the AccessService serves from; Serve
    /// writes into it and Dispose deletes it.
    /// </summary>
    private readonly DirectoryInfo _files = Directory.CreateTempSubdirectory("obrolor-access-");
    private readonly AccessService _service;
    /// <summary>
    /// A random 32-byte Ed25519 private key per test; Serve signs with it, and PublicKey derives
    /// the matching public key that readers are given.
    /// </summary>
    private readonly byte[] _privateKey = RandomNumberGenerator.GetBytes(32);

    /// <summary>
    /// The service listens on a loopback port that FreePort found unused a moment before, and
    /// serves files from the test's folder.
    /// </summary>
    public AccessTests() => _service = new AccessService(FreePort(), _files.FullName);

    public void Dispose()
    {
        // The service is disposed before the folder is deleted, so it is stopped by the time its
        // files go away.
        _service.Dispose();
        _files.Delete(recursive: true);
    }

    [Fact]
    public async Task A_tester_code_is_refused_as_a_code()
    {
        // Build sends the code for channel beta on linux-x64 with device "device-1"; the refusal
        // must carry AccessDeniedReason.Code rather than an unavailable error.
        var refused = await Assert.ThrowsAsync<AccessDeniedException>(() => Build(AccessCredential.FromCode("7K3QD-M2XWA-9RTHE-Q4N8B")));
        Assert.Equal(AccessDeniedReason.Code, refused.Reason);
    }

    [Fact]
    public async Task Signing_in_gives_a_named_session_that_is_refused_for_the_role()
    {
        var session = await SignInAsync();

        var refused = await Assert.ThrowsAsync<AccessDeniedException>(() => Build(AccessCredential.FromSession(session.Token)));
        // Reason and DiscordName are compared as one tuple, so a NoRole refusal with the wrong
        // name, or the right name with another reason, both fail; "Ana" is the name SignInAsync
        // signed in with.
        Assert.Equal((AccessDeniedReason.NoRole, "Ana"), (refused.Reason, refused.DiscordName));
    }

    [Fact]
    public async Task Signing_out_ends_the_session()
    {
        var session = await SignInAsync();
        // The same token is used again after sign-out, so the refusal reason has to change from
        // NoRole to Session.
        await new DiscordSignIn(Http, _service.Uri).SignOutAsync(session.Token, default);

        var refused = await Assert.ThrowsAsync<AccessDeniedException>(() => Build(AccessCredential.FromSession(session.Token)));
        Assert.Equal(AccessDeniedReason.Session, refused.Reason);
    }

    [Fact]
    public async Task Cancelling_stops_the_wait_for_a_sign_in()
    {
        using CancellationTokenSource cancel = new();
        // No start page is opened for this verifier, so the wait can only end through the token.
        var waiting = new DiscordSignIn(Http, _service.Uri).WaitAsync(DiscordSignIn.NewVerifier(), cancel.Token);
        cancel.Cancel();
        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException, whichever the wait
        // surfaces.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);
    }

    [Fact]
    public async Task A_service_that_cannot_be_reached_is_unavailable_not_a_refusal()
    {
        // FreePort stopped its probe listener, so nothing accepts on this port and the request
        // fails to connect; that must come out as AccessUnavailableException, not
        // AccessDeniedException.
        WorkerAccess closed = new(Http, new Uri($"http://127.0.0.1:{FreePort()}/"), AccessCredential.FromCode("7K3QD-M2XWA-9RTHE-Q4N8B"), "beta", "linux-x64");
        await Assert.ThrowsAsync<AccessUnavailableException>(() => closed.GetBuildAsync(default));
    }

    [Fact]
    public async Task The_bridge_downloads_the_signed_installer_and_refuses_a_tampered_one()
    {
        // Serve returns the exact bytes written, so the size and SHA-256 in the signed list below
        // describe the served installer.
        var installer = Serve("bridge/ObroLor.AppImage", "the new launcher");
        var entries = new Dictionary<string, object>
        {
            ["linux-x64"] = new { file = "ObroLor.AppImage", size = installer.Length, sha256 = Convert.ToHexStringLower(SHA256.HashData(installer)), program = "ObroLor" },
        };
        // Only installers.json gets a .sig; the installer itself is trusted through the size and
        // hash the signed list records.
        Serve("bridge/installers.json", JsonSerializer.Serialize(new { packId = "ObroLor", version = "1.0.0", installers = entries }), signed: true);
        var feed = new Uri(_service.Files, "bridge");

        var entry = (await LauncherBridge.ReadListAsync(Http, feed, PublicKey, default)).For("linux-x64")!;
        var file = await LauncherBridge.DownloadInstallerAsync(Http, feed, entry, Folder("first"), null, default);
        Assert.Equal(installer, File.ReadAllBytes(file));

        // "the old launcher" has the same 16-byte length as "the new launcher", so the size still
        // matches and only the SHA-256 check can reject it.
        Serve("bridge/ObroLor.AppImage", "the old launcher");
        await Assert.ThrowsAsync<ManifestRejectedException>(() => LauncherBridge.DownloadInstallerAsync(Http, feed, entry, Folder("second"), null, default));
        // A random 32-byte value used as the public key does not match the signature, so even
        // reading the list is refused.
        await Assert.ThrowsAsync<ManifestRejectedException>(() => LauncherBridge.ReadListAsync(Http, feed, RandomNumberGenerator.GetBytes(32), default));
    }

    [Fact]
    public async Task The_launcher_feed_is_read_only_when_signed_with_the_launchers_key()
    {
        // Empty hashes and size 0 are enough here because the feed is only read, and nothing is
        // downloaded from it.
        Serve("launcher/releases.linux.json", """{"Assets":[{"PackageId":"ObroLor","Version":"1.2.0","Type":"Full","FileName":"ObroLor-1.2.0-full.nupkg","SHA1":"","SHA256":"","Size":0}]}""", signed: true);
        var feed = new Uri(_service.Files, "launcher");

        var releases = await new SignedFeedSource(Http, feed, PublicKey).GetReleaseFeed(null!, "ObroLor", "linux");
        Assert.Equal("1.2.0", Assert.Single(releases.Assets).Version.ToString());
        await Assert.ThrowsAsync<ManifestRejectedException>(() => new SignedFeedSource(Http, feed, RandomNumberGenerator.GetBytes(32)).GetReleaseFeed(null!, "ObroLor", "linux"));
    }

    /// <summary>
    /// Recomputed on each use from _privateKey; GetEncoded gives the raw 32-byte public key the
    /// readers expect.
    /// </summary>
    private byte[] PublicKey => new Ed25519PrivateKeyParameters(_privateKey).GeneratePublicKey().GetEncoded();

    /// <summary>
    /// Every Build call uses channel beta, linux-x64 and device "device-1", so tests differ only in
    /// the credential.
    /// </summary>
    private Task<ChannelBuild> Build(AccessCredential credential) =>
        new WorkerAccess(Http, _service.Uri, credential, "beta", "linux-x64", "device-1").GetBuildAsync(default);

    /// <summary>Signs in as "Ana" the way the browser does: opening the start page while the launcher waits.</summary>
    private async Task<DiscordSession> SignInAsync()
    {
        DiscordSignIn signIn = new(Http, _service.Uri);
        var verifier = DiscordSignIn.NewVerifier();
        // The wait is started before the page is fetched, so the launcher is already waiting when
        // the service completes the sign-in.
        var waiting = signIn.WaitAsync(verifier, default);
        // StartUri already carries a query, so the name is appended with "&"; the served page must
        // show the confirmation code derived from the same verifier.
        var page = await Http.GetStringAsync(signIn.StartUri(verifier).AbsoluteUri + "&name=Ana");
        Assert.Contains(DiscordSignIn.ConfirmationCode(verifier), page);
        var session = await waiting;
        Assert.Equal("Ana", session.Name);
        return session;
    }

    /// <summary>Writes a file into the served folder, with its .sig beside it when signed.</summary>
    private byte[] Serve(string path, string text, bool signed = false)
    {
        // The path is relative to the served folder, so "bridge/x" is reachable under
        // _service.Files as "bridge/x".
        var file = Path.Combine(_files.FullName, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var bytes = Encoding.UTF8.GetBytes(text);
        File.WriteAllBytes(file, bytes);
        // The signature covers exactly the bytes written and is stored base64-encoded in a file
        // named after the original plus ".sig".
        if (signed) File.WriteAllText(file + ".sig", Convert.ToBase64String(ManifestSigning.Sign(bytes, _privateKey)));
        return bytes;
    }

    private string Folder(string name) => Directory.CreateDirectory(Path.Combine(_files.FullName, "downloads", name)).FullName;

    internal static int FreePort()
    {
        // Port 0 lets the system choose a free port; it is read and the listener stopped, so the
        // port is free but could still be taken before the caller binds it.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
