// Stand-in for the game's own types that the mod calls, which cannot be had here: characters and
// their inventory, item prefabs, the game object, pieces, traders, and the network layer (ZNet peers,
// routed RPCs carrying ZPackages, networked objects as ZDOs). The transport between processes is the
// host's: it hands outgoing routed RPCs on through ZRoutedRpc.m_send and delivers incoming ones to
// HandleRoutedRPC.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash of the name that is the same in every process (FNV-1a).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public class Character : MonoBehaviour { }

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory(8, 4);
    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public string m_playerName = "";
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    public string GetPlayerName() => m_playerName;
    /// <summary>The game calls this when an item is picked up: the item becomes a known material.</summary>
    public void AddKnownItem(ItemDrop.ItemData item) => m_knownMaterial.Add(item.m_shared.m_name);
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_slots;
    public Inventory(int width, int height) { m_slots = width * height; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            if (amount <= 0) break;
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
    }

    /// <summary>Room left in stacks of the same item plus the free slots, each a full stack.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack < 0) stack = item.m_stack;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int room = m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name).Sum(i => Math.Max(0, max - i.m_stack));
        room += (m_slots - m_inventory.Count) * max;
        return room >= stack;
    }

    /// <summary>Tops up stacks of the same item first, then takes free slots; refuses what does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int max = Math.Max(1, item.m_shared.m_maxStackSize), left = item.m_stack;
        foreach (var stack in m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name))
        {
            int moved = Math.Min(left, max - stack.m_stack);
            if (moved > 0) { stack.m_stack += moved; left -= moved; }
        }
        while (left > 0)
        {
            var slot = item.Clone();
            slot.m_stack = Math.Min(left, max);
            m_inventory.Add(slot);
            left -= slot.m_stack;
        }
        return true;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public int m_stack = 1;
        public SharedData m_shared = new SharedData();
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
    }

    public class SharedData
    {
        public string m_name = "";
        public int m_maxStackSize = 1;
        public Sprite[] m_icons = new Sprite[0];
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    private void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
}

public class Game : MonoBehaviour
{
    public static Game instance;
    private void Awake() => instance = this;

    /// <summary>The game sets up its world here; the host has done that already, so the stand-in only logs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => Console.WriteLine("Game started.");
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_canBeRemoved = true;
    public Requirement[] m_resources = new Requirement[0];

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

public class Trader : MonoBehaviour
{
    public string m_name = "";
    /// <summary>The vanilla trader opens its store; the stand-in's store is a line on the console.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        Console.WriteLine("Store opened: " + m_name);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + "\n[E] Handeln";
}

public interface ISocket { string GetHostName(); }

public class ZNetPeer
{
    public long m_uid;
    public ISocket m_socket;
    public Vector3 m_refPos;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer;
    public bool m_isDedicated;
    public string m_worldName = "";
    public ZNetPeer m_serverPeer;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private void Awake() => instance = this;
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public string GetWorldName() => m_worldName;
    public ZNetPeer GetServerPeer() => m_serverPeer;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public readonly long m_id;
    /// <summary>The host's transport: target peer, method name, package.</summary>
    public Action<long, string, ZPackage> m_send;
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    public ZRoutedRpc(long id) { m_id = id; instance = this; }

    public void Register<T>(string name, Action<long, T> f) where T : ZPackage => m_functions[name] = (sender, pkg) => f(sender, (T)pkg);

    /// <summary>Only ZPackage parameters are carried, as the mod sends nothing else.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var pkg = (ZPackage)parameters[0];
        if (targetPeerID == m_id) HandleRoutedRPC(m_id, methodName, new ZPackage(pkg.GetArray()));
        else m_send?.Invoke(targetPeerID, methodName, pkg);
    }

    public void HandleRoutedRPC(long sender, string methodName, ZPackage pkg)
    {
        if (m_functions.TryGetValue(methodName, out var f)) f(sender, pkg);
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_stream.Write(data, 0, data.Length); m_stream.Position = 0; }

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public void Write(string value) => m_writer.Write(value);
    public void Write(int value) => m_writer.Write(value);
    public void Write(long value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(ZDOID value) { m_writer.Write(value.UserID); m_writer.Write(value.ID); }
    public string ReadString() => m_reader.ReadString();
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public bool ReadBool() => m_reader.ReadBoolean();
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
}

public readonly record struct ZDOID(long UserID, uint ID)
{
    public static readonly ZDOID None = new ZDOID(0, 0);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public ZDOID m_uid;
    private readonly int m_prefab;
    private Vector3 m_position;
    public ZDO(ZDOID uid, int prefab, Vector3 position) { m_uid = uid; m_prefab = prefab; m_position = position; }
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), prefabHash, position);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    /// <summary>Takes in a ZDO that another peer created, as the game's ZDO sync does.</summary>
    public void AddPeerZDO(ZDO zdo) => m_objectsByID[zdo.m_uid] = zdo;

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    /// <summary>A live networked object gets its ZDO, keyed by the prefab's name.</summary>
    private void Awake()
    {
        if (ZDOMan.instance != null)
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, gameObject.name.Replace("(Clone)", "").GetStableHashCode());
    }

    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private void Awake() => instance = this;
    public void AddPrefab(GameObject prefab) => m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) ? prefab : null;
}
