/*
 * Tests UpdateTrust. Verify must refuse malformed or unsigned envelopes, each with a set exception
 * type, and ReadBounded must cap size and decode UTF-8 strictly. CheckVersion and Accept must
 * refuse going back a version or changing content within one version, and the verified-file cache
 * is keyed by payload digest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace SysaZa.Tests
{
public sealed class TrustTests
{
    private static void Refused<T>(string envelope, string channel = "x64") where T : Exception
    { Assert.Throws<T>(() => UpdateTrust.Verify(envelope, channel)); }

    [Fact]
    public void VerifyRefusesEachMalformedEnvelopeWithItsExceptionType()
    {
        // A wrong channel, a missing or extra field and a duplicated key raise IOException. A
        // wrong algorithm or key id, bad base64 or a signature of the wrong length raise
        // CryptographicException, and so does a well-formed envelope whose signature does not
        // verify.
        Refused<IOException>(Fixture.Envelope(), "x86");
        Refused<IOException>(Fixture.Envelope(envelope => envelope.Remove("signature")));
        Refused<IOException>(Fixture.Envelope(envelope => envelope["extra"] = 1));
        // A duplicated key cannot be built through a dictionary, so with schema removed a second
        // algorithm field is spliced into the serialised text.
        Refused<IOException>(Fixture.Envelope(envelope => envelope.Remove("schema")).Replace("\"algorithm\"", "\"algorithm\":\"x\",\"algorithm\""));
        Refused<CryptographicException>(Fixture.Envelope(envelope => envelope["algorithm"] = "RS2048-SHA1-PKCS1-v1_5"));
        Refused<CryptographicException>(Fixture.Envelope(envelope => envelope["key_id"] = new string('0', 64)));
        Refused<CryptographicException>(Fixture.Envelope(envelope => envelope["payload"] = "not base64!"));
        Refused<CryptographicException>(Fixture.Envelope(envelope => envelope["signature"] = Convert.ToBase64String(new byte[256])));
        Assert.Equal(Fixture.Refusal, Assert.Throws<CryptographicException>(() => UpdateTrust.Verify(Fixture.Envelope(), "x64")).Message);
    }

    [Fact]
    public void ReadBoundedCapsTheTotalAndRejectsInvalidUtf8()
    {
        // Exactly 40,000 bytes under a 40,000 limit is accepted, while 40,000 under 39,999 raises
        // IOException. An invalid UTF-8 sequence raises DecoderFallbackException instead of being
        // replaced.
        Assert.Equal(40000, UpdateTrust.ReadBounded(new MemoryStream(new byte[40000]), 40000).Length);
        Assert.Throws<IOException>(() => UpdateTrust.ReadBounded(new MemoryStream(new byte[40000]), 39999));
        Assert.Throws<DecoderFallbackException>(() => UpdateTrust.ReadBounded(new MemoryStream(new byte[] { 0xC3, 0x28 }), 10));
    }

    private static TrustedManifest Manifest(long version, string digest)
    { return new TrustedManifest { Version = version, PayloadDigest = digest }; }

    [Fact]
    public void CheckVersionRefusesRollbackAndASwapWithinOneVersion()
    {
        // The manifest is the incoming one and the numbers are the held version and digest. A
        // higher version passes with any digest, the same version only with the same digest, and a
        // lower version is refused.
        UpdateTrust.CheckVersion(Manifest(52, "a"), 51, "b");
        UpdateTrust.CheckVersion(Manifest(52, "a"), 52, "a");
        Assert.Throws<CryptographicException>(() => UpdateTrust.CheckVersion(Manifest(51, "a"), 52, "a"));
        Assert.Throws<CryptographicException>(() => UpdateTrust.CheckVersion(Manifest(52, "b"), 52, "a"));
    }

    [Fact]
    public void AcceptStoresItsRecordAndHoldsTheNextManifestToIt()
    {
        // A random scope of "local-" plus 64 hex digits gives this test its own stored record.
        // Accepting the same manifest twice passes, but another digest at 52, or 52 again after
        // 53, is refused.
        var scope = "local-" + Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        UpdateTrust.Accept(Manifest(52, "a"), "x64", scope);
        UpdateTrust.Accept(Manifest(52, "a"), "x64", scope);
        Assert.Throws<CryptographicException>(() => UpdateTrust.Accept(Manifest(52, "b"), "x64", scope));
        UpdateTrust.Accept(Manifest(53, "c"), "x64", scope);
        Assert.Throws<CryptographicException>(() => UpdateTrust.Accept(Manifest(52, "a"), "x64", scope));
        // A scope with a doubled prefix and the x86 channel both raise IOException rather than
        // CryptographicException.
        Assert.Throws<IOException>(() => UpdateTrust.Accept(Manifest(52, "a"), "x64", "local-" + scope));
        Assert.Throws<IOException>(() => UpdateTrust.Accept(Manifest(52, "a"), "x86", scope));
    }

    [Fact]
    public void CacheReadsBackOnlyUnderItsDigestAndWhileIntact()
    {
        var file = Path.Combine(Fixture.Folder(), ".ac-verified.dpapi");
        // The second save replaces the first under digest d1. Reading back works only with the
        // digest used to save, and a different digest or overwritten file bytes yield an empty
        // result.
        UpdateTrust.SaveCache(file, "d1", new Dictionary<string, object> { { "a.txt", "old" } });
        UpdateTrust.SaveCache(file, "d1", new Dictionary<string, object> { { "a.txt", new Dictionary<string, object> { { "sha256", "f0" }, { "ticks", 5L } } } });
        Assert.Equal("f0", ((Dictionary<string, object>)UpdateTrust.ReadCache(file, "d1")["a.txt"])["sha256"]);
        Assert.Empty(UpdateTrust.ReadCache(file, "d2"));
        File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
        Assert.Empty(UpdateTrust.ReadCache(file, "d1"));
    }
}
}
