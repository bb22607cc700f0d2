/*
 * Checks the signed formats the launcher reads (build manifests, installer lists, launcher release
 * feeds and launch tickets), each refused when signature, key or content does not match. It also
 * checks how BuildManifest.Parse rejects malformed manifests and how tester codes are normalized
 * and hashed. Signing uses the Kit's fresh key pair, and a second Kit supplies an unrelated key
 * for the negative cases.
 */
using System.Text;
using ObroLor.Launcher.Core.Access;
using ObroLor.Launcher.Core.Manifests;

namespace ObroLor.Launcher.Core.Tests;

public sealed class SigningTests : IDisposable
{
    /// <summary>
    /// Sixty-four lowercase hex characters, the shape the manifests accept for sha256 values.
    /// </summary>
    private static readonly string Hash = new('a', 64);
    private readonly Kit _kit = new();

    public void Dispose() => _kit.Dispose();

    [Fact]
    public void SignsAndVerifiesAManifestThroughSignedManifest()
    {
        var manifest = new BuildManifest(2, "beta", GamePlatform.LinuxX64, Kit.Version("0.2.0"), "abc", DateTimeOffset.UnixEpoch,
            "ObroLor.x86_64", "Notes", [new ManifestFile("ObroLor.x86_64", 3, Hash, [])]);
        byte[] bytes = manifest.ToJsonBytes();
        byte[] signature = ManifestSigning.Sign(bytes, _kit.PrivateKey);
        using var other = new Kit();

        // Opening returns a manifest whose JSON is byte for byte the signed input, and whose
        // display version joins version and commit.
        var opened = new SignedManifest(bytes, signature).Open(_kit.PublicKey);

        Assert.Equal("0.2.0 (abc)", opened.DisplayVersion);
        Assert.Equal(bytes, opened.ToJsonBytes());
        // An Ed25519 signature is 64 bytes, so dropping the last one fails verification, as does
        // checking with another key.
        Assert.False(ManifestSigning.Verify(bytes, signature[..63], _kit.PublicKey));
        Assert.False(ManifestSigning.Verify(bytes, signature, other.PublicKey));
    }

    [Fact]
    public void ABadSignatureIsRefusedBeforeTheManifestOrListIsRead()
    {
        byte[] notJson = "{ not json"u8.ToArray();
        using var other = new Kit();
        byte[] wrong = ManifestSigning.Sign(notJson, other.PrivateKey);

        // The bytes are not JSON, so a message naming the signature shows the check runs before
        // any parsing.
        var manifest = Assert.Throws<ManifestRejectedException>(() => new SignedManifest(notJson, wrong).Open(_kit.PublicKey));
        Assert.Contains("signature", manifest.Message);
        var list = Assert.Throws<ManifestRejectedException>(() => LauncherInstallers.Open(notJson, Convert.ToBase64String(wrong), _kit.PublicKey));
        Assert.Contains("not signed", list.Message);
        // A null signature is refused the same way as a wrong one.
        Assert.Contains("not signed", Assert.Throws<ManifestRejectedException>(() => LauncherFeed.Open(notJson, null, _kit.PublicKey)).Message);
    }

    [Fact]
    public void InstallerListAndLauncherFeedAnswerOnlyForWhatTheySigned()
    {
        string folder = _kit.Folder("feed");
        string setup = Path.Combine(folder, "Setup.exe");
        File.WriteAllBytes(setup, [1, 2, 3]);
        string sha = Hashes.FileSha256(setup);
        // With $$$$ the raw string needs four braces to interpolate, so the JSON's own braces stay
        // literal.
        byte[] list = Encoding.UTF8.GetBytes($$$$"""{"packId":"ObroLor","version":"1.0.0","installers":{"windows-x64":{"file":"Setup.exe","size":3,"sha256":"{{{{sha}}}}","program":"ObroLor.exe"}}}""");
        // The feed lists the hash in upper case while Require is given it in lower case, and the
        // two still match.
        byte[] feed = Encoding.UTF8.GetBytes($$"""{"Assets":[{"FileName":"Setup.exe","Version":"1.0.0","SHA256":"{{sha.ToUpperInvariant()}}","Size":3}]}""");

        var installers = LauncherInstallers.Open(list, Convert.ToBase64String(ManifestSigning.Sign(list, _kit.PrivateKey)), _kit.PublicKey);
        var signedFeed = LauncherFeed.Open(feed, Convert.ToBase64String(ManifestSigning.Sign(feed, _kit.PrivateKey)), _kit.PublicKey);

        var installer = installers.For(GamePlatform.WindowsX64)!;
        Assert.Equal(("ObroLor", "ObroLor.exe"), (installers.PackId, installer.Program));
        Assert.Null(installers.For(GamePlatform.LinuxX64));
        LauncherInstallers.VerifyDownload(setup, installer);
        LauncherFeed.VerifyDownload(setup, signedFeed.Require("Setup.exe", "1.0.0", sha));
        // Require answers only for the name, version and hash the feed signed, so 1.0.1 is
        // refused.
        Assert.Throws<ManifestRejectedException>(() => signedFeed.Require("Setup.exe", "1.0.1", sha));
        // Changing one byte keeps the size at 3 but breaks the hash, so both download checks now
        // throw.
        File.WriteAllBytes(setup, [1, 2, 4]);
        Assert.Throws<ManifestRejectedException>(() => LauncherInstallers.VerifyDownload(setup, installer));
        Assert.Throws<ManifestRejectedException>(() => LauncherFeed.VerifyDownload(setup, signedFeed.Require("Setup.exe", "1.0.0", sha)));
    }

    [Theory]
    [InlineData("\"format\":2", "\"format\":3")]
    [InlineData("linux-x64", "linux-arm64")]
    [InlineData("\"0.2.0\"", "\"0.2\"")]
    [InlineData("\"path\":\"data/a\"", "\"path\":\"../a\"")]
    [InlineData("\"path\":\"data/a\"", "\"path\":\"GAME\"")]
    [InlineData("aaaaaaaa", "AAAAAAAA")]
    [InlineData("\"launch\":\"game\"", "\"launch\":\"other\"")]
    [InlineData("\"size\":1", "\"size\":-1")]
    public void ParseRefusesEachBrokenRule(string from, string to)
    {
        // The good manifest parses, and each InlineData pair then breaks one rule: format 3,
        // another platform, a two-part version, a path climbing with .., a path differing from
        // game only in case, an upper-case hash, a launch file that is not listed, or a negative
        // size. The eight-letter run occurs eight times in the 64 a's, so Replace upper-cases the
        // whole hash.
        string good = $$"""{"format":2,"channel":"beta","platform":"linux-x64","version":"0.2.0","launch":"game","files":[{"path":"game","size":1,"sha256":"{{Hash}}"},{"path":"data/a","size":1,"sha256":"{{Hash}}"}]}""";
        Assert.Equal(2, BuildManifest.Parse(Encoding.UTF8.GetBytes(good)).Files.Count);
        Assert.Throws<ManifestRejectedException>(() => BuildManifest.Parse(Encoding.UTF8.GetBytes(good.Replace(from, to))));
    }

    [Fact]
    public void LaunchTicketsNameEachFailure()
    {
        var now = DateTimeOffset.FromUnixTimeSeconds(1_800_000_000);
        var version = Kit.Version("0.2.0");
        using var other = new Kit();
        // The ticket covers now to now plus Lifetime, and the checks below change only the clock,
        // the key or one claim at a time.
        string ticket = LaunchTicket.Issue(new LaunchTicketClaims(Hash, "beta", "linux-x64", version, now, now + LaunchTicket.Lifetime), _kit.PrivateKey);
        TicketVerdict Check(string? t = null, string channel = "beta", string platform = "linux-x64", string v = "0.2.0", double minutes = 0, byte[]? key = null) =>
            LaunchTicket.Check(t ?? ticket, key ?? _kit.PublicKey, Kit.Version(v), channel, platform, now.AddMinutes(minutes));

        // By these expectations, 24 minutes in is still valid, 26 minutes is expired and 11
        // minutes before issue is not yet valid.
        Assert.Equal(TicketVerdict.Valid, Check(minutes: 24));
        Assert.Equal(TicketVerdict.WrongVersion, Check(v: "0.2.1"));
        Assert.Equal(TicketVerdict.WrongChannel, Check(channel: "alpha"));
        Assert.Equal(TicketVerdict.WrongPlatform, Check(platform: "windows-x64"));
        Assert.Equal(TicketVerdict.Expired, Check(minutes: 26));
        Assert.Equal(TicketVerdict.NotYetValid, Check(minutes: -11));
        Assert.Equal(TicketVerdict.BadSignature, Check(key: other.PublicKey));
        // An extra trailing segment makes the ticket malformed rather than badly signed, and an
        // empty string counts as missing.
        Assert.Equal(TicketVerdict.Malformed, Check(t: ticket + ".x"));
        Assert.Equal(TicketVerdict.Missing, LaunchTicket.Check("", _kit.PublicKey, version, "beta", "linux-x64", now));
        // Both the --launch-ticket=value form and the two-argument form are read, other arguments
        // are skipped, and a flag with no value gives null.
        Assert.Equal(ticket, LaunchTicket.FromArguments(["--", "--launch-ticket=" + ticket, "--window-mode=windowed"]));
        Assert.Equal(ticket, LaunchTicket.FromArguments(["--launch-ticket", ticket]));
        Assert.Null(LaunchTicket.FromArguments(["--launch-ticket"]));
    }

    [Fact]
    public void TesterCodesFoldEverySpellingToOneHash()
    {
        string code = TesterCode.Generate();
        // Four groups of five, drawn from digits and letters without I, L, O and U.
        Assert.Matches("^[0-9A-HJKMNP-TV-Z]{5}(-[0-9A-HJKMNP-TV-Z]{5}){3}$", code);
        Assert.Equal(code.Replace("-", ""), TesterCode.Normalize(code));

        // Spaces and dashes are dropped, letters are upper-cased, o is read as 0 and i as 1.
        Assert.Equal("0123456789ABCDEFGH1J", TesterCode.Normalize(" o12 34-56789abcdefghij "));
        Assert.Equal(TesterCode.Hash("0123456789ABCDEFGH1J"), TesterCode.Hash("O1234-56789-ABCDE-FGHIJ"));
        // U is not accepted and 19 characters are too few, so both give null.
        Assert.Null(TesterCode.Normalize("0123456789ABCDEFGHUJ"));
        Assert.Null(TesterCode.Normalize("0123456789ABCDEFGH1"));
        Assert.Null(TesterCode.Hash(null));
    }
}
