/*
 * Tests the disk readers against a single ext4 image that mke2fs builds once in a static
 * initializer, which needs mke2fs on the PATH. The image has an MBR whose first partition starts
 * at 1 MiB and an ext4 file system at that offset. The tests cover partition lookup, a failed
 * settings copy, ext4 detection, reading files by path and listing a large directory.
 */
using System.Diagnostics;
using Xunit;

namespace TelriNex.Tests;

public class ReaderTests
{
    const long Ext4Offset = 1048576; // partition 1 at LBA 2048
    /// <summary>
    /// Static initializers run in textual order, and MakeImage reads Folder and Big, so Image must
    /// stay declared after them.
    /// </summary>
    static readonly string Folder = Directory.CreateTempSubdirectory("diskreaders").FullName;
    /// <summary>
    /// The pattern repeats every 251 bytes and 4096 mod 251 = 80, so a block read from the wrong
    /// place differs. At 5,000,000 bytes that is 1221 blocks, more than the 256 blocks in one
    /// group.
    /// </summary>
    static readonly byte[] Big = Enumerable.Range(0, 5_000_000).Select(i => (byte)(i * 7 % 251)).ToArray();
    static readonly string Image = MakeImage();

    // An MBR whose partition 1 starts at LBA 2048, with an ext4 file system made by mke2fs behind it.
    // Its block groups are 1 MiB without flex_bg, so big.bin is split up and needs an extent tree of depth 1.
    static string MakeImage()
    {
        string root = Path.Combine(Folder, "root");
        Directory.CreateDirectory(Path.Combine(root, "docs", "notes"));
        Directory.CreateDirectory(Path.Combine(root, "many"));
        File.WriteAllText(Path.Combine(root, "docs", "notes", "a.txt"), "hej verden\n");
        File.WriteAllBytes(Path.Combine(root, "big.bin"), Big);
        for (int i = 0; i < 400; i++)
            File.WriteAllText(Path.Combine(root, "many", $"f{i}"), "");

        string image = Path.Combine(Folder, "disk.img");
        // With -g 256 and 4096-byte blocks each group is 1 MiB, and offset= puts the file system 1
        // MiB into the image file.
        using (var mke2fs = Process.Start("mke2fs", ["-q", "-t", "ext4", "-b", "4096", "-g", "256", "-O", "^flex_bg", "-E", $"offset={Ext4Offset}", "-d", root, image, "16M"]))
        {
            mke2fs.WaitForExit();
            Assert.Equal(0, mke2fs.ExitCode);
        }
        // Written after mke2fs so that it only replaces the first sector, which lies before the
        // file system.
        WriteMbr(image, signature: true);
        return image;
    }

    static void WriteMbr(string image, bool signature)
    {
        byte[] mbr = new byte[512];
        // Partition entry 1 starts at byte 446, and its start-LBA field is at byte 8 of the entry:
        // 1048576 / 512 = 2048.
        BitConverter.GetBytes((uint)(Ext4Offset / 512)).CopyTo(mbr, 446 + 8);
        if (signature) { mbr[510] = 0x55; mbr[511] = 0xAA; }
        // OpenOrCreate without truncation overwrites just the first 512 bytes of an existing
        // image, or creates a 512-byte file.
        using var fs = new FileStream(image, FileMode.OpenOrCreate, FileAccess.Write);
        fs.Write(mbr);
    }

    static async Task<SimpleExt4Reader> OpenAsync()
    {
        var stream = new FileStream(Image, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var reader = new SimpleExt4Reader(stream, Ext4Offset);
        Assert.True(await reader.InitializeAsync());
        return reader;
    }

    [Fact]
    public async Task FindPartition1Offset_ReadsStartLbaOrGivesZeroWithoutSignature()
    {
        Assert.Equal(1048576, await Fat32Reader.FindPartition1OffsetAsync(Image));

        string unsigned = Path.Combine(Folder, "unsigned.img");
        WriteMbr(unsigned, signature: false);
        // Without the 0x55 0xAA signature, the lookup is expected to give 0.
        Assert.Equal(0, await Fat32Reader.FindPartition1OffsetAsync(unsigned));
    }

    [Fact]
    public async Task CopySettingsJson_WithoutMountedVolume_ReportsAndReturnsFalse()
    {
        var messages = new List<string>();
        string target = Path.Combine(Folder, "out", "settings.json");

        // The offset is 123 MiB, past the end of the 17 MiB image, so no volume can be found
        // there.
        bool copied = await new Fat32Reader(Image, 123 * 1048576L).CopySettingsJsonAsync(target, new Recorder(messages));

        Assert.False(copied);
        Assert.Contains(messages, m => m.StartsWith("⚠"));
        Assert.False(File.Exists(target));
    }

    [Fact]
    public async Task Initialize_TrueAtPartitionFalseElsewhere()
    {
        await OpenAsync();
        using var stream = new FileStream(Image, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // Offset 0 holds the MBR sector, so no ext4 file system is expected there.
        Assert.False(await new SimpleExt4Reader(stream, 0).InitializeAsync());
    }

    [Fact]
    public async Task ReadFile_ByPath_ComesBackByteForByte()
    {
        var reader = await OpenAsync();

        var small = await reader.FindInodeAsync("/docs/notes/a.txt");
        Assert.Equal("hej verden\n", System.Text.Encoding.UTF8.GetString((await reader.ReadFileAsync(small!))!));
        var big = await reader.FindInodeAsync("/big.bin");
        // A whole-array compare of the split file checks the depth-1 extent tree path.
        Assert.Equal(Big, await reader.ReadFileAsync(big!));
        Assert.Null(await reader.FindInodeAsync("/docs/missing.txt"));
    }

    [Fact]
    public async Task ReadDirectoryEntries_ByPath_GivesEveryName()
    {
        var reader = await OpenAsync();

        var dir = await reader.FindInodeAsync("/many");
        Assert.True(dir!.IsDirectory);
        // Sorted because directory order isn't fixed. At 12 bytes per entry like f399, 400 entries
        // need at least 4800 bytes, more than one block.
        var names = (await reader.ReadDirectoryEntriesAsync(dir, default)).Select(e => e.Name).Order();

        Assert.Equal(Enumerable.Range(0, 400).Select(i => $"f{i}").Order(), names);
    }

    /// <summary>
    /// Collects reports in call order so the test can inspect them after the awaited call.
    /// </summary>
    class Recorder(List<string> messages) : IProgress<string>
    {
        public void Report(string value) => messages.Add(value);
    }
}
