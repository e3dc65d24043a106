// The plug-in's jobs, driven as the game drives it; one class, since the plug-in keeps static state.
using System;
using System.IO;
using BepInEx;
using MelteVia;
using UnityEngine;
using Xunit;
using static Program;
using Object = UnityEngine.Object;

/// <summary>
/// xUnit builds a new instance for each test, so the constructor and Dispose bracket every test
/// with a fresh config folder, captured console output and an emptied world.
/// </summary>
public class DumpChestSortTests : IDisposable
{
    private readonly TextWriter m_console = Console.Out;
    private readonly StringWriter m_out = new StringWriter();

    public DumpChestSortTests()
    {
        // This must be set before any plug-in loads, because BaseUnityPlugin's constructor reads
        // Paths.ConfigPath to find its .cfg; Load writes that file here.
        Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        Console.SetOut(m_out);
    }

    public void Dispose()
    {
        // A GameObject with several components is destroyed once per component, but s_live.Remove
        // fails after the first time, so OnDestroy runs once. The plug-in's coroutines then stop,
        // because Step skips owners that are not live.
        foreach (Component c in Object.FindObjectsOfType<Component>()) Object.Destroy(c.gameObject);
        Console.SetOut(m_console);
        // The console is restored first, then the folder is removed recursively, taking the .cfg
        // that Load wrote with it.
        Directory.Delete(Paths.ConfigPath, true);
    }

    // Loads the plug-in with these lines in its .cfg.
    private static Player Load(string settings = "")
    {
        // The section header is always written, so any lines passed in fall under [00-General].
        // With an empty string the plug-in gets only defaults.
        File.WriteAllText(Path.Combine(Paths.ConfigPath, dump_chest_sort.ModGuid + ".cfg"), "[00-General]\n" + settings);
        return StartWorld();
    }

    private static Container Dump(params ItemDrop.ItemData[] items)
    {
        Container dump = Chest(0, items);
        Place<Sign>(1).m_text = "DUMP";
        return dump;
    }

    /// <summary>
    /// Console.WriteLine ends each line with Environment.NewLine, so the last element is always an
    /// empty string.
    /// </summary>
    private string[] Printed() => m_out.ToString().Split(Environment.NewLine);

    [Fact]
    public void ClosingTheDumpChestMovesItsItemsIntoTheNearestChestsThatHoldThem()
    {
        // The 180 is 150 Wood plus 30 Stone. The 5 m chest has room for 125 Wood (75 becomes 200),
        // and the remaining 25 Wood and all the Stone go to the 12 m chest (10 becomes 35, 20
        // becomes 50).
        Main();
        Assert.Contains("[Center] Sorted 180 items into 2 chests", Printed());
        Assert.Contains("dump chest: 1x Sword, 5x Amber", Printed());
        Assert.Contains("chest at 5 m: 200x Wood, 10x Resin, 10x Flint, 10x Tin, 10x Coal", Printed());
        Assert.Contains("chest at 12 m: 35x Wood, 50x Stone, 1x Sword", Printed());
        // With default settings no per-item log line is printed.
        Assert.DoesNotContain(Printed(), line => line.Contains("Moved"));
    }

    [Fact]
    public void NoOtherDumpChestTombstoneChestInUseChestTooFarChestOrChestWithoutTheItemTakesIt()
    {
        Player player = Load();
        Container dump = Dump(Stack("Wood", 10));
        Container grave = Chest(5, Stack("Wood", 1));
        grave.gameObject.AddComponent<TombStone>();
        Container open = Chest(10, Stack("Wood", 1));
        open.SetInUse(true);
        Container without = Chest(15, Stack("Stone", 1));
        Container otherDump = Chest(20, Stack("Wood", 1));
        Place<Sign>(21).m_text = "DUMP";
        // Every other chest holding Wood is excluded for its own reason: tombstone, in use, or
        // marked as a dump by the sign at 21. This one, 31 m away, is expected to be too far.
        Container tooFar = Chest(31, Stack("Wood", 1));

        OpenAndClose(dump, player);

        Assert.Equal("10x Wood", Contents(dump));
        Assert.All(new[] { grave, open, otherDump, tooFar }, c => Assert.Equal("1x Wood", Contents(c)));
        Assert.Equal("1x Stone", Contents(without));
    }

    [Fact]
    public void AKeywordSignWithinSignRadiusOrTheChestLabelMarksADumpChest()
    {
        Player player = Load();
        Container target = Chest(20, Stack("Wood", 1), Stack("Stone", 1));
        Container bySign = Chest(0, Stack("Wood", 1));
        // The sign is 1.5 m away and has padding and mixed case, yet it is still expected to mark
        // the chest.
        Place<Sign>(1.5f).m_text = " Dump ";
        Container byLabel = Chest(6, Stack("Wood", 1));
        byLabel.gameObject.AddComponent<ZNetView>().GetZDO().Set("MelteVia.chest_label", "dump");
        Container signTooFar = Chest(12, Stack("Stone", 1));
        // This sign is 3 m from the chest at 12, which the test expects to lie outside the sign
        // radius.
        Place<Sign>(15).m_text = "DUMP";
        Container otherText = Chest(-6, Stack("Stone", 1));
        // The sign is 1 m away, but its text is not the keyword itself.
        Place<Sign>(-5).m_text = "dumps";

        // Each dump's single Wood ends up in the chest at 20 m, making 3. The two chests that are
        // not dumps keep their Stone.
        foreach (Container c in new[] { bySign, byLabel, signTooFar, otherText }) OpenAndClose(c, player);

        Assert.Equal("3x Wood, 1x Stone", Contents(target));
        Assert.Equal("", Contents(bySign) + Contents(byLabel));
        Assert.All(new[] { signTooFar, otherText }, c => Assert.Equal("1x Stone", Contents(c)));
    }

    [Fact]
    public void TheDumpChestStaysShutForLockSecondsAfterClosing()
    {
        Player player = Load();
        Container dump = Dump(Stack("Wood", 1));
        OpenAndClose(dump, player);

        // Container.Interact in the stub always returns true, so a false result can only come from
        // the plug-in's lock.
        Assert.False(dump.Interact(player, false, false));
        Assert.Contains("[Center] Sorting...", Printed());
        Engine.Step(3f);
        Assert.True(dump.Interact(player, false, false));
    }

    [Fact]
    public void KeywordAnnouncementAndDebugLogComeFromTheCfg()
    {
        // The lowercase sign text "sortme" still matches the keyword SortMe.
        Player player = Load("signKeyword = SortMe\nannounceResults = false\ndebugLogging = true");
        Container dump = Chest(0, Stack("Wood", 2), Stack("Stone", 3));
        Place<Sign>(1).m_text = "sortme";
        // After the keyword changes, a DUMP sign no longer marks a dump, so this chest receives
        // the 2 Wood (4 becomes 6).
        Container oldKeyword = Chest(10, Stack("Wood", 4));
        Place<Sign>(11).m_text = "DUMP";
        Container target = Chest(20, Stack("Stone", 1));

        OpenAndClose(dump, player);

        Assert.Equal("6x Wood", Contents(oldKeyword));
        Assert.Equal("4x Stone", Contents(target));
        // Only log lines appear and no HUD line, because announceResults is false.
        Assert.Equal(new[]
        {
            "[Info   :Dump Chest Sort] Moved 2x Wood -> chest at (10, 0, 0)",
            "[Info   :Dump Chest Sort] Moved 3x Stone -> chest at (20, 0, 0)",
            "[Info   :Dump Chest Sort] Dump sort complete: 5 items, 2 chests",
            "",
        }, Printed());
    }

    [Fact]
    public void AClientLeavesTheDumpChestAsItIs()
    {
        Player player = Load();
        // This is set after loading, so the test expects the server check to happen when the sort
        // runs.
        ZNet.instance.m_isServer = false;
        Container dump = Dump(Stack("Wood", 2));
        Chest(5, Stack("Wood", 1));

        OpenAndClose(dump, player);

        Assert.Equal("2x Wood", Contents(dump));
        Assert.Contains("[Warning:Dump Chest Sort] Dump Chest Sort is singleplayer/host-only - skipping sort", Printed());
    }

    [Fact]
    public void UnloadingThePlugInRemovesTheLock()
    {
        Player player = Load();
        Container dump = Dump(Stack("Wood", 1));
        OpenAndClose(dump, player);

        // Destroying the plug-in's GameObject runs its OnDestroy. After that, the closed dump
        // chest is expected to open again without the lock message.
        Object.Destroy(Object.FindObjectsOfType<dump_chest_sort>()[0].gameObject);

        Assert.True(dump.Interact(player, false, false));
        Assert.DoesNotContain("[Center] Sorting...", Printed());
    }
}
