// The example host: plays the game's and the mod loader's part around the real mod, as a dedicated
// server or as a client, connected over loopback TCP. It loads the plugin, fills the vanilla prefabs,
// raises the vanilla-prefabs event, starts the game and runs the frame loop, taking console commands.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using Telnorex.ResourceWorkers;
using UnityEngine;

/// <summary>
/// Supplies only a host name for a ZNetPeer. On the server this is the platform id the client sent
/// in its hello frame; on the client it is the fixed text "server".
/// </summary>
internal sealed class PeerSocket : ISocket
{
    private readonly string _host;
    public PeerSocket(string host) { _host = host; }
    public string GetHostName() => _host;
}

/// <summary>One TCP connection; frames are a tag and its fields, read on a thread and handled in the frame loop.</summary>
internal sealed class Connection
{
    /// <summary>
    /// The reader is public because only the connection's reading thread (in Accept or Connect)
    /// reads frames from it; all writes go through Send.
    /// </summary>
    public readonly BinaryReader Reader;
    private readonly BinaryWriter _writer;
    /// <summary>
    /// Stays 0 until a hello frame sets it on the server. The server routes RPCs to the connection
    /// with the matching Uid, and ReadRpc takes 0 to mean "keep the sender written in the frame".
    /// </summary>
    public long Uid;
    public Connection(TcpClient client) { var s = client.GetStream(); Reader = new BinaryReader(s); _writer = new BinaryWriter(s); }
    public void Send(Action<BinaryWriter> write)
    {
        // The lock stops two threads from interleaving the fields of their frames on one stream.
        // An IOException on a closed stream is dropped here; the reading thread notices the loss
        // instead.
        lock (_writer) { try { write(_writer); _writer.Flush(); } catch (IOException) { } }
    }
}

internal static class Program
{
    /// <summary>
    /// Socket threads never touch game objects. They queue actions here, and Frame runs the actions
    /// on the main loop.
    /// </summary>
    private static readonly ConcurrentQueue<Action> Inbox = new ConcurrentQueue<Action>();
    /// <summary>
    /// Filled by the stdin thread. Frame runs at most one command per frame.
    /// </summary>
    private static readonly ConcurrentQueue<string> Commands = new ConcurrentQueue<string>();
    private static readonly List<Connection> Clients = new List<Connection>();
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static ResourceWorkersPlugin _plugin;
    private static Connection _server;
    private static bool _quit;
    /// <summary>
    /// Set by the "wait" command; no further command runs until Time.unscaledTime reaches this
    /// value.
    /// </summary>
    private static float _waitUntil;
    /// <summary>
    /// A snapshot of what the last OnGUI pass drew, printed by the "screen" command.
    /// </summary>
    private static List<string> _screen = new List<string>();

    private static int Main(string[] args)
    {
        // Invariant culture keeps float.Parse in commands and the config values sent over the wire
        // the same on every machine locale.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        // The server takes exactly three arguments and the client exactly four; anything else
        // prints usage and exits with code 2.
        bool server = args.Length == 3 && args[0] == "server";
        if (!server && !(args.Length == 4 && args[0] == "client"))
        {
            Console.WriteLine("usage: server <world> <port> | client <port> <player name> <platform id>");
            return 2;
        }
        // This must be set before the plugin component is created, because the BaseUnityPlugin
        // constructor reads ConfigPath. Each client's folder is named after its platform id, so
        // two clients keep separate .cfg files.
        Paths.ConfigPath = Path.GetFullPath(Path.Combine("run", server ? "server" : "client-" + args[3], "config"));
        var game = new GameObject("_GameMain");
        // ZNetScene and ObjectDB have to exist before CreateVanillaPrefabs, which registers
        // everything through their instances.
        var znet = game.AddComponent<ZNet>();
        game.AddComponent<ZNetScene>();
        game.AddComponent<ObjectDB>();
        CreateVanillaPrefabs();

        // The mod loader: a manager object with the plugin component, so Awake runs.
        _plugin = new GameObject("BepInEx_Manager").AddComponent<ResourceWorkersPlugin>();
        // Raised only after the plugin exists and the prefabs are filled, so any handler the
        // plugin registered finds Haldor, the items and the pieces.
        PrefabManager.RaiseVanillaPrefabsAvailable();

        // The id is drawn from 1 up to long.MaxValue - 1, so it is never 0, the value that ReadRpc
        // treats as "no connection peer".
        long uid = new System.Random().NextInt64(1, long.MaxValue);
        new ZDOMan(uid);
        var rpc = new ZRoutedRpc(uid);
        if (server)
        {
            znet.m_isServer = true; znet.m_isDedicated = true; znet.m_worldName = args[1];
            // Listens on loopback only. Port 0 lets the system pick a free port, which the next
            // line prints.
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[2]));
            listener.Start();
            Console.WriteLine("Server listening on port " + ((IPEndPoint)listener.LocalEndpoint).Port);
            // Accepts connections forever on a background thread; Accept gives each client its own
            // reading thread.
            new Thread(() => { while (true) Accept(listener.AcceptTcpClient()); }) { IsBackground = true }.Start();
            // Outgoing RPCs go to the client whose Uid equals the target; an unknown target is
            // dropped without a message.
            rpc.m_send = (target, method, pkg) => Clients.FirstOrDefault(c => c.Uid == target)?.Send(w => WriteRpc(w, uid, target, method, pkg));
        }
        else
        {
            // The local player must exist before Connect, because the hello frame carries its
            // position.
            var player = new GameObject("Player").AddComponent<Player>();
            player.m_playerName = args[2];
            Player.m_localPlayer = player;
            // A Haldor placed at (30, 0, 30) gives the hover and interact commands a trader to
            // find.
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Haldor")).transform.position = new Vector3(30, 0, 30);
            Connect(int.Parse(args[1]), uid, args[3], znet);
            // A client sends every RPC to the server, which handles it or forwards it in ReadRpc.
            rpc.m_send = (target, method, pkg) => _server.Send(w => WriteRpc(w, uid, target, method, pkg));
        }

        // Game.Start runs only after the network side is in place, invoked through Call like the
        // other lifecycle methods.
        Call(game.AddComponent<Game>(), "Start");
        // When stdin ends, no more commands arrive, but frames keep running until a quit.
        new Thread(() => { string line; while ((line = Console.ReadLine()) != null) Commands.Enqueue(line); }) { IsBackground = true }.Start();
        while (!_quit) Frame();
        return 0;
    }

    // ---------------- Vanilla prefabs ----------------

    private static GameObject _prefabRoot;

    private static GameObject Prefab(string name)
    {
        // All templates hang under one inactive root, created on first use, so they stay inactive
        // like game prefabs while their instances are separate objects.
        if (_prefabRoot == null) { _prefabRoot = new GameObject("_VanillaPrefabs"); _prefabRoot.SetActive(false); }
        var go = new GameObject(name);
        go.transform.SetParent(_prefabRoot.transform, false);
        return go;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        // Passing false keeps the child's local transform at its defaults rather than compensating
        // for the parent.
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    /// <summary>Blank placeholder art: a mesh and a material with an empty texture, named after the prefab.</summary>
    private static void Textured(GameObject go, string name)
    {
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Piece")) { name = name + "_mat", mainTexture = new Texture2D { name = name + "_tex" } };
    }

    private static void CreateVanillaPrefabs()
    {
        var haldor = Prefab("Haldor");
        haldor.AddComponent<Trader>().m_name = "Haldor";
        haldor.AddComponent<ZNetView>();
        var model = Child(haldor, "model");
        model.AddComponent<SkinnedMeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Creature")) { name = "haldor_mat", mainTexture = new Texture2D() };
        // Builds the chain model/Armature/R_Hand under Haldor.
        Child(Child(model, "Armature"), "R_Hand");
        ZNetScene.instance.AddPrefab(haldor);

        // The numbers are maximum stack sizes: 999 for coins, 50 for the materials and 1 for the
        // pickaxe.
        var items = new (string name, int stack)[] { ("Coins", 999), ("Wood", 50), ("CopperOre", 50), ("TinOre", 50), ("IronScrap", 50), ("SilverOre", 50), ("BlackMetalScrap", 50), ("PickaxeIron", 1) };
        foreach (var (name, stack) in items)
        {
            var item = Prefab(name);
            var drop = item.AddComponent<ItemDrop>();
            // The shared name is "$item_" plus the lowercased prefab name; for example,
            // "CopperOre" becomes "$item_copperore". The build command counts inventory items by
            // this name.
            drop.m_itemData.m_shared = new ItemDrop.SharedData { m_name = "$item_" + name.ToLowerInvariant(), m_maxStackSize = stack, m_icons = new[] { new Sprite { name = name + "_icon" } } };
            // Each item is registered twice, in ObjectDB for GetItemPrefab and in ZNetScene for
            // spawning by prefab.
            ObjectDB.instance.m_items.Add(item);
            ZNetScene.instance.AddPrefab(item);
        }
        // The loop gives items no visuals, so only the pickaxe receives a model child with
        // placeholder art, after the loop.
        Textured(Child(ObjectDB.instance.GetItemPrefab("PickaxeIron"), "model"), "PickaxeIron");

        foreach (var name in new[] { "wood_roof", "wood_beam_26", "piece_chest_treasure", "Tankard" })
        {
            var piece = Prefab(name);
            Textured(Child(piece, "New"), name);
            // The treasure chest alone also gets an inactive "Worn" variant next to its "New"
            // model.
            if (name == "piece_chest_treasure") { var worn = Child(piece, "Worn"); Textured(worn, name); worn.SetActive(false); }
            ZNetScene.instance.AddPrefab(piece);
        }
    }

    // ---------------- Network ----------------

    private static void WriteRpc(BinaryWriter w, long sender, long target, string method, ZPackage pkg)
    {
        var data = pkg.GetArray();
        // The frame is: tag, sender, target, method, byte count, then the bytes. ReadRpc reads the
        // fields in exactly this order.
        w.Write("rpc"); w.Write(sender); w.Write(target); w.Write(method); w.Write(data.Length); w.Write(data);
    }

    private static void WriteVector(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
    private static Vector3 ReadVector(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

    /// <summary>The server's admin-only config values, as the mod library sends them to each client.</summary>
    private static void WriteAdminConfig(BinaryWriter w)
    {
        // An entry counts only if one of its tags is a ConfigurationManagerAttributes with
        // IsAdminOnly true; null or false leaves it out.
        var entries = _plugin.Config.Entries.Where(e => e.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly == true)).ToList();
        // After the count come section, key and serialized value for each entry.
        w.Write("config"); w.Write(entries.Count);
        foreach (var e in entries) { w.Write(e.Definition.Section); w.Write(e.Definition.Key); w.Write(e.GetSerializedValue()); }
    }

    private static void ReadAdminConfig(BinaryReader r)
    {
        // The caller has already read the "config" tag. All triples are read on the socket thread,
        // but they are applied on the frame loop, where a section/key pair that matches no entry
        // is skipped.
        int count = r.ReadInt32();
        var values = Enumerable.Range(0, count).Select(_ => (r.ReadString(), r.ReadString(), r.ReadString())).ToList();
        Inbox.Enqueue(() =>
        {
            foreach (var (section, key, value) in values)
                _plugin.Config.Entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key)?.SetSerializedValue(value);
        });
    }

    /// <summary>
    /// Reads frames from one client on its own thread, handling the tags hello, pos, zdo and rpc.
    /// </summary>
    private static void Accept(TcpClient tcp)
    {
        var conn = new Connection(tcp);
        new Thread(() =>
        {
            ZNetPeer peer = null;
            try
            {
                while (true)
                {
                    string tag = conn.Reader.ReadString();
                    if (tag == "hello")
                    {
                        conn.Uid = conn.Reader.ReadInt64();
                        // The hello fields are uid, platform id and position. The peer is built
                        // here, but it joins ZNet's peer list and Clients only on the frame loop.
                        peer = new ZNetPeer { m_uid = conn.Uid, m_socket = new PeerSocket(conn.Reader.ReadString()), m_refPos = ReadVector(conn.Reader) };
                        Inbox.Enqueue(() =>
                        {
                            ZNet.instance.m_peers.Add(peer);
                            lock (Clients) Clients.Add(conn);
                            // The reply is "welcome", the server's id, then a full config frame.
                            // Connect reads it in that order during its handshake.
                            conn.Send(w => { w.Write("welcome"); w.Write(ZRoutedRpc.instance.m_id); WriteAdminConfig(w); });
                            Console.WriteLine("Peer connected: " + peer.m_socket.GetHostName() + " (" + peer.m_uid + ")");
                        });
                    }
                    else if (tag == "pos") { var pos = ReadVector(conn.Reader); Inbox.Enqueue(() => peer.m_refPos = pos); }
                    else if (tag == "zdo")
                    {
                        // The fields are user id, id, prefab, then position, matching what the
                        // build command sends.
                        var zdo = new ZDO(new ZDOID(conn.Reader.ReadInt64(), conn.Reader.ReadUInt32()), conn.Reader.ReadInt32(), ReadVector(conn.Reader));
                        Inbox.Enqueue(() => ZDOMan.instance.AddPeerZDO(zdo));
                    }
                    else if (tag == "rpc") ReadRpc(conn.Reader, conn.Uid);
                }
            }
            catch (Exception e) when (e is IOException || e is EndOfStreamException)
            {
                // When the stream closes, the peer and the connection are removed on the frame
                // loop, so RPCs stop routing to this client.
                Inbox.Enqueue(() => { ZNet.instance.m_peers.Remove(peer); lock (Clients) Clients.Remove(conn); Console.WriteLine("Peer disconnected: " + conn.Uid); });
            }
        }) { IsBackground = true }.Start();
    }

    /// <summary>The sender is the connection's peer on the server; a client takes it from the frame.</summary>
    private static void ReadRpc(BinaryReader r, long connectionPeer)
    {
        long sender = r.ReadInt64(), target = r.ReadInt64();
        string method = r.ReadString();
        var data = r.ReadBytes(r.ReadInt32());
        // On the server the connection's Uid replaces the sender written in the frame. A client
        // passes 0 and keeps the sender the server wrote.
        if (connectionPeer != 0) sender = connectionPeer;
        Inbox.Enqueue(() =>
        {
            // An RPC for this process is handled here; any other target is forwarded unchanged to
            // that client. For example, a call from client A to client B reaches B with sender A.
            if (target == ZRoutedRpc.instance.m_id) ZRoutedRpc.instance.HandleRoutedRPC(sender, method, new ZPackage(data));
            else lock (Clients) Clients.FirstOrDefault(c => c.Uid == target)?.Send(w => WriteRpc(w, sender, target, method, new ZPackage(data)));
        });
    }

    private static void Connect(int port, long uid, string platformId, ZNet znet)
    {
        // The handshake is synchronous on the main thread, before any reading thread starts, so
        // the welcome and the first config frame are read in order.
        var tcp = new TcpClient("localhost", port);
        _server = new Connection(tcp);
        _server.Send(w => { w.Write("hello"); w.Write(uid); w.Write(platformId); WriteVector(w, Player.m_localPlayer.transform.position); });
        if (_server.Reader.ReadString() != "welcome") throw new InvalidDataException("server did not welcome");
        znet.m_serverPeer = new ZNetPeer { m_uid = _server.Reader.ReadInt64(), m_socket = new PeerSocket("server") };
        znet.m_peers.Add(znet.m_serverPeer);
        // This discards the "config" tag that the server writes after its id.
        _server.Reader.ReadString();
        ReadAdminConfig(_server.Reader);
        Console.WriteLine("Connected to server " + znet.m_serverPeer.m_uid);
        // After the handshake, only rpc and config frames are expected; losing the server only
        // prints a line.
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    string tag = _server.Reader.ReadString();
                    if (tag == "rpc") ReadRpc(_server.Reader, 0);
                    else if (tag == "config") ReadAdminConfig(_server.Reader);
                }
            }
            catch (Exception e) when (e is IOException || e is EndOfStreamException) { Console.WriteLine("Disconnected from server."); }
        }) { IsBackground = true }.Start();
    }

    // ---------------- Frame loop ----------------

    private static void Call(object target, string method)
    {
        // Looks up a parameterless instance method, public or not. If none is found, nothing runs;
        // an exception inside it is printed and the frame continues.
        var m = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        try { m?.Invoke(target, null); }
        catch (TargetInvocationException e) { Console.WriteLine("Exception in " + target.GetType().Name + "." + method + ": " + e.InnerException); }
    }

    private static void Frame()
    {
        // Each frame runs in this order: the clock, queued network actions, at most one command,
        // Update, OnGUI, a screen snapshot, then a sleep of 20 ms (at most about 50 frames per
        // second).
        Time.unscaledTime = (float)Clock.Elapsed.TotalSeconds;
        while (Inbox.TryDequeue(out var action)) action();
        // For example, "wait 2" holds the next command for two seconds while frames keep running.
        if (Time.unscaledTime >= _waitUntil && Commands.TryDequeue(out var command)) Run(command.Trim());
        // After quit, no Update or OnGUI runs on objects that are being torn down.
        if (_quit) return;
        foreach (var mb in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>()) if (mb != null && mb.enabled) Call(mb, "Update");
        // Keys are cleared after Update, so an "esc" is seen by one Update pass only.
        Input.KeysDown.Clear();
        // The drawn list is cleared right before OnGUI, so the snapshot holds only this frame's
        // drawing.
        GUI.Drawn.Clear();
        foreach (var mb in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>()) if (mb != null && mb.enabled) Call(mb, "OnGUI");
        // A click still pending after OnGUI means no enabled button took it. It is reported and
        // then dropped.
        if (GUI.PendingClick != null) { Console.WriteLine("No enabled button: " + GUI.PendingClick); GUI.PendingClick = null; }
        _screen = GUI.Drawn.ToList();
        Thread.Sleep(20);
    }

    /// <summary>
    /// Returns the trader closest to the local player that passes the filter, or null if there is
    /// none. It needs a local player, so only the client can use it.
    /// </summary>
    private static Trader NearestTrader(Func<Trader, bool> filter = null) => UnityEngine.Object.FindObjectsOfType<Trader>()
        .Where(t => filter == null || filter(t))
        .OrderBy(t => Vector3.Distance(t.transform.position, Player.m_localPlayer.transform.position)).FirstOrDefault();

    private static void Run(string line)
    {
        string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return;
        Console.WriteLine("> " + line);
        var player = Player.m_localPlayer;
        // A dedicated server has no local player, so its console accepts only reload and quit.
        if (player == null && a[0] != "reload" && a[0] != "quit") { Console.WriteLine("Server console: reload, quit"); return; }
        switch (a[0])
        {
            case "spawn":
            {
                var prefab = ObjectDB.instance.GetItemPrefab(a.Length > 1 ? a[1] : "");
                if (prefab == null) { Console.WriteLine("Unknown item."); break; }
                var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                // The count defaults to 1.
                item.m_stack = a.Length > 2 ? int.Parse(a[2]) : 1;
                Console.WriteLine(player.GetInventory().AddItem(item) ? "Spawned " + item.m_stack + " " + a[1] : "Inventory full.");
                player.AddKnownItem(item);
                break;
            }
            case "build":
            {
                var piece = PieceManager.Instance.GetPiece(ResourceWorkersPlugin.NpcPrefabName);
                var inv = player.GetInventory();
                if (piece == null) { Console.WriteLine("No such piece."); break; }
                // A requirement counts as missing when its item prefab was not found or the
                // inventory holds less than its amount. Nothing is removed until every requirement
                // passes.
                var missing = piece.Piece.m_resources.Where(r => r.m_resItem == null || inv.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount).ToList();
                if (missing.Count > 0) { Console.WriteLine("Missing requirements: " + string.Join(", ", missing.Select(r => r.m_amount + " " + r.m_resItem?.name))); break; }
                foreach (var r in piece.Piece.m_resources) inv.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
                var stand = UnityEngine.Object.Instantiate(piece.PiecePrefab);
                var pos = player.transform.position + new Vector3(0, 0, 2);
                stand.transform.position = pos;
                var zdo = stand.GetComponent<ZNetView>().GetZDO();
                zdo.SetPosition(pos);
                // The new object's ZDO is sent to the server so the server knows of it; there it
                // becomes a peer ZDO.
                _server.Send(w => { w.Write("zdo"); w.Write(zdo.m_uid.UserID); w.Write(zdo.m_uid.ID); w.Write(zdo.GetPrefab()); WriteVector(w, pos); });
                Console.WriteLine("Built " + piece.Piece.m_name + " at " + pos);
                break;
            }
            case "hover":
            {
                var trader = NearestTrader();
                // Newlines are replaced so the hover text prints on one line.
                Console.WriteLine(trader == null ? "Nothing to hover." : "Hover: " + trader.GetHoverText().Replace("\n", " "));
                break;
            }
            case "interact":
            {
                var trader = NearestTrader();
                Console.WriteLine("Interact: " + (trader != null && trader.Interact(player, false, false)));
                break;
            }
            case "screen":
                Console.WriteLine("--- screen: cursor " + (Cursor.visible ? "visible" : "hidden") + ", lock " + Cursor.lockState + ", input " + (GUIManager.InputBlocked ? "blocked" : "free"));
                foreach (var drawn in _screen) Console.WriteLine(drawn);
                Console.WriteLine("--- end");
                break;
            // Everything after the first space becomes the button label. For example, "click Start
            // job" queues "Start job" for the next OnGUI pass.
            case "click": GUI.PendingClick = line.Substring(line.IndexOf(' ') + 1).Trim(); break;
            case "esc": Input.KeysDown.Add(KeyCode.Escape); break;
            case "look":
            {
                // Looks for the nearest trader whose object name begins with the mod's stand
                // prefab name, so Haldor is skipped.
                var stand = NearestTrader(t => t.name.StartsWith(ResourceWorkersPlugin.NpcPrefabName));
                if (stand == null) Console.WriteLine("No stand.");
                else Print(stand.transform, 0);
                Console.WriteLine("--- end");
                break;
            }
            case "move":
                // Only x and z are set, with y fixed at 0. The pos frame keeps the server's
                // reference position for this peer in step.
                player.transform.position = new Vector3(float.Parse(a[1]), 0, float.Parse(a[2]));
                _server.Send(w => { w.Write("pos"); WriteVector(w, player.transform.position); });
                break;
            case "inv":
                foreach (var item in player.GetInventory().GetAllItems()) Console.WriteLine("inv " + item.m_shared.m_name + " x" + item.m_stack);
                Console.WriteLine("--- end");
                break;
            case "wait": _waitUntil = Time.unscaledTime + float.Parse(a[1]); break;
            case "reload":
                // Re-reads the file, then pushes the admin-only values to each connected client.
                _plugin.Config.Reload();
                lock (Clients) foreach (var c in Clients) c.Send(WriteAdminConfig);
                Console.WriteLine("Config reloaded.");
                break;
            case "quit":
                UnityEngine.Object.Destroy(_plugin.gameObject);
                // After the plugin object is destroyed, this counts the methods that still have a
                // patch owner.
                Console.WriteLine("Unloaded; patched methods left: " + Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Count > 0));
                _quit = true;
                break;
            default: Console.WriteLine("Unknown command."); break;
        }
    }

    private static void Print(Transform node, int depth)
    {
        // Each depth level indents two spaces.
        string line = new string(' ', depth * 2) + node.name + " " + node.localPosition + (node.gameObject.activeSelf ? "" : " inactive");
        // Lists only the renderers on this node itself, including disabled ones; child renderers
        // are printed by the recursive call.
        foreach (var r in node.GetComponentsInChildren<Renderer>(true).Where(r => r.transform == node))
            line += " [" + r.GetType().Name + " " + (r.enabled ? "shown" : "hidden") + " " + r.sharedMaterial?.name + " " + r.sharedMaterial?.color + "]";
        Console.WriteLine(line);
        foreach (Transform child in node) Print(child, depth + 1);
    }
}
