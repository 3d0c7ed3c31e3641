/*
 * Covers Downloader's command-line and address helpers. A --verify-only child process runs against
 * a local server, and the test checks its exit code, its standard error and that it leaves no
 * output file. The remaining tests call the static helpers with good and bad inputs: test update
 * and game server checks, the private-address test, the per-server local scope and argument
 * quoting. A last test checks the guard on StartGame.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SysaZa.Tests
{
public sealed class LaunchTests
{
    [Fact]
    public void VerifyOnlyExitsOneWithTheRefusalOnStandardError()
    {
        using (var server = new LocalServer(context => LocalServer.Send(context, 200, Fixture.Envelope())))
        {
            var folder = Fixture.Folder();
            var exe = typeof(Downloader).Assembly.Location;
            // Under Mono the assembly is run through the mono host, with its path quoted the same
            // way as the other arguments.
            var onMono = Type.GetType("Mono.Runtime") != null;
            var arguments = Downloader.QuoteArguments(new[] { "--verify-only", server.Root, "x64", folder, Path.Combine(folder, "out.json") });
            var info = new ProcessStartInfo(onMono ? "mono" : exe, onMono ? Downloader.QuoteArguments(new[] { exe }) + " " + arguments : arguments)
            { UseShellExecute = false, RedirectStandardError = true, StandardErrorEncoding = System.Text.Encoding.UTF8 };
            using (var process = Process.Start(info))
            {
                // Standard error is read to the end before waiting, so a child that fills the pipe
                // cannot stay blocked while the test waits for it to exit.
                var error = process.StandardError.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(1, process.ExitCode);
                Assert.Contains("CryptographicException: " + Fixture.Refusal, error);
                // A refused manifest must leave no output file behind.
                Assert.False(File.Exists(Path.Combine(folder, "out.json")));
            }
        }
    }

    [Fact]
    public void TestUpdateServerTakesOnlyAPrivateHttpRoot()
    {
        // A trailing slash is dropped and the scheme is lower-cased. A public host, another
        // scheme, a path, a query, user info, a fragment or a host without a scheme is refused.
        Assert.Equal("http://127.0.0.1:8080", Downloader.TestUpdateServer("http://127.0.0.1:8080/"));
        Assert.Equal("https://192.168.1.20", Downloader.TestUpdateServer("HTTPS://192.168.1.20"));
        foreach (var bad in new[] { "http://203.0.113.5/", "ftp://127.0.0.1/", "http://127.0.0.1/client", "http://127.0.0.1/?a=1", "http://u:p@127.0.0.1/", "http://127.0.0.1/#top", "127.0.0.1" })
            Assert.Throws<ArgumentException>(() => Downloader.TestUpdateServer(bad));
    }

    [Fact]
    public void TestGameServerTakesOnlyAPrivateIPv4()
    {
        Assert.Equal("10.0.0.5", Downloader.TestGameServer("10.0.0.5"));
        foreach (var bad in new[] { "203.0.113.5", "::1", "localhost", "game.example" })
            Assert.Throws<ArgumentException>(() => Downloader.TestGameServer(bad));
    }

    [Fact]
    public void PrivateAddressKnowsTheLoopbackAndPrivateRanges()
    {
        // The loopback name in any letter case, the 127/8 range, IPv6 loopback, 10/8, 172.16/12
        // and 192.168/16 count as private. The neighbours just outside 172.16/12 and 192.168/16,
        // another public address, a unique-local IPv6 address and a plain host name do not.
        foreach (var inside in new[] { "LocalHost", "127.0.0.2", "::1", "10.1.2.3", "172.16.0.1", "172.31.255.1", "192.168.0.1" })
            Assert.True(Downloader.PrivateAddress(inside), inside);
        foreach (var outside in new[] { "172.15.0.1", "172.32.0.1", "192.169.0.1", "11.0.0.1", "fd00::1", "game.example" })
            Assert.False(Downloader.PrivateAddress(outside), outside);
    }

    [Fact]
    public void LocalScopeIsOnePerPrivateServerAndNoneForAPublicOne()
    {
        // The scope is "local-" followed by 64 lowercase hex digits. It ignores the path and the
        // case of the scheme but tells apart port and scheme, and it is null for a public or
        // unparsable URL.
        var scope = Downloader.LocalScope("http://127.0.0.1:8080/client");
        Assert.Matches("^local-[0-9a-f]{64}$", scope);
        Assert.Equal(scope, Downloader.LocalScope("HTTP://127.0.0.1:8080"));
        Assert.NotEqual(scope, Downloader.LocalScope("http://127.0.0.1:8081"));
        Assert.NotEqual(scope, Downloader.LocalScope("https://127.0.0.1:8080"));
        Assert.Null(Downloader.LocalScope("http://203.0.113.5:8080"));
        Assert.Null(Downloader.LocalScope("not a url"));
    }

    [Fact]
    public void GameArgumentsAreQuotedAndTheTestServerAdded()
    {
        // Every argument is quoted. A backslash run before a quote is doubled and the quote
        // escaped, so a\"b becomes "a\\\"b". A trailing backslash is doubled before the closing
        // quote, and an empty argument becomes "". The game server is appended as /L followed by
        // the address.
        Assert.Equal("\"a b\" \"a\\\\\\\"b\" \"c:\\dir\\\\\" \"\" /L10.0.0.5", Downloader.GameArguments(new[] { "a b", "a\\\"b", "c:\\dir\\", "" }, "10.0.0.5"));
        Assert.Equal("", Downloader.GameArguments(null, null));
        // QuoteArguments refuses a null argument, an embedded NUL and a 30,000-character argument;
        // GameArguments refuses a public game server.
        Assert.Throws<ArgumentException>(() => Downloader.QuoteArguments(new string[] { null }));
        Assert.Throws<ArgumentException>(() => Downloader.QuoteArguments(new[] { "a\0b" }));
        Assert.Throws<ArgumentException>(() => Downloader.QuoteArguments(new[] { new string('x', 30000) }));
        Assert.Throws<ArgumentException>(() => Downloader.GameArguments(new string[0], "203.0.113.5"));
    }

    [Fact]
    public void StartGameIsRefusedBeforeARunHasVerifiedTheClient()
    {
        // The downloader is given a game server but never Run, so StartGame must throw.
        using (var downloader = new Downloader("http://127.0.0.1:1", "x64", Fixture.Folder(), (text, done, total) => { }, "10.0.0.5"))
            Assert.Throws<InvalidOperationException>(() => downloader.StartGame(new string[0]));
    }
}
}
