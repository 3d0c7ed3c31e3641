/*
 * Checks how ClassicOptions reads and writes Width, Height and Windowed in the [Patch_Option]
 * section of COption.ini. Each test writes raw bytes through Ini and then compares bytes or text.
 * Encoding, line endings, comments and other sections must therefore come back exactly as they
 * were.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace SysaZa.Tests
{
public sealed class OptionsFileTests
{
    /// <summary>
    /// Before mixes CRLF and bare LF endings, a comment, spaces around '=' and a section after
    /// [Patch_Option]. After differs only in the three values and in the Height line losing its
    /// spaces, so every other byte must survive the write.
    /// </summary>
    private const string Before = "; 画面\r\n[Game]\nName=玩家\n[Patch_Option]\r\nWidth=1024\r\nHeight = 768\r\nWindowed=1\r\n[Sound]\r\nVolume=5";
    private const string After = "; 画面\r\n[Game]\nName=玩家\n[Patch_Option]\r\nWidth=1920\r\nHeight=1080\r\nWindowed=0\r\n[Sound]\r\nVolume=5";

    private static string Ini(byte[] content)
    {
        var file = Path.Combine(Fixture.Folder(), "ini", "COption.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllBytes(file, content);
        return file;
    }

    /// <summary>
    /// Builds the bytes a file in this encoding holds: the preamble, which is empty for UTF-8
    /// without BOM and for code page 936, then the encoded text.
    /// </summary>
    private static byte[] Encode(Encoding encoding, string text)
    {
        var preamble = encoding.GetPreamble();
        var body = encoding.GetBytes(text);
        var bytes = new byte[preamble.Length + body.Length];
        preamble.CopyTo(bytes, 0);
        body.CopyTo(bytes, preamble.Length);
        return bytes;
    }

    [Fact]
    public void WriteSettingsKeepsTheEncodingAndEveryOtherByte()
    {
        foreach (var encoding in new[] { Encoding.Unicode, new UTF8Encoding(true), new UTF8Encoding(false), Encoding.GetEncoding(936) })
        {
            var file = Ini(Encode(encoding, Before));
            ClassicOptions.WriteSettings(file, "1920", "1080", "0");
            Assert.Equal(Encode(encoding, After), File.ReadAllBytes(file));
        }
    }

    [Fact]
    public void WriteSettingsAppendsAMissingKeyInsideTheSection()
    {
        // In the expected text the blank line before [Sound] is gone and Windowed=0 stands in its
        // place right after Height.
        var file = Ini(Encoding.UTF8.GetBytes("[Patch_Option]\r\nWidth=1024\r\nHeight=768\r\n\r\n[Sound]\r\nVolume=5\r\n"));
        ClassicOptions.WriteSettings(file, "1024", "768", "0");
        Assert.Equal("[Patch_Option]\r\nWidth=1024\r\nHeight=768\r\nWindowed=0\r\n[Sound]\r\nVolume=5\r\n", File.ReadAllText(file));
    }

    [Fact]
    public void WriteSettingsLeavesAnUnchangedFileAlone()
    {
        var file = Ini(Encoding.UTF8.GetBytes("[Patch_Option]\r\nWidth=1024\r\nHeight=768\r\nWindowed=1\r\n"));
        var written = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // A fixed write time lets the test see that matching values cause no rewrite at all.
        File.SetLastWriteTimeUtc(file, written);
        ClassicOptions.WriteSettings(file, "1024", "768", "1");
        Assert.Equal(written, File.GetLastWriteTimeUtc(file));
    }

    [Fact]
    public void WriteSettingsRefusesAMissingFileOrSection()
    {
        Assert.Throws<IOException>(() => ClassicOptions.WriteSettings(Path.Combine(Fixture.Folder(), "ini", "COption.ini"), "1024", "768", "1"));
        var file = Ini(Encoding.UTF8.GetBytes("[Game]\r\nWidth=1024\r\n"));
        Assert.Throws<IOException>(() => ClassicOptions.WriteSettings(file, "1024", "768", "1"));
        // A refused write must leave the file as it was.
        Assert.Equal("[Game]\r\nWidth=1024\r\n", File.ReadAllText(file));
    }

    [Fact]
    public void ReadSettingFallsBackWithoutTheFileOrTheKey()
    {
        // The key matches regardless of case and the value is trimmed ("1600 " gives "1600"); a
        // missing key or missing file yields the fallback.
        var file = Ini(Encoding.UTF8.GetBytes("[Patch_Option]\r\nwidth = 1600 \r\n"));
        Assert.Equal("1600", ClassicOptions.ReadSetting(file, "Width", "1280"));
        Assert.Equal("960", ClassicOptions.ReadSetting(file, "Height", "960"));
        Assert.Equal("1280", ClassicOptions.ReadSetting(file + ".missing", "Width", "1280"));
    }
}
}
