/*
 * Checks the launcher's private ROM checks by reflection on a launcher without a window, built by
 * T.Bare. Ie3Error and CsError call VerifyIe3Rom or VerifyChronoStonesRom with a file path and
 * read back the out-parameter that holds the error text. T.Ncsd and T.Cia build small images with
 * a chosen title id and encryption flag. Each case changes one input and expects either no error
 * or a French phrase in the error.
 */
using System.IO;
using Xunit;

/// <summary>ROM formats and their errors, through VerifyIe3Rom / VerifyChronoStonesRom.</summary>
public class RomTests
{
    /// <summary>
    /// Title ids written into the built images; the tests expect Ie3 to pass only VerifyIe3Rom and
    /// Cs only VerifyChronoStonesRom.
    /// </summary>
    const ulong Ie3 = 0x00040000000F7F00UL, Cs = 0x0004000000136D00UL;

    static string Ie3Error(string path)
    {
        var f = T.Bare();
        // Invoke copies out-parameters back into this array, so slot 1 holds the error message
        // after the call.
        object[] a = { path, null };
        bool ok = (bool)typeof(IE3V2Launcher).GetMethod("VerifyIe3Rom", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(f, a);
        return ok ? null : (string)a[1];
    }

    static string CsError(string path)
    {
        var f = T.Bare();
        // VerifyChronoStonesRom takes four out-parameters after the path; only the last one, slot
        // 4, is read as the error.
        object[] a = { path, null, null, null, null };
        bool ok = (bool)typeof(IE3V2Launcher).GetMethod("VerifyChronoStonesRom", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(f, a);
        return ok ? null : (string)a[4];
    }

    [Fact]
    public void RightGamesAreAcceptedInEveryFormat()
    {
        string d = T.TempDir();
        Assert.Null(Ie3Error(T.Ncsd(d, Ie3, true, "ie3.3ds")));
        Assert.Null(Ie3Error(T.Cia(d, Ie3, false, "ie3.cia")));
        Assert.Null(CsError(T.Ncsd(d, Cs, true, "cs.cci")));
        // A bare NCCH (.cxi) is read from offset 0.
        byte[] whole = File.ReadAllBytes(T.Ncsd(d, Ie3, true, "x.3ds"));
        // Takes the 0x400 bytes at 0x200, where T.Ncsd puts the NCCH partition, so the new file
        // has its NCCH header at byte 0.
        byte[] ncch = new byte[0x400];
        System.Array.Copy(whole, 0x200, ncch, 0, 0x400);
        File.WriteAllBytes(Path.Combine(d, "ie3.cxi"), ncch);
        Assert.Null(Ie3Error(Path.Combine(d, "ie3.cxi")));
    }

    [Fact]
    public void WrongGameRegionAndEncryptionAreRefused()
    {
        string d = T.TempDir();
        Assert.Contains("Chrono Stones", Ie3Error(T.Ncsd(d, Cs, true, "a.3ds")));
        string region = Ie3Error(T.Ncsd(d, 0x00040000000F7D00UL, true, "b.3ds"));
        Assert.Contains("Feu Explosif", region);
        Assert.Contains("00040000000F7D00", region);
        Assert.Contains("Brasier", CsError(T.Ncsd(d, 0x0004000000136E00UL, true, "c.3ds")));
        // The third argument of T.Ncsd means decrypted but that of T.Cia means encrypted, so false
        // here and true below both build an encrypted image.
        Assert.Contains("CHIFFRÉE", Ie3Error(T.Ncsd(d, Ie3, false, "d.3ds")));
        Assert.Contains("CHIFFRÉE", CsError(T.Cia(d, Cs, true, "e.cia")));
    }

    [Fact]
    public void UpdatesDlcAndOtherFilesAreRefused()
    {
        string d = T.TempDir();
        Assert.Contains("MISE À JOUR", Ie3Error(T.Cia(d, 0x0004000E000F7F00UL, false, "u.cia")));
        Assert.Contains("DLC", CsError(T.Cia(d, 0x0004008C00136D00UL, false, "dlc.cia")));
        // Sixteen bytes is refused as too small, while 0x400 zero bytes is large enough but
        // carries no known magic.
        File.WriteAllBytes(Path.Combine(d, "small.3ds"), new byte[16]);
        Assert.Contains("trop petit", Ie3Error(Path.Combine(d, "small.3ds")));
        File.WriteAllBytes(Path.Combine(d, "junk.3ds"), new byte[0x400]);
        Assert.Contains("Format non reconnu", Ie3Error(Path.Combine(d, "junk.3ds")));
        // none.3ds is never written, so this checks the message for a missing file.
        Assert.Contains("introuvable", Ie3Error(Path.Combine(d, "none.3ds")));
    }
}
