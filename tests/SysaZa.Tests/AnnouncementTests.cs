/*
 * Each case runs AnnouncementPane.DownloadPage against a local server that picks its status from
 * the path: a redirect, a 200 or a 404. Every answer carries the same 256 KiB plus one byte body,
 * and the test checks which exception and message each case produces.
 */
using System.IO;
using System.Net;
using Xunit;

namespace SysaZa.Tests
{
public sealed class AnnouncementTests
{
    [Fact]
    public void DownloadPageRefusesAnErrorStatusOrAnOversizedPage()
    {
        using (var server = new LocalServer(context =>
        {
            var path = context.Request.Url.AbsolutePath;
            var status = path.StartsWith("/moved/") ? 302 : path.StartsWith("/big/") ? 200 : 404;
            if (status == 302) context.Response.RedirectLocation = "/launcher/left.html";
            // The body is 256 × 1024 + 1 = 262,145 characters, one over 256 KiB, so the /big/ case
            // is refused for its size even though its status is 200.
            LocalServer.Send(context, status, new string('x', 256 * 1024 + 1));
        }))
        {
            Assert.Equal("公告不可用", Assert.Throws<IOException>(() => AnnouncementPane.DownloadPage(server.Root + "/moved", true)).Message);
            Assert.Equal("公告过长", Assert.Throws<IOException>(() => AnnouncementPane.DownloadPage(server.Root + "/big/", false)).Message);
            Assert.Throws<WebException>(() => AnnouncementPane.DownloadPage(server.Root, true));
        }
    }
}
}
