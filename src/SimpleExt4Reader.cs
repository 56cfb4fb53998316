/*
 * Reads directories and files from an ext-family partition that starts at a given byte offset
 * inside a raw disk stream. InitializeAsync must succeed first, because it loads and checks the
 * superblock, and the block size, inode counts and descriptor size in it drive every later offset.
 * FindInodeAsync walks a slash-separated path from the root inode by alternating ReadInodeAsync
 * and ReadDirectoryEntriesAsync, and ReadFileAsync then gathers an inode's bytes. Both data paths
 * read the inode's 60-byte block area either as an extent tree or as up to 12 direct block
 * numbers. Every disk access seeks and then reads on the one shared stream, so calls must not
 * overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TelriNex;

public class SimpleExt4Reader
{
    /// <summary>
    /// Shared by all reads; each method seeks before it reads, so the stream position left by an
    /// earlier call does not matter.
    /// </summary>
    private readonly FileStream _diskStream;
    /// <summary>
    /// Byte offset of the partition start within the disk, added to every absolute block offset.
    /// </summary>
    private readonly long _partitionOffset;
    /// <summary>
    /// Holds all zeros until InitializeAsync parses it.
    /// </summary>
    private Superblock _superblock;

    public SimpleExt4Reader(FileStream diskStream, long partitionOffset)
    {
        _diskStream = diskStream;
        _partitionOffset = partitionOffset;
    }

    public async Task<bool> InitializeAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The superblock starts 1024 bytes into the partition and is read as one 1024-byte
            // block.
            _diskStream.Seek(_partitionOffset + 1024, SeekOrigin.Begin);
            byte[] superblockData = new byte[1024];
            int read = await _diskStream.ReadAsync(superblockData, 0, 1024, cancellationToken);
            if (read < 1024) return false;

            _superblock = ParseSuperblock(superblockData);
            
            // EXT4_SUPER_MAGIC is 0xEF53
            if (_superblock.Magic != 0xEF53)
                return false;

            // Rejects geometry that later offset and buffer math cannot use, such as a block size
            // outside 1 KiB to 64 KiB or an inode or descriptor larger than a block.
            if (_superblock.BlockSize < 1024 || _superblock.BlockSize > 65536 ||
                _superblock.InodesPerGroup == 0 ||
                _superblock.InodeSize < 128 || _superblock.InodeSize > _superblock.BlockSize ||
                _superblock.DescSize < 32 || _superblock.DescSize > _superblock.BlockSize)
                return false;

            return true;
        }
        catch
        {
            // Any I/O or parsing exception is reported as an unusable partition instead of being
            // thrown.
            return false;
        }
    }

    /// <summary>
    /// Fields are read with BitConverter, which uses host byte order. The block size is 1024
    /// shifted left by the stored log value, so a stored 2 gives 4096.
    /// </summary>
    private Superblock ParseSuperblock(byte[] data)
    {
        var sb = new Superblock
        {
            InodesCount = BitConverter.ToUInt32(data, 0),
            BlocksCountLo = BitConverter.ToUInt32(data, 4),
            BlockSize = 1024u << BitConverter.ToInt32(data, 24),
            BlocksPerGroup = BitConverter.ToUInt32(data, 32),
            InodesPerGroup = BitConverter.ToUInt32(data, 40),
            Magic = BitConverter.ToUInt16(data, 56),
            InodeSize = BitConverter.ToUInt16(data, 88),
            FeatureIncompat = BitConverter.ToUInt32(data, 96),
            DescSize = BitConverter.ToUInt16(data, 254)
        };

        if (sb.DescSize == 0) sb.DescSize = 32; // Standard descriptor size

        return sb;
    }

    /// <summary>
    /// Each step reads the current directory inode, lists its entries and follows the first entry
    /// whose name matches exactly, comparing case-sensitively. Returns null if a component is
    /// missing or an inode number is out of range. An empty path or "/" yields the root inode.
    /// </summary>
    public async Task<Inode?> FindInodeAsync(string path, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        progress?.Report($"Søger efter: {path}");

        // Trimming removes leading and trailing slashes. Empty components from doubled slashes are
        // skipped below, so "/etc//fstab" gives etc, an empty part, then fstab.
        string[] parts = path.Trim('/').Split('/');
        uint currentInodeNum = 2; // Root is always 2

        foreach (string part in parts)
        {
            if (string.IsNullOrEmpty(part)) continue;

            Inode? current = await ReadInodeAsync(currentInodeNum, cancellationToken);
            if (current == null) return null;

            List<DirectoryEntry> entries = await ReadDirectoryEntriesAsync(current, cancellationToken);
            bool found = false;
            foreach (DirectoryEntry entry in entries)
            {
                if (entry.Name == part)
                {
                    currentInodeNum = entry.Inode;
                    found = true;
                    break;
                }
            }

            if (!found) return null;
        }

        // The loop only tracks the final inode's number, so it is read here to return the full
        // inode.
        return await ReadInodeAsync(currentInodeNum, cancellationToken);
    }

    /// <summary>
    /// Finds an inode through its block group's descriptor. Inode numbers start at 1, so with 8192
    /// inodes per group, inode 8193 is group 1, index 0. Returns null for 0 or for numbers above
    /// the inode count.
    /// </summary>
    public async Task<Inode?> ReadInodeAsync(uint inodeNum, CancellationToken cancellationToken)
    {
        if (inodeNum == 0 || inodeNum > _superblock.InodesCount) return null;

        uint group = (inodeNum - 1) / _superblock.InodesPerGroup;
        uint indexInGroup = (inodeNum - 1) % _superblock.InodesPerGroup;

        // The descriptor table starts in the block after the superblock. That is byte 2048 for 1
        // KiB blocks, where the superblock fills block 1, and otherwise byte BlockSize.
        long gdtOffset = _partitionOffset + (_superblock.BlockSize == 1024 ? 2048 : _superblock.BlockSize);
        long descOffset = gdtOffset + (long)group * _superblock.DescSize;

        // Align descOffset to 512 bytes
        long alignedDescOffset = (descOffset / 512) * 512;
        int descOffsetInSector = (int)(descOffset - alignedDescOffset);

        _diskStream.Seek(alignedDescOffset, SeekOrigin.Begin);
        // Whole sectors covering the descriptor. For example, DescSize 64 at sector offset 480
        // needs (64+480+511)/512*512 = 1024 bytes.
        int readSize = (_superblock.DescSize + descOffsetInSector + 511) / 512 * 512;
        byte[] sectorData = new byte[readSize];
        await _diskStream.ReadAsync(sectorData, 0, readSize, cancellationToken);

        byte[] descData = new byte[_superblock.DescSize];
        Array.Copy(sectorData, descOffsetInSector, descData, 0, _superblock.DescSize);

        // Low 32 bits of the inode table's starting block number.
        uint inodeTableLoc = BitConverter.ToUInt32(descData, 8);

        long inodeOffset = _partitionOffset + ((long)inodeTableLoc * _superblock.BlockSize) + ((long)indexInGroup * _superblock.InodeSize);
        
        // Align inodeOffset to 512 bytes
        long alignedInodeOffset = (inodeOffset / 512) * 512;
        int inodeOffsetInSector = (int)(inodeOffset - alignedInodeOffset);

        _diskStream.Seek(alignedInodeOffset, SeekOrigin.Begin);
        int inodeReadSize = (inodeOffsetInSector + _superblock.InodeSize + 511) / 512 * 512;
        byte[] inodeSectorData = new byte[inodeReadSize];
        await _diskStream.ReadAsync(inodeSectorData, 0, inodeReadSize, cancellationToken);

        byte[] inodeData = new byte[_superblock.InodeSize];
        Array.Copy(inodeSectorData, inodeOffsetInSector, inodeData, 0, _superblock.InodeSize);

        // Only mode, the low 32 bits of the size and the flags are taken, so Size covers files
        // below 4 GiB.
        var inode = new Inode
        {
            Mode = BitConverter.ToUInt16(inodeData, 0),
            Size = BitConverter.ToUInt32(inodeData, 4),
            Flags = BitConverter.ToUInt32(inodeData, 32)
        };

        // These 60 bytes hold either an extent tree root or block pointers, and the flags decide
        // which way they are read.
        Array.Copy(inodeData, 40, inode.BlockData, 0, 60);

        return inode;
    }

    public async Task<List<DirectoryEntry>> ReadDirectoryEntriesAsync(Inode dirInode, CancellationToken cancellationToken)
    {
        var entries = new List<DirectoryEntry>();

        // Flag 0x00080000 marks an inode whose block area is an extent tree.
        if ((dirInode.Flags & 0x00080000) != 0)
        {
            // A size that cannot fit in an array, or that exceeds the filesystem's total bytes,
            // yields an empty listing.
            if (dirInode.Size > Array.MaxLength ||
                dirInode.Size > (long)_superblock.BlocksCountLo * _superblock.BlockSize)
                return entries;

            // Extents
            uint bytesRead = 0;
            List<Extent> extents = await ParseExtentTreeAsync(dirInode.BlockData, cancellationToken);
            foreach (Extent ext in extents)
            {
                long physBlock = ((long)ext.StartHi << 32) | ext.StartLo;
                long offset = _partitionOffset + physBlock * _superblock.BlockSize;

                // Reads at most what remains of the directory size, so the last extent is trimmed.
                // A result of 0 means the whole size has already been read.
                uint toRead = Math.Min(ext.Len * _superblock.BlockSize, dirInode.Size - bytesRead);
                if (toRead == 0) break;

                byte[] dataBlock = await ReadAlignedDataAsync(offset, (int)toRead, cancellationToken);
                ParseDirectoryBlock(dataBlock, entries);
                bytesRead += toRead;
            }
        }
        else
        {
            // Direct blocks only (simplified)
            for (int i = 0; i < 12; i++)
            {
                // Only the 12 direct pointers are followed. A zero pointer ends the list, and each
                // block is read in full whatever the Size.
                uint blockNum = BitConverter.ToUInt32(dirInode.BlockData, i * 4);
                if (blockNum == 0) break;

                long offset = _partitionOffset + (long)blockNum * _superblock.BlockSize;
                byte[] dataBlock = await ReadAlignedDataAsync(offset, (int)_superblock.BlockSize, cancellationToken);
                ParseDirectoryBlock(dataBlock, entries);
            }
        }

        return entries;
    }

    /// <summary>
    /// Rounds the offset down to a multiple of 512 and the length up to whole sectors, reads that
    /// span, then copies out the wanted slice. Example: offset 4100 with length 32 reads 512 bytes
    /// at 4096 and returns bytes 4 to 35 of them.
    /// </summary>
    private async Task<byte[]> ReadAlignedDataAsync(long offset, int length, CancellationToken cancellationToken)
    {
        long alignedOffset = (offset / 512) * 512;
        int offsetInSector = (int)(offset - alignedOffset);
        int totalLength = (offsetInSector + length + 511) / 512 * 512;

        _diskStream.Seek(alignedOffset, SeekOrigin.Begin);
        byte[] sectorData = new byte[totalLength];
        await _diskStream.ReadAsync(sectorData, 0, totalLength, cancellationToken);

        byte[] result = new byte[length];
        Array.Copy(sectorData, offsetInSector, result, 0, length);
        return result;
    }

    /// <summary>
    /// Flattens an extent tree into its leaf extents in on-disk order. The inode root and every
    /// child block share a 12-byte header followed by 12-byte entries. A wrong magic yields an
    /// empty list.
    /// </summary>
    private async Task<List<Extent>> ParseExtentTreeAsync(byte[] blockData, CancellationToken cancellationToken)
    {
        var extents = new List<Extent>();
        ushort magic = BitConverter.ToUInt16(blockData, 0); // Should be 0xF30A
        if (magic != 0xF30A) return extents;

        ushort entries = BitConverter.ToUInt16(blockData, 2);
        ushort depth = BitConverter.ToUInt16(blockData, 6);

        if (depth == 0)
        {
            for (int i = 0; i < entries; i++)
            {
                int pos = 12 + (i * 12);
                // Stops at the end of the buffer. A 60-byte inode root holds at most 4 entries,
                // since (60-12)/12 = 4.
                if (pos + 12 > blockData.Length) break;

                var ext = new Extent
                {
                    Block = BitConverter.ToUInt32(blockData, pos),
                    Len = BitConverter.ToUInt16(blockData, pos + 4),
                    StartHi = BitConverter.ToUInt16(blockData, pos + 6),
                    StartLo = BitConverter.ToUInt32(blockData, pos + 8)
                };
                extents.Add(ext);
            }
        }
        else
        {
            // Index entries: each points at the block of the next level down
            for (int i = 0; i < entries; i++)
            {
                int pos = 12 + (i * 12);
                if (pos + 12 > blockData.Length) break;

                // Child block number: 16 high bits at pos+8 and 32 low bits at pos+4.
                long leafBlock = ((long)BitConverter.ToUInt16(blockData, pos + 8) << 32) | BitConverter.ToUInt32(blockData, pos + 4);
                byte[] child = await ReadAlignedDataAsync(_partitionOffset + leafBlock * _superblock.BlockSize, (int)_superblock.BlockSize, cancellationToken);
                // Recurses one level per index block until reaching leaves at depth 0.
                extents.AddRange(await ParseExtentTreeAsync(child, cancellationToken));
            }
        }

        return extents;
    }

    /// <summary>
    /// Walks variable-length records laid out as inode (4 bytes), record length (2), name length
    /// (1), then the name at offset 8. Records with inode 0 are empty slots, and "." and ".." are
    /// left out.
    /// </summary>
    private void ParseDirectoryBlock(byte[] blockData, List<DirectoryEntry> entries)
    {
        int offset = 0;
        while (offset < blockData.Length)
        {
            if (offset + 8 > blockData.Length) break;

            uint inode = BitConverter.ToUInt32(blockData, offset);
            ushort recLen = BitConverter.ToUInt16(blockData, offset + 4);
            byte nameLen = blockData[offset + 6];

            // A zero record length would never advance the offset, so it ends the block.
            if (recLen == 0) break;

            if (inode != 0 && nameLen > 0 && offset + 8 + nameLen <= blockData.Length)
            {
                string name = System.Text.Encoding.UTF8.GetString(blockData, offset + 8, nameLen);
                if (name != "." && name != "..")
                {
                    entries.Add(new DirectoryEntry { Inode = inode, Name = name });
                }
            }

            offset += recLen;
        }
    }

    /// <summary>
    /// Allocates the full size up front and fills it in order, returning null when the size fails
    /// the same checks as directories. Bytes that the extents or direct blocks do not supply stay
    /// zero.
    /// </summary>
    public async Task<byte[]?> ReadFileAsync(Inode fileInode, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        if (fileInode.Size > Array.MaxLength ||
            fileInode.Size > (long)_superblock.BlocksCountLo * _superblock.BlockSize)
            return null;

        var data = new byte[fileInode.Size];
        uint bytesRead = 0;

        if ((fileInode.Flags & 0x00080000) != 0)
        {
            List<Extent> extents = await ParseExtentTreeAsync(fileInode.BlockData, cancellationToken);
            foreach (Extent ext in extents)
            {
                long physBlock = ((long)ext.StartHi << 32) | ext.StartLo;
                long offset = _partitionOffset + physBlock * _superblock.BlockSize;
                
                // Caps each chunk at the remaining size. A 5000-byte file in one extent of two 4
                // KiB blocks reads 5000 bytes, not 8192.
                uint toRead = Math.Min(ext.Len * _superblock.BlockSize, fileInode.Size - bytesRead);
                byte[] chunk = await ReadAlignedDataAsync(offset, (int)toRead, cancellationToken);
                
                Array.Copy(chunk, 0, data, bytesRead, toRead);
                bytesRead += toRead;

                if (bytesRead >= fileInode.Size) break;
            }
        }
        else
        {
            // Direct blocks
            for (int i = 0; i < 12 && bytesRead < fileInode.Size; i++)
            {
                // Unlike directory reading, the last direct block is read only up to the remaining
                // size.
                uint blockNum = BitConverter.ToUInt32(fileInode.BlockData, i * 4);
                if (blockNum == 0) break;

                long offset = _partitionOffset + (long)blockNum * _superblock.BlockSize;
                uint toRead = Math.Min(_superblock.BlockSize, fileInode.Size - bytesRead);
                byte[] chunk = await ReadAlignedDataAsync(offset, (int)toRead, cancellationToken);

                Array.Copy(chunk, 0, data, bytesRead, toRead);
                bytesRead += toRead;
            }
        }

        return data;
    }

    /// <summary>
    /// In-memory copy of the inode fields used here. IsDirectory and IsRegularFile test only the
    /// top two mode bits.
    /// </summary>
    public class Inode
    {
        public ushort Mode;
        public uint Size;
        public uint Flags;
        public byte[] BlockData = new byte[60];

        public bool IsDirectory => (Mode & 0xC000) == 0x4000;
        public bool IsRegularFile => (Mode & 0xC000) == 0x8000;
    }

    /// <summary>
    /// One named entry from a directory block, with the name decoded as UTF-8.
    /// </summary>
    public struct DirectoryEntry
    {
        public uint Inode;
        public string Name;
    }

    /// <summary>
    /// Leaf extent covering Len blocks that start at the physical block formed from StartHi and
    /// StartLo.
    /// </summary>
    private struct Extent
    {
        public uint Block;
        public ushort Len;
        public ushort StartHi;
        public uint StartLo;
    }

    private struct Superblock
    {
        public uint InodesCount;
        public uint BlocksCountLo;
        public uint BlockSize;
        public uint BlocksPerGroup;
        public uint InodesPerGroup;
        public ushort Magic;
        public ushort InodeSize;
        public uint FeatureIncompat;
        public ushort DescSize;
    }
}
