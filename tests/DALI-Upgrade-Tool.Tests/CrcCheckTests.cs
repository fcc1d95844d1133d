/*
 * Tests CrcCheck.Validate on an eight-byte firmware file written to a fresh temporary folder,
 * paired with a sum file holding the expected four bytes, a changed copy of them, or no sum file
 * at all.
 */
using System.IO;
using DALI_Upgrade_Tool;
using Xunit;

public class CrcCheckTests
{
    private static readonly byte[] Firmware = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };

    private static bool Validate(byte[] sum)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var bin = Path.Combine(dir, "firmware.bin");
        var sumPath = Path.Combine(dir, "firmware.sum");
        File.WriteAllBytes(bin, Firmware);
        // A null sum leaves firmware.sum unwritten, so Validate is handed a FileInfo for a path
        // that does not exist.
        if (sum != null) File.WriteAllBytes(sumPath, sum);
        return new CrcCheck().Validate(new FileInfo(bin), new FileInfo(sumPath));
    }

    [Fact]
    public void AcceptsTheMatchingChecksum() => Assert.True(Validate(new byte[] { 0xDA, 0x1B, 0x14, 0xA3 }));

    /// <summary>
    /// This sum differs from the accepted one only in its last byte.
    /// </summary>
    [Fact]
    public void RefusesAnotherChecksum() => Assert.False(Validate(new byte[] { 0xDA, 0x1B, 0x14, 0xA4 }));

    [Fact]
    public void RefusesAMissingSumFile() => Assert.False(Validate(null));
}
