// Stand-in for the game's own classes that the plug-in uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour
{
    public int m_width = 4;
    public int m_height = 2;
    private Inventory m_inventory;
    private bool m_inUse;

    public Inventory GetInventory() => m_inventory ??= new Inventory(m_width, m_height);

    public bool IsInUse() => m_inUse;

    public void SetInUse(bool inUse) { m_inUse = inUse; }

    // Not inlined, so that a patch on it holds wherever it is called.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        SetInUse(true);
        return true;
    }
}

// Width x height slots, one stack a slot.
public class Inventory
{
    private readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    public Inventory(int width, int height) { m_width = width; m_height = height; }

    public List<ItemDrop.ItemData> GetAllItems() => m_items;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;

    // Tops up the stacks of the same item, then fills empty slots; adds nothing unless all of it fits.
    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = item.m_shared.m_maxStackSize, left = item.m_stack;
        List<ItemDrop.ItemData> same = m_items.FindAll(i => i.m_shared.m_name == item.m_shared.m_name);
        if (same.Sum(i => Math.Max(0, max - i.m_stack)) + (m_width * m_height - m_items.Count) * max < left) return false;
        foreach (ItemDrop.ItemData stack in same)
        {
            int add = Math.Min(left, Math.Max(0, max - stack.m_stack));
            stack.m_stack += add;
            left -= add;
        }
        for (; left > 0; left -= max)
        {
            ItemDrop.ItemData stack = item.Clone();
            stack.m_stack = Math.Min(left, max);
            m_items.Add(stack);
        }
        return true;
    }

    public void RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_items.Remove(item);
    }
}

public class ItemDrop
{
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;

        // The copy shares m_shared, as every stack of one item does.
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public class SharedData
    {
        public string m_name = "";
        public int m_maxStackSize = 1;
    }
}

public class Humanoid : MonoBehaviour { }

public class Player : Humanoid
{
    public static Player m_localPlayer;

    private void Awake() { m_localPlayer = this; }

    // Printed where the HUD would show it.
    public void Message(MessageHud.MessageType type, string msg) { Console.WriteLine($"[{type}] {msg}"); }
}

public class MessageHud { public enum MessageType { Center } }

public class Sign : MonoBehaviour
{
    public string m_text = "";

    public string GetText() => m_text;
}

public class TombStone : MonoBehaviour { }

public class ZNetView : MonoBehaviour
{
    private readonly ZDO m_zdo = new ZDO();

    public ZDO GetZDO() => m_zdo;
}

public class ZDO
{
    private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();

    public string GetString(string name, string defaultValue) => m_strings.TryGetValue(name, out string v) ? v : defaultValue;
    public void Set(string name, string value) { m_strings[name] = value; }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    // False where the world is joined as a client.
    public bool m_isServer = true;

    private void Awake() { instance = this; }

    public bool IsServer() => m_isServer;
}
