/*
 * Moves the stackable contents of a keyword-marked chest into nearby chests that already hold the
 * same item once the player closes it. A Harmony patch on Container.Interact records the opened
 * chest in shared static fields. Update polls that chest each frame and, after seeing it in use
 * and then not in use, passes it to OnContainerClosed. That method checks host status and the
 * marking, stores a lock deadline and starts a coroutine that moves the items. While the deadline
 * lasts, the patch refuses interaction and FindTargetChests skips the chest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MelteVia
{
    /// <summary>
    /// A chest is a dump chest if its label matches the keyword (default "DUMP") or a sign
    /// with the keyword is placed near it. When a player closes it, stackable items in the
    /// dump chest move into OTHER chests nearby that already contain that item.
    /// Other dump chests and items no other chest holds are left alone.
    /// The chest stays locked (can't be re-opened) for a few seconds while it sorts.
    /// Singleplayer / host only: the player closes the chest, the host's game does the work.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInProcess("valheim.exe")]
    public class dump_chest_sort : BaseUnityPlugin
    {
        public const string ModGuid = "MelteVia.dump_chest_sort";
        public const string ModName = "Dump Chest Sort";
        public const string ModVersion = "0.2.0";

        internal static ManualLogSource Log;
        internal static dump_chest_sort Instance;

        private static ConfigEntry<string> p_keyword;
        private static ConfigEntry<float> p_lockSeconds;
        private static ConfigEntry<float> p_chestRadius;
        private static ConfigEntry<float> p_signRadius;
        private static ConfigEntry<bool> p_announce;
        private static ConfigEntry<bool> p_debug;

        // When a chest is opened, watch it and act the moment it closes.
        private static Container s_watched;
        /// <summary>
        /// Set only once Update has actually seen the watched chest in use, so a chest not yet
        /// reported in use on the frame after Interact is not taken as already closed.
        /// </summary>
        private static bool s_sawOpen;

        private readonly Harmony _harmony = new Harmony(ModGuid);

        private void Awake()
        {
            Log = Logger;
            Instance = this;
            p_keyword = Config.Bind("00-General", "signKeyword", "DUMP",
                "A sign with exactly this text (case-insensitive) on/next to a chest marks it as a dump chest");
            p_lockSeconds = Config.Bind("00-General", "lockSeconds", 3f,
                new ConfigDescription("Chest stays locked this many seconds after closing while it sorts",
                    new AcceptableValueRange<float>(0f, 30f)));
            p_chestRadius = Config.Bind("00-General", "chestRadius", 30f,
                new ConfigDescription("How far away (meters) target chests may be",
                    new AcceptableValueRange<float>(1f, 100f)));
            p_signRadius = Config.Bind("00-General", "signRadius", 2f,
                new ConfigDescription("How close (meters) a DUMP sign must be to its chest",
                    new AcceptableValueRange<float>(0.5f, 10f)));
            p_announce = Config.Bind("00-General", "announceResults", true,
                "Show an on-screen message with how many items were sorted");
            p_debug = Config.Bind("00-General", "debugLogging", false, "Log per-item transfer decisions");
            try
            {
                _harmony.PatchAll();
            }
            catch (Exception e)
            {
                Log.LogError($"Harmony patching failed - {ModName} is inactive:\n{e}");
            }
        }

        private void OnDestroy() { _harmony.UnpatchSelf(); }

        /// <summary>
        /// Clearing both watch fields before calling OnContainerClosed makes each open-and-close
        /// cycle trigger at most one sort. A later Interact postfix replaces whatever chest is
        /// still being watched.
        /// </summary>
        private void Update()
        {
            if (s_watched == null) return;
            if (s_watched.IsInUse())
            {
                s_sawOpen = true;
            }
            else if (s_sawOpen)
            {
                Container c = s_watched;
                s_watched = null;
                s_sawOpen = false;
                OnContainerClosed(c);
            }
        }

        private static void OnContainerClosed(Container container)
        {
            if (container == null || container.GetInventory() == null) return;
            // When no ZNet instance exists, the check is skipped and sorting goes ahead; only a
            // running instance that is not the server stops it here.
            if (ZNet.instance != null && !ZNet.instance.IsServer())
            {
                Log.LogWarning("Dump Chest Sort is singleplayer/host-only - skipping sort");
                return;
            }
            if (!HasDumpSign(container)) return;
            // An empty chest gets neither a lock nor a coroutine.
            if (container.GetInventory().GetAllItems().Count == 0) return;
            // The deadline is in game time: with lockSeconds 3 at Time.time 120, IsLocked reports
            // true until Time.time reaches 123. A lockSeconds of 0 gives no lock, since Time.time
            // < until is false at once.
            s_locked[container] = Time.time + p_lockSeconds.Value;
            Instance.StartCoroutine(Instance.SortRoutine(container));
        }

        // A dump chest stays locked briefly after closing so its items can't be moved (taken)
        // while it's sorting.
        private static readonly Dictionary<Container, float> s_locked = new Dictionary<Container, float>();

        /// <summary>
        /// Expired entries are removed lazily on the first query after their deadline. A null
        /// container counts as unlocked.
        /// </summary>
        private static bool IsLocked(Container c)
        {
            if (c != null && s_locked.TryGetValue(c, out float until))
            {
                if (Time.time < until) return true;
                s_locked.Remove(c);
            }
            return false;
        }

        [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
        private static class Container_Interact_Patch
        {
            /// <summary>
            /// Returning false skips the game's own Interact, and __result is set to false for the
            /// caller. The message appears only when the interacting character is a Player.
            /// </summary>
            private static bool Prefix(Container __instance, Humanoid character, ref bool __result)
            {
                if (IsLocked(__instance))
                {
                    __result = false;
                    (character as Player)?.Message(MessageHud.MessageType.Center, "Sorting...");
                    return false;
                }
                return true;
            }
            /// <summary>
            /// Harmony runs postfixes even when a prefix skipped the original, so this lock check
            /// keeps a refused chest from being watched. Otherwise watching restarts on this chest
            /// with s_sawOpen cleared.
            /// </summary>
            private static void Postfix(Container __instance)
            {
                if (!IsLocked(__instance))
                {
                    s_watched = __instance;
                    s_sawOpen = false;
                }
            }
        }

        private static bool HasDumpSign(Container container)
        {
            // Both the stored label and sign texts are trimmed and compared ignoring case, so a
            // sign reading " dump " matches a keyword of "DUMP".
            string keyword = p_keyword.Value.Trim();
            ZNetView view = container.GetComponent<ZNetView>();
            if (view != null && view.GetZDO() != null)
            {
                // The label on the chest's ZDO is tried first, and only when it does not match is
                // the scene scanned for signs.
                string own = view.GetZDO().GetString("MelteVia.chest_label", "");
                if (string.Equals(own.Trim(), keyword, StringComparison.OrdinalIgnoreCase)) return true;
            }

            Vector3 pos = container.transform.position;
            // Every loaded Sign is scanned on each call. Distance is measured in 3D between the
            // transforms, so height difference counts against signRadius.
            foreach (Sign sign in FindObjectsOfType<Sign>())
            {
                if (Vector3.Distance(sign.transform.position, pos) > p_signRadius.Value) continue;
                string text = sign.GetText();
                if (!string.IsNullOrEmpty(text) &&
                    string.Equals(text.Trim(), keyword, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private IEnumerator SortRoutine(Container dump)
        {
            // After the delay the chest is checked again, since it may have been destroyed during
            // the wait.
            yield return new WaitForSeconds(0.25f);
            if (dump == null || dump.GetInventory() == null) yield break;

            int moved = 0;
            HashSet<Container> touched = new HashSet<Container>();
            List<Container> targets = FindTargetChests(dump);
            Inventory src = dump.GetInventory();

            // The loop walks a copy because RemoveItem changes the source inventory. Each item is
            // offered to the targets nearest first until its stack runs out.
            foreach (ItemDrop.ItemData item in src.GetAllItems().ToList())
            {
                // Items whose max stack is 1 are never moved.
                if (item == null || item.m_shared.m_maxStackSize <= 1) continue;
                string name = item.m_shared.m_name;
                foreach (Container chest in targets)
                {
                    if (item.m_stack <= 0) break;
                    Inventory inv = chest.GetInventory();
                    // A target takes this item only if it already holds something with the same
                    // shared name.
                    if (!inv.GetAllItems().Any(i => i.m_shared.m_name == name)) continue;
                    int space = CapacityFor(inv, item);
                    // The amount moved is the smaller of the current stack and the room
                    // CapacityFor reports. With 50 in the stack and room for 30, 30 go to this
                    // chest and the rest is offered to the next one.
                    int qty = Mathf.Min(item.m_stack, space);
                    if (qty <= 0) continue;
                    ItemDrop.ItemData clone = item.Clone();
                    clone.m_stack = qty;
                    // The source is reduced only when AddItem reports success, so a refused add
                    // leaves the dump chest unchanged for this target.
                    if (inv.AddItem(clone))
                    {
                        src.RemoveItem(item, qty);
                        moved += qty;
                        touched.Add(chest);
                        if (p_debug.Value) Log.LogInfo($"Moved {qty}x {name} -> chest at {chest.transform.position}");
                    }
                }
            }

            // touched is a set, so a chest that received several item types counts once in the
            // message shown to the local player.
            if (moved > 0 && p_announce.Value)
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, $"Sorted {moved} items into {touched.Count} chests");
            if (p_debug.Value) Log.LogInfo($"Dump sort complete: {moved} items, {touched.Count} chests");
        }

        /// <summary>
        /// Candidates exclude the dump chest itself, chests in use or locked, tombstones, chests
        /// beyond chestRadius and other marked chests, each of which costs a full sign scan.
        /// Sorting them nearest first sets the fill order in SortRoutine.
        /// </summary>
        private static List<Container> FindTargetChests(Container dump)
        {
            Vector3 pos = dump.transform.position;
            float radius = p_chestRadius.Value;
            return FindObjectsOfType<Container>()
                .Where(c => c != null && c != dump && c.GetInventory() != null && !c.IsInUse()
                            && !IsLocked(c) // never move items into a chest that's being sorted
                            && c.GetComponent<TombStone>() == null
                            && Vector3.Distance(c.transform.position, pos) <= radius
                            && !HasDumpSign(c))
                .OrderBy(c => Vector3.Distance(c.transform.position, pos))
                .ToList();
        }

        /// <summary>
        /// Free room is the unfilled space in existing same-name stacks plus each empty slot at a
        /// full stack. For example, a 4x2 inventory holding 5 items, two of them this item at 40 of
        /// 50, gives 10+10 plus 3 slots times 50, which is 170. The moving item's maxStack is
        /// applied to the existing stacks.
        /// </summary>
        private static int CapacityFor(Inventory inv, ItemDrop.ItemData item)
        {
            string name = item.m_shared.m_name;
            int maxStack = item.m_shared.m_maxStackSize;
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            int partialRoom = items.Where(i => i.m_shared.m_name == name)
                .Sum(i => Mathf.Max(0, maxStack - i.m_stack));
            int emptySlots = inv.GetWidth() * inv.GetHeight() - items.Count;
            return partialRoom + emptySlots * maxStack;
        }
    }
}
