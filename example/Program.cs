/*
 * Command-line tool that takes a disk or image path, an ext4 byte offset, a path inside that ext4
 * file system and an optional settings target. It locates partition 1 from the disk, copies
 * settings.json through a Fat32Reader at that offset, then opens a SimpleExt4Reader at the given
 * offset and resolves the path. A directory prints its entry names, and a file is written raw to
 * standard output. It exits with 1 on too few arguments, no ext4, or a missing path, and 0
 * otherwise.
 */
using TelriNex;

if (args.Length < 3)
{
    Console.Error.WriteLine("Brug: <disk-eller-image> <ext4-partition-offset> <sti-i-ext4> [settings-mål]");
    return 1;
}

string disk = args[0];
long ext4Offset = long.Parse(args[1]);
string path = args[2];
string target = args.Length > 3 ? args[3] : "settings.json";
var progress = new SyncProgress();

long partition1Offset = await Fat32Reader.FindPartition1OffsetAsync(disk);
Console.WriteLine($"Partition 1 offset: {partition1Offset}");

// The copy result is only printed, so a false result still lets the ext4 part run.
bool copied = await new Fat32Reader(disk, partition1Offset).CopySettingsJsonAsync(target, progress);
Console.WriteLine($"settings.json kopieret: {copied}");

using var stream = new FileStream(disk, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
var reader = new SimpleExt4Reader(stream, ext4Offset);
if (!await reader.InitializeAsync())
{
    Console.Error.WriteLine($"✗ Intet ext4 på offset {ext4Offset}");
    return 1;
}

SimpleExt4Reader.Inode? inode = await reader.FindInodeAsync(path, progress);
if (inode == null)
{
    Console.Error.WriteLine($"✗ {path} findes ikke");
    return 1;
}

if (inode.IsDirectory)
{
    foreach (SimpleExt4Reader.DirectoryEntry entry in await reader.ReadDirectoryEntriesAsync(inode, default))
        Console.WriteLine(entry.Name);
}
else
{
    // Written as bytes rather than text so binary file content reaches standard output unchanged.
    byte[]? data = await reader.ReadFileAsync(inode, progress);
    using Stream output = Console.OpenStandardOutput();
    output.Write(data);
}
return 0;

// Progress<T> posts to the thread pool, so lines could come out of order; this prints each at once.
class SyncProgress : IProgress<string>
{
    public void Report(string value) => Console.WriteLine(value);
}
