/*
 * Drives the DownloadWindow and ClassicOptions forms on the test thread, reading labels, clicking
 * buttons and pumping messages while background work finishes. Most tests use a server that
 * answers /launcher/ paths with a tiny HTML page echoing the path and all else with the failing
 * envelope. Each update check therefore ends at the refusal message. Tests cover start-up and
 * retry, announcement logging, closing mid-run, dragging, the options dialog and its repair and
 * folder links.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace SysaZa.Tests
{
/// <summary>
/// Tests in one xUnit collection run one after another, not in parallel with each other.
/// </summary>
[Collection("WinForms")]
public sealed class WindowTests
{
    /// <summary>
    /// Label texts in control order; tests read index 0 as the status line and index 1 as the place
    /// the refusal message appears.
    /// </summary>
    private static string[] Status(Form window)
    { return window.Controls.OfType<Label>().Select(label => label.Text).ToArray(); }

    private static Button Find(Form form, string text)
    { return form.Controls.OfType<Button>().First(button => button.Text == text); }

    /// <summary>
    /// Opens the window as Program.Main does, with the channel of the embedded player-config.json.
    /// </summary>
    private static DownloadWindow Open(LocalServer server, string folder)
    {
        string config;
        // The channel comes from the player-config.json resource embedded in the Downloader
        // assembly.
        using (var reader = new StreamReader(typeof(Downloader).Assembly.GetManifestResourceStream("player-config.json")))
            config = reader.ReadToEnd();
        var channel = Convert.ToString(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(config)["channel"]);
        var window = new DownloadWindow(server.Root, channel, folder, new string[0]);
        window.Show();
        return window;
    }

    private static LocalServer RefusingServer()
    { return new LocalServer(context => LocalServer.Send(context, 200, context.Request.Url.AbsolutePath.StartsWith("/launcher/") ? "<p>" + context.Request.Url.AbsolutePath + "</p>" : Fixture.Envelope())); }

    [Fact]
    public void StartChecksAtOnceAndShowsTheRefusedManifest()
    {
        using (var server = RefusingServer())
        using (var window = Open(server, Fixture.Folder()))
        {
            Assert.Equal(new Size(800, 620), window.ClientSize);
            // The first check starts without a click. After the refusal, START must show the
            // checking status and end at the refusal again after exactly one more request.
            Fixture.Pump(() => Status(window)[1] == Fixture.Refusal);
            Assert.Equal(new[] { "更新未完成，点击 START 重试", Fixture.Refusal }, Status(window));
            var requests = server.Requests;
            Find(window, "START").PerformClick();
            Assert.Equal("正在检查更新…", Status(window)[0]);
            Fixture.Pump(() => Status(window)[1] == Fixture.Refusal);
            Assert.Equal(requests + 1, server.Requests);
        }
    }

    [Fact]
    public void BothAnnouncementPagesAreFetchedAndLogged()
    {
        var folder = Fixture.Folder();
        var log = Path.Combine(folder, "LOG", "launcher-announcements.log");
        Func<string> text = () => File.Exists(log) ? File.ReadAllText(log) : "";
        using (var server = RefusingServer())
        using (Open(server, folder))
        {
            Fixture.Pump(() => text().Contains("left loaded") && text().Contains("right loaded"));
            // Each log line carries the page name, the body's character count (here the length of
            // the echoed HTML) and attempt=1.
            Assert.Contains(" left loaded chars=" + "<p>/launcher/left.html</p>".Length + " attempt=1", text());
            Assert.Contains(" right loaded chars=" + "<p>/launcher/right.html</p>".Length + " attempt=1", text());
        }
    }

    [Fact]
    public void ClosingDuringARunCancelsItAndClosesOnceItStops()
    {
        using (var server = new LocalServer(context => LocalServer.Send(context, 202, "")))
        using (var window = Open(server, Fixture.Folder()))
        {
            // The server answers 202 forever, so the run keeps waiting. Close must then leave the
            // window undisposed and show the stopping status, and disposal follows once the run
            // stops.
            Fixture.Pump(() => Status(window)[0] == "服务器正在准备客户端清单，请稍候…");
            window.Close();
            Assert.False(window.IsDisposed);
            Assert.Equal("正在停止更新…", Status(window)[0]);
            Fixture.Pump(() => window.IsDisposed);
            Assert.True(window.IsDisposed);
        }
    }

    /// <summary>
    /// With the real pointer (xdotool), presses at y px below the window's top, moves by (30, 20)
    /// and releases, while the window handles the press; then lets the window see where it is.
    /// </summary>
    private static void Drag(Form window, int y)
    {
        var from = window.PointToScreen(new Point(100, y));
        var moves = string.Format("mousemove {0} {1} mousedown 1 sleep 0.3 mousemove {2} {3} sleep 0.3 mouseup 1", from.X, from.Y, from.X + 30, from.Y + 20);
        using (var xdotool = Process.Start(new ProcessStartInfo("xdotool", moves) { UseShellExecute = false }))
            Fixture.Pump(() => xdotool.HasExited);
        // After xdotool exits, messages are pumped for another half second so the new position
        // reaches Location.
        var settle = Stopwatch.StartNew();
        Fixture.Pump(() => settle.ElapsedMilliseconds > 500);
    }

    [Fact]
    public void OnlyTheTopStripDragsTheWindow()
    {
        using (var server = RefusingServer())
        using (var window = Open(server, Fixture.Folder()))
        {
            var start = window.Location;
            // The drag from 10 px down moves the window by (30, 20), while the one from 40 px down
            // leaves it where the first drag left it.
            Drag(window, 10);
            Assert.Equal(start + new Size(30, 20), window.Location);
            Drag(window, 40);
            Assert.Equal(start + new Size(30, 20), window.Location);
        }
    }

    [Fact]
    public void OptionsShowTheIniValuesAndSaveWritesThem()
    {
        var folder = Fixture.Folder();
        var ini = Path.Combine(folder, "ini", "COption.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(ini));
        // [Game] also has a Width key that must stay 800; only the [Patch_Option] values fill the
        // boxes and are rewritten.
        File.WriteAllText(ini, "[Game]\r\nName=x\r\nWidth=800\r\n[Patch_Option]\r\nWidth=1600\r\nHeight=900\r\nWindowed=0\r\n");
        using (var options = new ClassicOptions(folder, true))
        {
            options.Show();
            var boxes = options.Controls.OfType<ComboBox>().ToArray();
            // Windowed=0 shows as the full-screen item; picking index 1 in the second box saves
            // Windowed=1.
            Assert.Equal(new object[] { "1600 × 900", "全屏" }, boxes.Select(box => box.SelectedItem));
            boxes[0].SelectedItem = "1920 × 1080";
            boxes[1].SelectedIndex = 1;
            Find(options, "保存").PerformClick();
            Assert.Equal(DialogResult.OK, options.DialogResult);
        }
        Assert.Equal("[Game]\r\nName=x\r\nWidth=800\r\n[Patch_Option]\r\nWidth=1920\r\nHeight=1080\r\nWindowed=1\r\n", File.ReadAllText(ini));
    }

    /// <summary>
    /// Clicks OPTION once the first check has ended, and acts on the options dialog while it is
    /// shown modally.
    /// </summary>
    private static void WithOptions(DownloadWindow window, Action<Form> act)
    {
        Fixture.Pump(() => Status(window)[1] == Fixture.Refusal);
        // The OPTION click shows the dialog modally and returns only when it closes. The action
        // therefore runs from a WinForms timer ticking inside the dialog's message loop, and it
        // stops at the first tick that finds the dialog visible.
        var timer = new Timer { Interval = 50 };
        timer.Tick += delegate
        {
            var dialog = Application.OpenForms.OfType<ClassicOptions>().FirstOrDefault();
            if (dialog == null || !dialog.Visible) return;
            timer.Stop();
            act(dialog);
        };
        timer.Start();
        Find(window, "OPTION").PerformClick();
        // Reached only after the click returns, that is after the dialog has closed.
        timer.Dispose();
    }

    [Fact]
    public void RepairLinkStartsAFullCheck()
    {
        using (var server = RefusingServer())
        using (var window = Open(server, Fixture.Folder()))
        {
            WithOptions(window, dialog =>
            {
                var repair = dialog.Controls.OfType<LinkLabel>().First(link => link.Text == "完整校验并修复客户端");
                // LinkClicked is raised through the protected OnLinkClicked, so it is invoked by
                // reflection with the label's first link.
                typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(repair, new object[] { new LinkLabelLinkClickedEventArgs(repair.Links[0]) });
            });
            // The repair link starts the full check, shown by its own status text, and that check
            // also ends at the refusal.
            Assert.Equal("正在完整校验客户端…", Status(window)[0]);
            Fixture.Pump(() => Status(window)[1] == Fixture.Refusal);
        }
    }

    [Fact]
    public void ANewInstallFolderRestartsTheCheckThere()
    {
        var moved = Fixture.Folder();
        using (var server = RefusingServer())
        using (var window = new DownloadWindow(server.Root, "x64"))
        {
            window.Show();
            WithOptions(window, dialog =>
            {
                // Only a window without a fixed folder offers the picker; its answer, then Save.
                Assert.Contains(dialog.Controls.OfType<LinkLabel>(), link => link.Text == "选择安装目录…");
                // SelectedFolder is non-public, so the picker's answer is set by reflection
                // instead of opening a folder dialog.
                typeof(ClassicOptions).GetProperty("SelectedFolder", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(dialog, moved);
                Find(dialog, "保存").PerformClick();
            });
            Assert.Equal("正在检查更新…", Status(window)[0]);
            Fixture.Pump(() => Status(window)[1] == Fixture.Refusal);
            // The lock file in the new folder shows that the restarted check ran there.
            Assert.True(File.Exists(Path.Combine(moved, ".ac-install.lock")));
        }
    }
}
}
