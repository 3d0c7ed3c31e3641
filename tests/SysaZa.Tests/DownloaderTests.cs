/*
 * Exercises Downloader directly. SafePath must accept a plain relative path and refuse traversal,
 * rooted, backslash, reserved-device, trailing-dot or trailing-space, doubled-slash and symlinked
 * paths. Run must retry after an HTTP 202, and cancelling from the progress callback must stop it.
 * The constructor must check the channel and the scheme.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace SysaZa.Tests
{
public sealed class DownloaderTests
{
    [Fact]
    public void SafePathKeepsAPlainPathAndRefusesTheRest()
    {
        var root = Fixture.Folder();
        Assert.Equal(Path.Combine(root, "data", "a.txt"), Downloader.SafePath(root, "data/a.txt"));
        foreach (var name in new[] { "", "../x", "data/../../x", "/etc/passwd", "data\\a.txt", ".AC-trusted-manifest.json", "CON", "data/nul.txt", "com1.dat", "a./b", "a /b", "a//b" })
            Assert.Throws<IOException>(() => Downloader.SafePath(root, name));
        Directory.CreateDirectory(Path.Combine(root, "real"));
        // Creates a symbolic link with the ln tool, so this part needs ln on the machine; SafePath
        // must refuse a path through the link even though its target lies inside root.
        Process.Start("ln", Downloader.QuoteArguments(new[] { "-s", Path.Combine(root, "real"), Path.Combine(root, "link") })).WaitForExit();
        Assert.Throws<IOException>(() => Downloader.SafePath(root, "link/a.txt"));
    }

    [Fact]
    public void RunWaitsOutA202AndAsksAgain()
    {
        var answers = 0;
        // The first request gets 202 and later ones get 200 with the unsigned envelope, so Run is
        // expected to ask exactly twice and then stop at the signature refusal.
        using (var server = new LocalServer(context => LocalServer.Send(context, ++answers == 1 ? 202 : 200, Fixture.Envelope())))
        using (var downloader = new Downloader(server.Root, "x64", Fixture.Folder(), (text, done, total) => { }))
        {
            Assert.Equal(Fixture.Refusal, Assert.Throws<CryptographicException>(() => downloader.Run(false)).Message);
            Assert.Equal(2, server.Requests);
        }
    }

    [Fact]
    public void CancelStopsAWaitingRun()
    {
        // Declared before the using so the progress callback can reach its own downloader and set
        // Cancel while the server keeps answering 202.
        Downloader downloader = null;
        using (var server = new LocalServer(context => LocalServer.Send(context, 202, "")))
        using (downloader = new Downloader(server.Root, "x64", Fixture.Folder(), (text, done, total) => { if (text.StartsWith("服务器正在准备")) downloader.Cancel = true; }))
            Assert.Throws<OperationCanceledException>(() => downloader.Run(false));
    }

    [Fact]
    public void TheConstructorRefusesAnotherChannelOrAnotherScheme()
    {
        // The first case has the http scheme but the x86 channel, and the second has x64 but an
        // ftp scheme; both are refused at construction.
        Assert.Throws<ArgumentException>(() => new Downloader("http://127.0.0.1:1", "x86", Fixture.Folder(), (text, done, total) => { }));
        Assert.Throws<ArgumentException>(() => new Downloader("ftp://127.0.0.1", "x64", Fixture.Folder(), (text, done, total) => { }));
    }
}
}
