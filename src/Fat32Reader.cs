using System.IO;
using System.Management;

namespace TelriNex;

/// <summary>
/// Returns false and reports through progress instead of throwing, whether the volume is missing or
/// the copy fails.
/// </summary>
public class Fat32Reader
{
    private readonly string _deviceId;
    private readonly long _partitionOffset; // Byte offset til partition start

    public Fat32Reader(string deviceId, long partitionOffset)
    {
        _deviceId = deviceId;
        _partitionOffset = partitionOffset;
    }

    /// <summary>
    /// Kopierer settings.json fra FAT32 partition til angivet lokation
    /// </summary>
    public async Task<bool> CopySettingsJsonAsync(string targetFilePath, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        progress?.Report("Læser settings.json fra FAT32 partition...");

        try
        {
            // Først: Prøv at finde monteret FAT32 volume
            string? mountedPath = TryFindMountedPartition();
            if (mountedPath != null)
            {
                progress?.Report($"FAT32 partition monteret: {mountedPath}");
                return await CopyFromMountedAsync(mountedPath, targetFilePath, progress, cancellationToken);
            }

            progress?.Report("⚠ FAT32 partition ikke monteret - kan ikke læse settings.json");
            return false;
        }
        catch (Exception ex)
        {
            progress?.Report($"✗ Fejl: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Forsøg at finde det monterede volume der matcher partitionen
    /// </summary>
    private string? TryFindMountedPartition()
    {
        try
        {
            // Søg efter volumes
            using var searcher = new ManagementObjectSearcher(
                "SELECT * FROM Win32_LogicalDisk WHERE DriveType = 2 OR DriveType = 3");
            using ManagementObjectCollection disks = searcher.Get();

            foreach (ManagementObject disk in disks)
            {
                using (disk)
                try
                {
                    // Find partitionen der matcher offset
                    using ManagementObjectCollection partitions = disk.GetRelated("Win32_DiskPartition");
                    foreach (ManagementObject partition in partitions)
                    {
                        using (partition)
                        {
                            // The partition must lie on our disk (\\.\PHYSICALDRIVEn), and its offset
                            // only has to land within 1024 bytes of the measured one.
                            long startOffset = Convert.ToInt64(partition["StartingOffset"]);
                            bool onDisk = string.Equals(_deviceId, $@"\\.\PHYSICALDRIVE{partition["DiskIndex"]}", StringComparison.OrdinalIgnoreCase);
                        
                            // Match med vores målte offset (med lille tolerance)
                            if (onDisk && Math.Abs(startOffset - _partitionOffset) < 1024)
                            {
                                string? deviceId = disk["DeviceID"]?.ToString();
                                if (!string.IsNullOrEmpty(deviceId))
                                {
                                    // The trailing backslash makes the drive letter a root path, so
                                    // Path.Combine yields "E:\settings.json" rather than a
                                    // drive-relative path.
                                    return deviceId + "\\";
                                }
                            }
                        }
                    }
                }
                catch { }
            }
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Kopierer fra monteret volume
    /// </summary>
    private async Task<bool> CopyFromMountedAsync(string mountPath, string targetFilePath, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        string sourceFile = Path.Combine(mountPath, "settings.json");
        
        if (!File.Exists(sourceFile))
        {
            progress?.Report($"✗ Filen {sourceFile} findes ikke");
            return false;
        }

        progress?.Report($"Kopierer settings.json fra {sourceFile}...");

        try
        {
            // Sikr at destination mappen findes
            string? targetDir = Path.GetDirectoryName(targetFilePath);
            if (!string.IsNullOrEmpty(targetDir) && !Directory.Exists(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }

            // The token only stops the copy before it starts; once File.Copy is running it
            // completes.
            await Task.Run(() => File.Copy(sourceFile, targetFilePath, overwrite: true), cancellationToken);
            progress?.Report("✓ settings.json kopieret");
            return true;
        }
        catch (Exception ex)
        {
            progress?.Report($"✗ Fejl ved kopiering: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Læs partition-informationer direkte fra disk (kræver admin/lowlevel adgang)
    /// </summary>
    public static async Task<long> FindPartition1OffsetAsync(string deviceId, CancellationToken cancellationToken = default)
    {
        try
        {
            using var fs = new FileStream(deviceId, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            
            byte[] mbr = new byte[512];
            // A single read is assumed to fill all 512 bytes; the returned count is not checked.
            await fs.ReadAsync(mbr, 0, 512, cancellationToken);

            // MBR signatur
            if (mbr[510] != 0x55 || mbr[511] != 0xAA)
                return 0;

            // Partition 1 på offset 446
            int p1Offset = 446;
            // The first 16-byte partition entry starts at byte 446; its starting LBA is the
            // little-endian 32-bit value 8 bytes in, read as unsigned so sectors above 2^31 stay
            // positive.
            uint startLba = BitConverter.ToUInt32(mbr, p1Offset + 8);
            
            // Sectors are taken as 512 bytes; the 512L makes the product 64-bit, so start LBA 2048
            // gives offset 1048576.
            return startLba * 512L; // Konverter til bytes
        }
        catch
        {
            // Any failure, like a missing signature, returns 0, so callers cannot tell an error
            // from an offset of zero.
            return 0;
        }
    }
}
