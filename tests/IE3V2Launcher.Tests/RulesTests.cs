/*
 * Tests the launcher's small helpers by reflection through T.Call, T.Get and T.Set. Static helpers
 * are called on the type itself, and instance helpers on a T.Bare launcher whose baseDir is a new
 * temp folder. It covers room-code cleanup and generation, relay parsing with its fallback,
 * version comparison, play-time text, and the profile list built from meta.txt files.
 */
using System;
using System.Collections;
using System.IO;
using Xunit;

/// <summary>The small rules the launcher rests on.</summary>
public class RulesTests
{
    /// <summary>
    /// When a Type is passed, T.Call invokes a static method with a null target.
    /// </summary>
    static readonly Type L = typeof(IE3V2Launcher);

    [Fact]
    public void RoomCodeInputIsCleanedAndGeneratedCodesPassIt()
    {
        // The expected results show that cleanup upper-cases, drops spaces and any character
        // outside letters, digits, '-' and '_' (é and ! vanish), cuts the result to 12 characters,
        // and turns null into an empty string.
        Assert.Equal("ABC-12", T.Call(L, "SanitizeRoomCodeInput", "ab c-12"));
        Assert.Equal("ABCDEFGHJK23", T.Call(L, "SanitizeRoomCodeInput", "abcdefghjk23xyz"));
        Assert.Equal("A_B", T.Call(L, "SanitizeRoomCodeInput", "é a_b!"));
        Assert.Equal("", T.Call(L, "SanitizeRoomCodeInput", (string)null));
        string code = (string)T.Call(L, "GenerateRoomCode");
        Assert.Equal(6, code.Length);
        // The generated code must come back unchanged from cleanup, so generation may only use
        // characters that cleanup keeps.
        Assert.Equal(code, T.Call(L, "SanitizeRoomCodeInput", code));
    }

    [Fact]
    public void RelayAddressFallsBackToTheFixedRelayForLoopbackOrJunk()
    {
        var f = T.Bare();
        T.Call(f, "ParseRelay", "127.0.0.2:4000");
        Assert.Equal("127.0.0.2", T.Get(f, "relayHost"));
        Assert.Equal(4000, T.Get(f, "relayPort"));
        foreach (string bad in new[] { "127.0.0.1:4000", "localhost:4000", "0.0.0.0:1", "host:0", "host:70000", "nohost", ":5" })
        {
            // Resets to a valid relay first, so each assertion shows that the bad value itself
            // caused the fallback and not the previous round.
            T.Call(f, "ParseRelay", "127.0.0.2:4000");
            T.Call(f, "ParseRelay", bad);
            Assert.Equal("203.0.113.10", T.Get(f, "relayHost"));
            Assert.Equal(22448, T.Get(f, "relayPort"));
        }
    }

    [Fact]
    public void RemoteVersionIsOlderOnlyWhenItReallyIs()
    {
        Assert.True((bool)T.Call(L, "IsRemoteVersionOlder", "3.1.9", "3.2.0"));
        Assert.True((bool)T.Call(L, "IsRemoteVersionOlder", "v3.2", "3.2.0.1"));
        // Missing parts compare as equal to zero parts, so 3.2 and 3.2.0 are not older.
        Assert.False((bool)T.Call(L, "IsRemoteVersionOlder", "3.2", "3.2.0"));
        // Parts are compared as numbers: 10 > 2, even though "10" < "2" as text.
        Assert.False((bool)T.Call(L, "IsRemoteVersionOlder", "3.10.0", "3.2.0"));
        // A version that cannot be parsed, or an empty one, never counts as older.
        Assert.False((bool)T.Call(L, "IsRemoteVersionOlder", "garbage", "3.2.0"));
        Assert.False((bool)T.Call(L, "IsRemoteVersionOlder", "", "3.2.0"));
    }

    [Fact]
    public void PlayTimeFormat()
    {
        // Zero gives an empty string and anything under 60 seconds gives "< 1 min".
        Assert.Equal("", T.Call(L, "FormatPlayTime", 0L));
        Assert.Equal("< 1 min", T.Call(L, "FormatPlayTime", 45L));
        Assert.Equal("10 min", T.Call(L, "FormatPlayTime", 600L));
        // 3725 s = 1 h 2 min 5 s; the seconds are dropped and the minutes are padded to two
        // digits.
        Assert.Equal("1h 02m", T.Call(L, "FormatPlayTime", 3725L));
    }

    [Fact]
    public void ProfilesListActiveFirstThenNewestAndKeepTheirMeta()
    {
        var f = T.Bare();
        string saves = Path.Combine((string)T.Get(f, "baseDir"), "saves");
        // Profiles dated 3, 1 and 2 days ago, written out of order so the sort is visible.
        foreach (var p in new[] { new { Id = "old", Days = -3 }, new { Id = "new", Days = -1 }, new { Id = "mid", Days = -2 } })
        {
            Directory.CreateDirectory(Path.Combine(saves, p.Id));
            T.Call(f, "WriteProfileMeta", Path.Combine(saves, p.Id, "meta.txt"), "Nom " + p.Id, DateTime.Now.AddDays(p.Days), 120L);
        }
        // A folder whose name starts with '_' must not be listed.
        Directory.CreateDirectory(Path.Combine(saves, "_hidden"));
        T.Set(f, "activeSaveId", "old");
        var list = (IList)T.Call(f, "ListSaveProfiles");
        var ids = new System.Collections.Generic.List<string>();
        foreach (object p in list) ids.Add((string)T.Get(p, "Id"));
        // The active profile comes first, then the rest newest first, then one entry with an empty
        // Id that no folder here provides.
        Assert.Equal(new[] { "old", "new", "mid", "" }, ids);
        Assert.Equal("Nom new", T.Get(list[1], "Name"));
        Assert.Equal(120L, T.Get(list[1], "PlaySeconds"));
        // A rewrite of name and date keeps the play time; added time accumulates.
        string meta = Path.Combine(saves, "new", "meta.txt");
        // The three-argument call rewrites only the name and date; the stored 120 s survives, and
        // adding 30 gives 150.
        T.Call(f, "WriteProfileMeta", meta, "Renommé", DateTime.Now);
        T.Call(f, "AddSavePlaySeconds", false, "new", 30L);
        Assert.Equal("Renommé", T.Call(f, "ReadProfileName", meta, "x"));
        Assert.Equal(150L, T.Call(f, "ReadProfilePlaySeconds", meta));
        // Adding time to an unknown id must not create a folder for it.
        T.Call(f, "AddSavePlaySeconds", false, "gone", 30L);
        Assert.False(Directory.Exists(Path.Combine(saves, "gone")));
    }
}
