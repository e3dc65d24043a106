// The host's part, as the game and BepInEx do it.
using System;
using System.Linq;
using MelteVia;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        Player player = StartWorld();
        Container dump = Chest(0, Stack("Wood", 150), Stack("Stone", 30), Stack("Sword", 1, 1), Stack("Amber", 5));
        Place<Sign>(1).m_text = "dump";
        // Placed first, so the plug-in must find the nearest chest itself.
        Container far = Chest(12, Stack("Wood", 10), Stack("Stone", 20), Stack("Sword", 1, 1));
        // Room for 125 Wood: 25 on its partial stack and 2 empty slots.
        Container near = Chest(5, Stack("Wood", 30), Stack("Wood", 45), Stack("Resin", 10), Stack("Flint", 10), Stack("Tin", 10),
            Stack("Coal", 10));

        OpenAndClose(dump, player);
        // Still locked while it sorts.
        dump.Interact(player, false, false);

        Console.WriteLine($"dump chest: {Contents(dump)}");
        Console.WriteLine($"chest at 5 m: {Contents(near)}");
        Console.WriteLine($"chest at 12 m: {Contents(far)}");
    }

    // The host, the plug-in loaded as BepInEx loads it, and the local player.
    public static Player StartWorld()
    {
        new GameObject().AddComponent<ZNet>();
        new GameObject().AddComponent<dump_chest_sort>();
        return Place<Player>(0);
    }

    public static T Place<T>(float x) where T : Component, new()
    {
        T component = new GameObject().AddComponent<T>();
        component.transform.position = new Vector3(x, 0, 0);
        return component;
    }

    public static Container Chest(float x, params ItemDrop.ItemData[] items)
    {
        Container chest = Place<Container>(x);
        foreach (ItemDrop.ItemData item in items) chest.GetInventory().AddItem(item);
        return chest;
    }

    public static ItemDrop.ItemData Stack(string name, int count, int maxStack = 50) =>
        new ItemDrop.ItemData { m_shared = { m_name = name, m_maxStackSize = maxStack }, m_stack = count };

    // The player opens the chest, the inventory screen closes it a frame later, and frames run
    // past the plug-in's wait before it sorts.
    public static void OpenAndClose(Container chest, Player player)
    {
        chest.Interact(player, false, false);
        Engine.Step(0.1f);
        chest.SetInUse(false);
        for (int i = 0; i < 5; i++) Engine.Step(0.1f);
    }

    // Each item's total, e.g. "125x Wood, 1x Sword".
    public static string Contents(Container chest) =>
        string.Join(", ", chest.GetInventory().GetAllItems().GroupBy(i => i.m_shared.m_name)
            .Select(g => $"{g.Sum(i => i.m_stack)}x {g.Key}"));
}
