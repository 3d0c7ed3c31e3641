/*
 * A borderless options dialog, drawn over a bitmap skin, lets the user pick a screen resolution
 * and fullscreen or windowed mode, shows the client folder, and offers links to request a repair
 * or to choose another folder. The constructor reads the current Width, Height and Windowed values
 * from ini/COption.ini through ReadSetting. Save writes them back through WriteSettings and then
 * closes with OK. SelectedFolder and RepairRequested hold the outcome once the dialog closes.
 * WriteSettings edits only the [Patch_Option] section, keeps the file's encoding, and swaps in a
 * temporary file after confirming the original bytes did not change meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Linq;

namespace SysaZa
{
internal sealed class ClassicOptions : Form
{
    // The [Patch_Option] section, read and written here, runs from its header line up to the next
    // line starting with "[" or the end of the text; a header preceded by a BOM character still matches.
    private const string PatchOptionSection = @"(?ims)^(?:\uFEFF)?\[Patch_Option\][^\r\n]*\r?\n.*?(?=^\[|\z)";
    /// <summary>
    /// Painted unscaled as the whole background in OnPaintBackground and disposed with the form.
    /// </summary>
    private readonly Bitmap skin;
    private readonly ComboBox resolution = new ComboBox();
    private readonly ComboBox mode = new ComboBox();
    private readonly Label path = new Label();
    /// <summary>
    /// Compared with SelectedFolder on save, and restored into it on cancel.
    /// </summary>
    private readonly string initialFolder;
    private readonly bool fixedInstallation;
    internal string SelectedFolder { get; private set; }
    /// <summary>
    /// Set only by the repair link, which closes the form without setting DialogResult to OK.
    /// </summary>
    internal bool RepairRequested { get; private set; }

    internal ClassicOptions(string folder, bool fixedFolder)
    {
        initialFolder = SelectedFolder = folder;
        fixedInstallation = fixedFolder;
        Text = "Archlord Options";
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;
        ClientSize = new Size(300, 536);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.Black;
        ForeColor = Color.White;
        Font = new Font("Microsoft YaHei UI", 9F);
        skin = ClassicSkin.Load("options-background.bmp", 300, 536);

        AddLabel("游戏设置", new Rectangle(101, 25, 98, 22), true);
        AddLabel("画面设置", new Rectangle(101, 243, 98, 22), true);
        AddLabel("分辨率", new Rectangle(24, 128, 120, 23), false);
        AddLabel("显示模式", new Rectangle(24, 155, 120, 23), false);
        foreach (var item in new[] { "1024 × 768", "1280 × 720", "1280 × 960", "1366 × 768", "1600 × 900", "1920 × 1080", "2560 × 1440", "3840 × 2160" })
            resolution.Items.Add(item);

        var file = Path.Combine(folder, "ini", "COption.ini");
        var screenWidth = ReadSetting(file, "Width", "1280");
        var screenHeight = ReadSetting(file, "Height", "960");
        // The current size uses the same " × " separator as the list items. A size missing from
        // the list, such as 1440 × 900, is appended so it can still be selected.
        var currentSize = screenWidth + " × " + screenHeight;
        if (!resolution.Items.Contains(currentSize)) resolution.Items.Add(currentSize);
        resolution.SelectedItem = currentSize;
        mode.Items.AddRange(new object[] { "全屏", "窗口" });
        // Only "0" selects fullscreen at index 0; any other value, including the "1" fallback for
        // a missing key, selects windowed.
        mode.SelectedIndex = ReadSetting(file, "Windowed", "1") == "0" ? 0 : 1;
        resolution.Bounds = new Rectangle(152, 127, 132, 24);
        mode.Bounds = new Rectangle(152, 154, 132, 24);
        foreach (var edit in new[] { resolution, mode })
        {
            edit.DropDownStyle = ComboBoxStyle.DropDownList;
            edit.BackColor = Color.FromArgb(24, 24, 24);
            edit.ForeColor = Color.White;
            Controls.Add(edit);
        }
        AddLabel("更多画面、音效设置可在游戏内调整。", new Rectangle(24, 278, 254, 40), false);
        path.Bounds = new Rectangle(24, 345, 254, 62);
        path.Text = "客户端目录\r\n" + folder;
        path.AutoEllipsis = true;
        path.BackColor = Color.Transparent;
        Controls.Add(path);

        var repair = new LinkLabel { Text = "完整校验并修复客户端", Bounds = new Rectangle(24, 430, 245, 24), LinkColor = Color.FromArgb(230, 196, 114), ActiveLinkColor = Color.White, BackColor = Color.Transparent };
        repair.LinkClicked += delegate { RepairRequested = true; Close(); };
        Controls.Add(repair);

        // The folder can only be changed when the installation folder is not fixed.
        if (!fixedFolder)
        {
            var change = new LinkLabel { Text = "选择安装目录…", Bounds = new Rectangle(24, 407, 245, 24), LinkColor = Color.FromArgb(230, 196, 114), BackColor = Color.Transparent };
            change.LinkClicked += delegate
            {
                using (var dialog = new FolderBrowserDialog { SelectedPath = SelectedFolder })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    SelectedFolder = Path.GetFullPath(dialog.SelectedPath);
                    path.Text = "客户端目录\r\n" + SelectedFolder;
                }
            };
            Controls.Add(change);
        }
        var save = new ClassicButton("save.bmp", "保存", new Rectangle(41, 499, 89, 26), 89, 26, Color.White);
        var cancel = new ClassicButton("cancel.bmp", "取消", new Rectangle(178, 499, 89, 26), 89, 26, Color.White);
        save.Click += delegate
        {
            try
            {
                // The settings file path was built from the initial folder, so settings are
                // written only while that folder is still selected. After a folder change the
                // dialog just returns OK with the new folder.
                if (SelectedFolder == initialFolder)
                {
                    // Splitting "1920 × 1080" on '×' gives "1920 " and " 1080", which are trimmed
                    // to "1920" and "1080".
                    var parts = Convert.ToString(resolution.SelectedItem).Split('×');
                    WriteSettings(file, parts[0].Trim(), parts[1].Trim(), mode.SelectedIndex == 0 ? "0" : "1");
                }
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception exception)
            {
                // A failed save shows the message and leaves the dialog open.
                MessageBox.Show(this, exception.Message, "无法保存游戏设置", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
        cancel.Click += delegate { SelectedFolder = initialFolder; Close(); };
        Controls.Add(save); Controls.Add(cancel); CancelButton = cancel; AcceptButton = save;
    }
    private void AddLabel(string text, Rectangle bounds, bool center)
    { Controls.Add(new Label { Text = text, Bounds = bounds, BackColor = Color.Transparent, TextAlign = center ? ContentAlignment.MiddleCenter : ContentAlignment.MiddleLeft }); }
    protected override void OnPaintBackground(PaintEventArgs e)
    { e.Graphics.DrawImageUnscaled(skin, 0, 0); }
    internal static string ReadSetting(string file, string key, string fallback)
    {
        if (!File.Exists(file)) return fallback;
        // Matches the first line starting with the key, ignoring case, in the [Patch_Option]
        // section that WriteSettings writes; the value runs to the end of the line and is trimmed.
        var section = Regex.Match(File.ReadAllText(file), PatchOptionSection);
        // The key is matched at a line start, followed by optional spaces and "=", so
        // "WidthScale=" does not match "Width".
        var match = Regex.Match(section.Value, @"(?im)^" + Regex.Escape(key) + @"\s*=\s*([^\r\n]*)");
        return match.Success ? match.Groups[1].Value.Trim() : fallback;
    }
    internal static void WriteSettings(string file, string width, string height, string windowed)
    {
        // The path is rebuilt from the folder two directory levels above the given file.
        var configFile = Downloader.SafePath(Path.GetDirectoryName(Path.GetDirectoryName(file)), "ini/COption.ini");
        if (!File.Exists(configFile)) throw new IOException("客户端尚未生成个人设置，请先进入游戏完成初始化。");
        var original = File.ReadAllBytes(configFile);
        Encoding encoding;
        // Detection order: a UTF-16 LE BOM, then a UTF-8 BOM, then strict UTF-8 decoding, and code
        // page 936 if that throws. GetString keeps a BOM as a U+FEFF character, so GetBytes writes
        // it back.
        if (original.Length >= 2 && original[0] == 0xFF && original[1] == 0xFE) encoding = Encoding.Unicode;
        else if (original.Length >= 3 && original[0] == 0xEF && original[1] == 0xBB && original[2] == 0xBF) encoding = new UTF8Encoding(true);
        else
        {
            try { new UTF8Encoding(false, true).GetString(original); encoding = new UTF8Encoding(false); }
            catch { encoding = Encoding.GetEncoding(936); }
        }
        var text = encoding.GetString(original);
        var originalText = text;
        var section = Regex.Match(text, PatchOptionSection);
        if (!section.Success) throw new IOException("缺少个人画面设置节，未写入配置。");
        var body = section.Value;
        string[] keys = { "Width", "Height", "Windowed" };
        string[] values = { width, height, windowed };
        for (var i = 0; i < keys.Length; i++)
        {
            // Every matching line in the section is replaced with the new value, not only the
            // first.
            var pattern = @"(?im)^" + keys[i] + @"\s*=[^\r\n]*";
            // A missing key is appended at the end of the section, after its trailing line breaks
            // are trimmed.
            if (Regex.IsMatch(body, pattern)) body = Regex.Replace(body, pattern, keys[i] + "=" + values[i]);
            else body = body.TrimEnd('\r', '\n') + "\r\n" + keys[i] + "=" + values[i] + "\r\n";
        }
        // The edited section is spliced back between the untouched text before and after it.
        text = text.Substring(0, section.Index) + body + text.Substring(section.Index + section.Length);
        // Nothing is written when every value already matches.
        if (text == originalText) return;
        // A unique name per call keeps concurrent saves from sharing a temporary file.
        var temp = configFile + ".launcher-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, encoding.GetBytes(text));
            // The file is read again just before replacing. If its bytes differ from those the
            // edit was based on, the save aborts instead of overwriting the other change.
            if (!original.SequenceEqual(File.ReadAllBytes(configFile))) throw new IOException("设置已被其他程序修改，请重新打开选项。");
            // The file is replaced by the temporary one without keeping a backup. The finally
            // block removes the temporary file if it is still there after a failure.
            File.Replace(temp, configFile, null);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    protected override void Dispose(bool disposing)
    { if (disposing) skin.Dispose(); base.Dispose(disposing); }
}
}
