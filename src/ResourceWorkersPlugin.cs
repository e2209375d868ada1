/*
 * Runs a buildable ore market stand with a worker NPC, for both the client and the server of a
 * BepInEx/Jotunn mod. Harmony patches route interaction with the cloned trader prefab into an
 * IMGUI window. The client takes the payment from the inventory, saves it as a pending payment on
 * disk and sends a start request over a routed RPC. The server checks the request, adds a timed
 * job to a per-world JSON file and answers with status. A finished job is claimed with a server
 * receipt id, which the client records before it acknowledges. Per-character receipt and pending
 * files let retries repeat without paying or rewarding twice.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using UnityEngine;

namespace Telnorex.ResourceWorkers
{
    /// <summary>
    /// Jotunn is declared a dependency so its PrefabManager and PieceManager exist before Awake
    /// subscribes to them. One instance is published through the static _instance, which the static
    /// Harmony patch classes and static helpers use to reach it.
    /// </summary>
    [BepInPlugin(Guid, "Telnorex ResourceWorkers", Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public sealed class ResourceWorkersPlugin : BaseUnityPlugin
    {
        public const string Guid = "de.telnorex.valheim.resourceworkers";
        public const string Version = "1.0.2";
        public const string NpcPrefabName = "TelnorexOreWorker";
        /// <summary>
        /// Every RPC name is this prefix plus a suffix, in RegisterRpcs and in
        /// SendToServer/SendToPeer alike. Client and server must run the same prefix or no handler
        /// matches.
        /// </summary>
        private const string RpcPrefix = "TelnorexRW_v1_";
        /// <summary>
        /// Build cost of the stand piece in Coins. It is used as the hammer requirement and in the
        /// registration log line.
        /// </summary>
        private const int WorkerCoinCost = 500;
        /// <summary>
        /// Seven pipe-separated fields in the order BuildConfiguredOfferBook parses: id, display
        /// name, reward prefab, payment prefab, cost, reward amount, seconds. The copper line costs
        /// 50 Coins and yields 20 CopperOre after 600 s (10 minutes). These five lines fill config
        /// slots 01 to 05; slots 06 to 10 default to empty.
        /// </summary>
        internal static readonly string[] DefaultOfferLines = { "copper|Kupfererz|CopperOre|Coins|50|20|600", "tin|Zinnerz|TinOre|Coins|50|20|600", "iron|Eisenschrott|IronScrap|Coins|100|20|1200", "silver|Silbererz|SilverOre|Coins|150|20|1800", "blackmetal|Schwarzmetallschrott|BlackMetalScrap|Coins|200|20|2400" };

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this instance. The
        /// patches check it for null before they forward calls.
        /// </summary>
        private static ResourceWorkersPlugin _instance;
        /// <summary>
        /// Remembers which ZRoutedRpc object already holds the handlers. A new session creates a
        /// new ZRoutedRpc, the reference then differs, and RegisterRpcs registers again.
        /// </summary>
        private static ZRoutedRpc _registeredRpc;
        private Harmony _harmony;
        private string _dataFolder;
        /// <summary>
        /// Sanitized world name, set by EnsureServerData and used in the jobs-/offers- file names.
        /// RefreshAdminOffers does nothing while it is null.
        /// </summary>
        private string _worldKey;

        /// <summary>
        /// Server-only state, loaded lazily by EnsureServerData. It stays null on a client that
        /// never hosts and after a failed load of the jobs file.
        /// </summary>
        private WorkerSave _serverSave;
        private OfferBook _serverOffers;
        private bool _windowOpen;
        /// <summary>
        /// Size in unscaled GUI units; OnGUI applies the admin scale through GUI.matrix. OpenWindow
        /// recenters the position each time.
        /// </summary>
        private Rect _windowRect = new Rect(0, 0, 790, 610);
        private Trader _openTrader;
        /// <summary>
        /// Index into _shownOffers, not an offer id. DrawWindow resets it to 0 when a smaller offer
        /// list arrives.
        /// </summary>
        private int _selectedOffer;

        /// <summary>
        /// Page of the offer list, with seven rows per page.
        /// </summary>
        private int _offerPage;
        private string _notice = "";
        private readonly List<ConfigEntry<string>> _adminOfferSlots = new List<ConfigEntry<string>>();
        /// <summary>
        /// The stand whose worker model is animated. It differs from _openTrader, which CloseWindow
        /// clears, so a departure started when a job is accepted keeps running after the window
        /// closes.
        /// </summary>
        private Trader _activeStand;

        /// <summary>
        /// The timers below compare against Time.unscaledTime, so they keep running while the game
        /// is paused or time-scaled.
        /// </summary>
        private float _nextStatusRequest;
        private float _nextStatusDiagnostic;
        private bool _hasReceivedStatus;
        private float _nextPendingRetry;
        private bool _initialJobSync = true;
        private List<OreOffer> _shownOffers = new List<OreOffer>();
        private JobRecord _shownJob;
        /// <summary>
        /// With the next field this forms a clock offset: estimated server time =
        /// _serverClockAtResponse + (local UTC seconds now − _localClockAtResponse). If the server
        /// reported 1000 while the local clock read 995, then 30 s later the local clock reads 1025
        /// and the estimate is 1030.
        /// </summary>
        private long _serverClockAtResponse;
        private long _localClockAtResponse;
        /// <summary>
        /// Payment already taken from the inventory but not yet confirmed by the server. It is
        /// mirrored to payment-&lt;character&gt;.json so a restart can still retry or refund it.
        /// </summary>
        private PendingPayment _pending;
        /// <summary>
        /// Receipt ids already paid out plus job ids already announced, for the current character
        /// only. LoadLocalDataIfNecessary swaps it when the player name changes.
        /// </summary>
        private ReceiptBook _receipts;
        private string _localCharacterKey;
        /// <summary>
        /// Cursor lock and visibility taken in OpenWindow and restored in CloseWindow.
        /// </summary>
        private CursorLockMode _previousLock;
        private bool _previousCursor;
        private bool _blockedGuiInput;
        private string _hudMessage = "";
        /// <summary>
        /// Static so the hammer piece is added to PieceManager at most once per process, even if
        /// the vanilla-prefab callback runs again.
        /// </summary>
        private static bool _pieceAdded;
        private static readonly Color Gold = new Color(0.96f, 0.75f, 0.39f, 1f);
        private static readonly Color Parchment = new Color(0.91f, 0.83f, 0.66f, 1f);
        private static readonly Color Wood = new Color(0.20f, 0.105f, 0.055f, 1f);
        private static readonly Color WoodLight = new Color(0.32f, 0.185f, 0.095f, 1f);

        [HarmonyPatch(typeof(Trader), "Interact")]
        private static class TraderInteractPatch
        {
            /// <summary>
            /// A false return skips the original Interact for worker traders only; other traders
            /// return true and keep vanilla behaviour. Holding the key, or a character other than
            /// the local player, reports not handled. Otherwise the window opens on this client and
            /// the interaction reports success.
            /// </summary>
            private static bool Prefix(Trader __instance, Humanoid character, bool hold, ref bool __result)
            {
                if (!IsWorker(__instance)) return true;
                __result = false;
                if (hold || _instance == null || character != Player.m_localPlayer) return false;
                _instance.OpenWindow(__instance);
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Trader), "GetHoverText")]
        private static class TraderHoverPatch
        {
            /// <summary>
            /// Replaces the hover text for worker traders and skips the original method; every
            /// other trader keeps its vanilla text.
            /// </summary>
            private static bool Prefix(Trader __instance, ref string __result)
            {
                if (!IsWorker(__instance)) return true;
                __result = "Telnorex Bergarbeiter" + "\n[E] Auftraege anzeigen";
                return false;
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class GameStartPatch
        {
            /// <summary>
            /// Registers handlers as soon as a game starts. Update calls RegisterRpcs too, and the
            /// _registeredRpc guard keeps the double call from registering twice.
            /// </summary>
            private static void Postfix()
            {
                if (_instance != null) _instance.RegisterRpcs();
            }
        }

        // ---------------- Lifecycle ----------------

        private ConfigEntry<float> _adminWindowScale;
        private ConfigEntry<float> _noticeDuration;
        private ConfigEntry<float> _noticeX;
        private ConfigEntry<float> _noticeY;
        private ConfigEntry<float> _noticeScale;
        private ConfigEntry<bool> _noticePreview;
        /// <summary>
        /// Completion message held back while the return walk plays; UpdateTravel shows it when the
        /// worker arrives home.
        /// </summary>
        private string _returnNoticePending;

        private Transform _travelVisual;
        private Vector3 _travelHomeOffset;
        private Quaternion _travelHomeRotation;
        private Renderer[] _travelRenderers;
        /// <summary>
        /// 0 = at home and idle, 1 = walking out, 2 = away and hidden, 3 = walking back. Only
        /// UpdateTravel moves between 1→2 and 3→0.
        /// </summary>
        private int _travelState;
        private float _travelStarted;
        /// <summary>
        /// One walk leg lasts 2.8 s and covers 11 units along the stand's local forward axis.
        /// </summary>
        private const float TravelDuration = 2.8f;
        private const float TravelDistance = 11f;
        private float _nextBackgroundStatus;
        /// <summary>
        /// Request id from the last status. ReceiveStatus uses it to tell a new job (play the
        /// departure) from one already known (jump straight to away).
        /// </summary>
        private string _trackedJobId;
        private bool _trackedJobReady;
        private float _hudUntil;

        /// <summary>
        /// The window scale and all ten offer slots carry Jotunn's admin-only attribute; the notice
        /// settings are per player. The ranges given to AcceptableValueRange are clamped again
        /// wherever the values are read.
        /// </summary>
        private void RegisterAdminConfiguration()
        {
            var adminOnly = new ConfigurationManagerAttributes { IsAdminOnly = true };
            _adminWindowScale = Config.Bind("01 Admin - Fenster", "Fensterskalierung", 1.0f,
                new ConfigDescription("Skalierung des Bergarbeiterfensters fuer alle Spieler (Admin).", new AcceptableValueRange<float>(0.7f, 1.6f), adminOnly));
            _noticeDuration = Config.Bind("03 Anzeige - Fertigmeldung", "Anzeigedauer Sekunden", 6.0f,
                new ConfigDescription("Dauer der Fertigmeldung (Sekunden).", new AcceptableValueRange<float>(2f, 30f)));
            _noticeX = Config.Bind("03 Anzeige - Fertigmeldung", "Position X Prozent", 50.0f,
                new ConfigDescription("Mittelpunkt horizontal (0 bis 100).", new AcceptableValueRange<float>(0f, 100f)));
            _noticeY = Config.Bind("03 Anzeige - Fertigmeldung", "Position Y Prozent", 50.0f,
                new ConfigDescription("Mittelpunkt vertikal (0 bis 100).", new AcceptableValueRange<float>(0f, 100f)));
            _noticeScale = Config.Bind("03 Anzeige - Fertigmeldung", "Skalierung", 1.0f,
                new ConfigDescription("Skalierung der Fertigmeldung.", new AcceptableValueRange<float>(0.7f, 1.6f)));
            _noticePreview = Config.Bind("03 Anzeige - Fertigmeldung", "Vorschau anzeigen", false,
                new ConfigDescription("Auf true stellen: Testmeldung anzeigen; setzt sich automatisch zurueck."));
            // Setting the value back to false inside the handler raises SettingChanged once more.
            // The Value check then fails, so the preview shows one message and stops. It only
            // fires while a local player exists.
            _noticePreview.SettingChanged += (sender, args) =>
            {
                if (_noticePreview.Value && Player.m_localPlayer != null)
                {
                    NotifyPlayer("Der Erzarbeiter ist zurueckgekehrt! Deine Erze stehen am Marktstand zur Abholung bereit.");
                    _noticePreview.Value = false;
                }
            };
            // Keys run "Auftrag 01" to "Auftrag 10". Slots beyond the default lines start empty
            // and are skipped when parsing.
            for (int i = 0; i < 10; i++)
            {
                int slot = i + 1;
                string def = i < DefaultOfferLines.Length ? DefaultOfferLines[i] : "";
                var entry = Config.Bind("02 Admin - Rohstoffauftraege", "Auftrag " + slot.ToString("00"), def,
                    new ConfigDescription("Id|Name|BelohnungsPrefab|ZahlungsPrefab|Kosten|Belohnungsmenge|Sekunden. Beispiel: copper|Kupfererz|CopperOre|Coins|50|20|600. Alte 6-Felder-Eintraege bleiben als Holzzahlung gueltig.", null, adminOnly));
                // Only marks the offers dirty. Update rebuilds them on the server, once that
                // instance is authoritative and its data is loaded.
                entry.SettingChanged += (sender, args) => _offersConfigDirty = true;
                _adminOfferSlots.Add(entry);
            }
        }

        /// <summary>
        /// Rewrites a slot only when its trimmed value equals the old Wood default, either with the
        /// Wood field or in the six-field form without a payment column. For example,
        /// "copper|Kupfererz|CopperOre|50|20|600" becomes the Coins line of the same slot. Any
        /// edited value is left alone. The assignment also raises SettingChanged, which sets the
        /// dirty flag.
        /// </summary>
        private void MigrateUnchangedWoodDefaults()
        {
            string[] oldDefaults = { "copper|Kupfererz|CopperOre|Wood|50|20|600", "tin|Zinnerz|TinOre|Wood|50|20|600", "iron|Eisenschrott|IronScrap|Wood|100|20|1200", "silver|Silbererz|SilverOre|Wood|150|20|1800", "blackmetal|Schwarzmetallschrott|BlackMetalScrap|Wood|200|20|2400" };
            for (int i = 0; i < oldDefaults.Length && i < _adminOfferSlots.Count; i++)
            {
                var entry = _adminOfferSlots[i];
                string value = (entry.Value ?? "").Trim();
                string legacy = oldDefaults[i];
                string sixFields = legacy.Replace("|Wood|", "|");
                if (value == legacy || value == sixFields) { entry.Value = legacy.Replace("|Wood|", "|Coins|"); Logger.LogInfo("Standardauftrag " + (i + 1) + " von Holz auf Coins migriert."); }
            }
        }

        /// <summary>
        /// Trims and parses each non-empty slot, then checks it with IsOfferValid. Duplicate ids
        /// are dropped without regard to case, so "Copper" after "copper" is ignored with a
        /// warning. If no slot survives, the defaults are returned instead of an empty book.
        /// </summary>
        private OfferBook BuildConfiguredOfferBook()
        {
            var configured = new OfferBook();
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in _adminOfferSlots)
            {
                string raw = (entry.Value ?? "").Trim();
                if (raw.Length == 0) continue;
                string[] parts = raw.Split('|');
                bool legacy = parts.Length == 6;
                // A six-field line has no payment column, so the numbers move one index left:
                // cost, amount and seconds come from parts 3, 4 and 5 instead of 4, 5 and 6, and
                // the payment becomes Wood. Any other field count, or a number that fails to
                // parse, skips the slot.
                if (!legacy && parts.Length != 7 || !int.TryParse(parts[legacy ? 3 : 4], out int wood) || !int.TryParse(parts[legacy ? 4 : 5], out int amount) || !int.TryParse(parts[legacy ? 5 : 6], out int seconds))
                {
                    Logger.LogWarning("Ungueltige Admin-Auftragsdefinition in " + entry.Definition.Key + " (6 oder 7 Felder erwartet).");
                    continue;
                }
                var offer = new OreOffer
                {
                    Id = parts[0].Trim(),
                    Name = parts[1].Trim(),
                    Prefab = parts[2].Trim(),
                    PaymentPrefab = legacy ? "Wood" : parts[3].Trim(),
                    WoodCost = wood,
                    RewardAmount = amount,
                    Seconds = seconds
                };
                if (!IsOfferValid(offer)) { Logger.LogWarning("Ungueltiger Rohstoffauftrag in " + entry.Definition.Key + ": " + offer.Id); continue; }
                if (!ids.Add(offer.Id)) { Logger.LogWarning("Doppelte Auftrags-ID ignoriert: " + offer.Id); continue; }
                configured.Offers.Add(offer);
            }
            if (configured.Offers.Count == 0)
            {
                Logger.LogWarning("Admin-Konfiguration ohne gueltige Auftraege: Standardauftraege werden verwendet, keine leere Liste gespeichert.");
                return OfferBook.CreateDefaults();
            }
            return configured;
        }

        private bool _offersConfigDirty;

        /// <summary>
        /// Runs only on the authoritative instance after EnsureServerData has set the save and
        /// world key. Before that, the dirty flag is cleared in Update without effect, and
        /// EnsureServerData builds the offers from config itself. A failed write is logged, but
        /// _serverOffers has already been replaced in memory.
        /// </summary>
        private void RefreshAdminOffers()
        {
            if (!IsAuthoritative() || _serverSave == null || _worldKey == null) return;
            try
            {
                var updated = BuildConfiguredOfferBook();
                if (updated.Offers.Count == 0) return;
                _serverOffers = updated;
                SafeWriteJson(Path.Combine(_dataFolder, "offers-" + _worldKey + ".json"), _serverOffers);
                Logger.LogInfo("Admin-Rohstoffauftraege aktualisiert: " + _serverOffers.Offers.Count + " Angebote.");
            }
            catch (Exception e) { Logger.LogError("Admin-Rohstoffkonfiguration konnte nicht gespeichert werden: " + e); }
        }

        /// <summary>
        /// Null before Awake and after OnDestroy, so the static helpers check it before logging.
        /// </summary>
        internal static ManualLogSource Log => _instance == null ? null : _instance.Logger;

        /// <summary>
        /// Sets the HUD text drawn by OnGUI until the clamped duration has passed (6 s if the
        /// config is not yet bound). While the window is open it also replaces the in-window
        /// notice.
        /// </summary>
        private void NotifyPlayer(string message)
        {
            _hudMessage = message;
            _hudUntil = Time.unscaledTime + (_noticeDuration != null ? Mathf.Clamp(_noticeDuration.Value, 2f, 30f) : 6f);
            if (_windowOpen) _notice = message;
            Logger.LogInfo("Spielerbenachrichtigung: " + message);
        }

        // Locate the separate model that walks to the market table when the order ends.
        private static Transform FindWorkerModel(Transform standRoot)
        {
            // Tries, in order: a child named model/Model, then the top-level child holding the
            // first skinned mesh, then the top-level child holding the first Animator. The stand's
            // own decoration and meshes sitting directly on the root are skipped.
            if (standRoot == null) return null;
            Transform direct = standRoot.Find("model") ?? standRoot.Find("Model");
            if (direct != null) return direct;
            foreach (var renderer in standRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer == null) continue;
                Transform candidate = renderer.transform;
                while (candidate.parent != null && candidate.parent != standRoot) candidate = candidate.parent;
                if (candidate != standRoot && candidate.name != "TelnorexPermanentOreMarketVisual") return candidate;
            }
            foreach (var animator in standRoot.GetComponentsInChildren<Animator>(true))
            {
                if (animator == null) continue;
                Transform candidate = animator.transform;
                while (candidate.parent != null && candidate.parent != standRoot) candidate = candidate.parent;
                if (candidate != standRoot && candidate.name != "TelnorexPermanentOreMarketVisual") return candidate;
            }
            return null;
        }

        /// <summary>
        /// Caches the model once, with its home position, rotation and renderers, so later travel
        /// can restore it. It needs a stand from either _activeStand or _openTrader, and does
        /// nothing while a model is already cached.
        /// </summary>
        private void PrepareTravelVisual()
        {
            if (_travelVisual != null || (_activeStand == null && _openTrader == null)) return;
            Transform standRoot = _activeStand != null ? _activeStand.transform : _openTrader.transform;
            Transform model = FindWorkerModel(standRoot);
            if (model == null) { Logger.LogWarning("Erzarbeiter-Bewegung: kein separates Charaktermodell gefunden. Marktstand bleibt unveraendert."); return; }
            _travelVisual = model;
            _travelHomeOffset = model.localPosition;
            _travelHomeRotation = model.localRotation;
            _travelRenderers = model.GetComponentsInChildren<Renderer>(true);
            Logger.LogInfo("Erzarbeiter-Visual erkannt: " + model.name);
        }

        private void SetTravelVisible(bool visible)
        {
            if (_travelRenderers == null) return;
            foreach (var renderer in _travelRenderers) if (renderer != null) renderer.enabled = visible;
        }

        /// <summary>
        /// Puts the model back at home and visible, then starts state 1. Without a separate model
        /// this does nothing, and the stand stays still.
        /// </summary>
        private void StartDeparture()
        {
            PrepareTravelVisual();
            if (_travelVisual == null) return;
            SetTravelVisible(true);
            _travelVisual.localPosition = _travelHomeOffset;
            _travelState = 1;
            _travelStarted = Time.unscaledTime;
        }

        /// <summary>
        /// Starts the return leg 11 units out, turned 180° to face home. Its start position matches
        /// where the outbound leg ended.
        /// </summary>
        private void StartReturn()
        {
            PrepareTravelVisual();
            if (_travelVisual == null) return;
            _travelState = 3;
            _travelStarted = Time.unscaledTime;
            _travelVisual.localPosition = _travelHomeOffset + Vector3.forward * TravelDistance;
            _travelVisual.localRotation = Quaternion.Euler(0f, 180f, 0f);
            SetTravelVisible(true);
        }

        /// <summary>
        /// Per-frame tween. At 1.4 s into a 2.8 s leg the progress is 0.5, so the model sits 5.5
        /// units out in either direction. The bob adds up to 0.045 units of height from |sin(10t)|.
        /// State 2 does nothing here; only a ready status from ReceiveStatus starts the return.
        /// </summary>
        private void UpdateTravel()
        {
            if (_travelVisual == null || _travelState == 0) return;
            if (_travelState == 2) return;
            float progress = Mathf.Clamp01((Time.unscaledTime - _travelStarted) / TravelDuration);
            float distance = (_travelState == 1 ? progress : 1f - progress) * TravelDistance;
            _travelVisual.localPosition = _travelHomeOffset + Vector3.forward * distance + Vector3.up * (Mathf.Abs(Mathf.Sin(Time.unscaledTime * 10f)) * 0.045f);
            _travelVisual.localRotation = Quaternion.Euler(0f, _travelState == 1 ? 0f : 180f, 0f);
            if (progress >= 1f)
            {
                // After the outbound leg the model is hidden and waits in state 2. After the
                // return leg its home pose is restored, state goes to 0, and any held completion
                // message is shown.
                if (_travelState == 1) { _travelState = 2; SetTravelVisible(false); }
                else
                {
                    _travelVisual.localPosition = _travelHomeOffset; _travelVisual.localRotation = _travelHomeRotation; _travelState = 0;
                    if (!string.IsNullOrEmpty(_returnNoticePending)) { NotifyPlayer(_returnNoticePending); _returnNoticePending = null; }
                }
            }
        }

        /// <summary>
        /// Restores the cached model to its home pose and makes it visible, then drops the cache.
        /// The next PrepareTravelVisual can then pick up a different stand.
        /// </summary>
        private void ResetTravel()
        {
            if (_travelVisual != null)
            {
                _travelVisual.localPosition = _travelHomeOffset; _travelVisual.localRotation = _travelHomeRotation; SetTravelVisible(true);
            }
            _travelVisual = null; _travelRenderers = null; _travelState = 0;
        }

        /// <summary>
        /// Data files live in a subfolder of the BepInEx config path. PatchAll applies every
        /// [HarmonyPatch] class in this assembly, the three nested patch classes among them. The
        /// prefab callback runs once vanilla prefabs can be cloned.
        /// </summary>
        private void Awake()
        {
            _instance = this;
            _dataFolder = Path.Combine(Paths.ConfigPath, "IxmeVik");
            Directory.CreateDirectory(_dataFolder);
            RegisterAdminConfiguration();
            PrefabManager.OnVanillaPrefabsAvailable += AddNpcPrefab;
            _harmony = new Harmony(Guid);
            _harmony.PatchAll(typeof(ResourceWorkersPlugin).Assembly);
            Logger.LogInfo("==============================================");
            Logger.LogInfo(" Telnorex ResourceWorkers " + Version + " ist READY");
            Logger.LogInfo(" Bergarbeiter-NPC / Offline-Auftraege / RPC");
            Logger.LogInfo(" NPC-Konsole: spawn " + NpcPrefabName);
            Logger.LogInfo(" Copyright (c) 2026 Telnorex");
            Logger.LogInfo("==============================================");
        }

        /// <summary>
        /// Undoes Awake: it closes the window and restores the cursor, puts the worker model back,
        /// unsubscribes the prefab callback and removes this plugin's patches.
        /// </summary>
        private void OnDestroy()
        {
            CloseWindow();
            ResetTravel();
            PrefabManager.OnVanillaPrefabsAvailable -= AddNpcPrefab;
            if (_harmony != null) _harmony.UnpatchSelf();
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// Clones the vanilla Haldor trader into the worker prefab and adds the stand decoration, a
        /// wider interaction box and a decorative pickaxe. It then registers the result as a hammer
        /// piece. It returns early if the prefab already exists, and aborts if the clone lacks a
        /// Trader or ZNetView, which IsWorker and NearNpc depend on.
        /// </summary>
        private void AddNpcPrefab()
        {
            try
            {
                var pm = PrefabManager.Instance;
                if (pm.GetPrefab(NpcPrefabName) != null) return;
                var source = pm.GetPrefab("Haldor");
                if (source == null) { Logger.LogError("NPC-Vorlage Haldor nicht gefunden. NPC kann nicht registriert werden."); return; }
                var clone = pm.CreateClonedPrefab(NpcPrefabName, source);
                if (clone == null || clone.GetComponent<Trader>() == null || clone.GetComponent<ZNetView>() == null) { Logger.LogError("Haldor-Klon ohne Trader/ZNetView. NPC-Registrierung abgebrochen."); return; }
                // Pieces are server-authoritative. This flag permits Valheim's normal save+remove handover.
                var stand=clone.GetComponent<Piece>(); if(stand==null)stand=clone.AddComponent<Piece>(); stand.m_canBeRemoved=true;
                // The decoration root is named TelnorexPermanentOreMarketVisual, and
                // FindWorkerModel excludes that name, so travel never moves the stand itself.
                BuildMarketStandVisual(clone); clone.AddComponent<OreMarketMaterialRuntime>();
                // Shifts the worker model 2.04 units along the clone's local x axis. Travel later
                // records this shifted position as its home offset.
                Transform cloneModel=FindWorkerModel(clone.transform); if(cloneModel!=null)cloneModel.localPosition+=new Vector3(2.04f,0f,0f);
                // The Haldor trigger is only ~0.8 m.  Keep the replacement market/NPC talkable with a wider,
                // forward interaction box. Do not disable the character collider itself.
                var hitbox=clone.AddComponent<BoxCollider>(); hitbox.center=new Vector3(0f,1.0f,-0.78f); hitbox.size=new Vector3(2.9f,1.25f,0.4f);
                AttachDecorativePickaxe(clone, pm);
                var pieceConfig = new PieceConfig { Name = "Telnorex Erzmarktstand", Description = "Fester Marktstand mit Erzarbeiter. Zeigt Auftraege, Restzeit und Abholung.", PieceTable = "_HammerPieceTable", Category = "Misc" };
                // The third argument marks the 500 Coins as recoverable when the piece is removed.
                // The build icon is borrowed from the Coins item if that prefab has an ItemDrop.
                pieceConfig.AddRequirement("Coins", WorkerCoinCost, true); var coinPrefab = pm.GetPrefab("Coins"); var coinDrop = coinPrefab != null ? coinPrefab.GetComponent<ItemDrop>() : null; if (coinDrop != null) pieceConfig.Icon = coinDrop.m_itemData.GetIcon();
                if (!_pieceAdded)
                {
                    // Jotunn's clone-specific constructors are obsolete; PieceConfig makes this registration explicit.
                    var pieceRegistered = PieceManager.Instance.AddPiece(new CustomPiece(clone, false, pieceConfig));
                    if (!pieceRegistered) { Logger.LogError("Bauhammer-Registrierung schlug fehl: " + NpcPrefabName); return; }
                    _pieceAdded = true;
                }
                Logger.LogInfo("Erzmarktstand + Bauhammer-Piece registriert: " + NpcPrefabName + " (" + WorkerCoinCost + " Coins)");
            }
            catch (Exception e) { Logger.LogError("NPC-Prefab: " + e); }
        }

        /// <summary>
        /// Each decoration part is a cube primitive, parented without keeping world position. Its
        /// collider is disabled, so the props take no part in physics.
        /// </summary>
        private static void MarketBeam(Transform root, string name, Vector3 pos, Vector3 scale, Color color, Vector3 euler)
        {
            var beam=GameObject.CreatePrimitive(PrimitiveType.Cube); beam.name=name; beam.transform.SetParent(root,false); beam.transform.localPosition=pos; beam.transform.localScale=scale; beam.transform.localRotation=Quaternion.Euler(euler);
            var physical=beam.GetComponent<Collider>(); if(physical!=null)physical.enabled=false;
        }
        /// <summary>
        /// Builds the stand from cube parts under one named root. The nested loop gives four posts
        /// at (±1.52, 1.2, ±0.79). The barrel is eight staves at 45° steps on a 0.34 radius around
        /// (2.66, −2.05), topped by a lid.
        /// </summary>
        private static void BuildMarketStandVisual(GameObject clone)
        {
            var standVisual=new GameObject("TelnorexPermanentOreMarketVisual").transform; standVisual.SetParent(clone.transform,false);
            var wood=new Color(.30f,.16f,.075f,1f); var dark=new Color(.17f,.085f,.035f,1f); var cover=new Color(.32f,.22f,.13f,1f);
            for(int corner=-1;corner<=1;corner+=2) for(int z=-1;z<=1;z+=2) MarketBeam(standVisual,"OakPost",new Vector3(corner*1.52f,1.20f,z*.79f),new Vector3(.20f,2.4f,.20f),wood,Vector3.zero);
            MarketBeam(standVisual,"MarketCounter",new Vector3(0f,.82f,-.79f),new Vector3(3.35f,.17f,.62f),wood,Vector3.zero);
            MarketBeam(standVisual,"CounterFront",new Vector3(0f,.42f,-.91f),new Vector3(3.20f,.70f,.13f),dark,Vector3.zero);
            MarketBeam(standVisual,"BackShelf",new Vector3(0f,1.28f,.70f),new Vector3(3.0f,.12f,.40f),wood,Vector3.zero);
            MarketBeam(standVisual,"RoofRidge",new Vector3(0f,3.04f,0f),new Vector3(3.65f,.14f,.17f),dark,Vector3.zero);
            MarketBeam(standVisual,"CanopyFrontSlope",new Vector3(0f,2.72f,-.52f),new Vector3(3.70f,.12f,1.32f),cover,new Vector3(-29f,0,0));
            MarketBeam(standVisual,"CanopyBackSlope",new Vector3(0f,2.72f,.52f),new Vector3(3.70f,.12f,1.32f),cover,new Vector3(29f,0,0));
            MarketBeam(standVisual,"SignBoard",new Vector3(0f,2.31f,-.88f),new Vector3(1.58f,.30f,.12f),wood,Vector3.zero);
            AddMarketCrate(standVisual,"LeftCrateBottom",new Vector3(-2.26f,.37f,-1.45f),1.0f,-18f); AddMarketCrate(standVisual,"LeftCrateTop",new Vector3(-2.30f,1.06f,-1.45f),.73f,13f); AddMarketCrate(standVisual,"RightCrate",new Vector3(2.35f,.38f,-1.26f),.95f,22f);
            for(int i=0;i<8;i++){float a=i*Mathf.PI/4f; MarketBeam(standVisual,"BarrelStave",new Vector3(2.66f+Mathf.Sin(a)*.34f,.48f,-2.05f+Mathf.Cos(a)*.34f),new Vector3(.24f,.85f,.12f),wood,new Vector3(0,i*45f,0));}
            MarketBeam(standVisual,"BarrelLid",new Vector3(2.66f,.92f,-2.05f),new Vector3(.78f,.10f,.78f),dark,Vector3.zero);
            AddOreStone(standVisual,new Vector3(-2.62f,.16f,-2.18f),.27f); AddOreStone(standVisual,new Vector3(-1.93f,.14f,-2.44f),.22f); AddOreStone(standVisual,new Vector3(2.03f,.15f,-2.43f),.24f);
        }

        /// <summary>
        /// A crate is one body box plus front and side bands at heights ±0.10 × scale. Every offset
        /// and size is multiplied by scale, so the 0.73 top crate is a uniformly smaller copy.
        /// </summary>
        private static void AddMarketCrate(Transform root,string name,Vector3 pos,float scale,float angle)
        {
            var crate=new GameObject(name).transform; crate.SetParent(root,false); crate.localPosition=pos; crate.localRotation=Quaternion.Euler(0,angle,0);
            var wood=new Color(.33f,.17f,.08f,1f); var dark=new Color(.19f,.10f,.04f,1f);
            MarketBeam(crate,"CrateBody",Vector3.zero,new Vector3(.82f,.72f,.82f)*scale,wood,Vector3.zero);
            for(int row=-1;row<=1;row+=2){MarketBeam(crate,"CrateBandFront",new Vector3(0,.10f*row*scale,-.43f*scale),new Vector3(.86f,.08f,.055f)*scale,dark,Vector3.zero);MarketBeam(crate,"CrateBandSide",new Vector3(.43f*scale,.10f*row*scale,0),new Vector3(.055f,.08f,.86f)*scale,dark,Vector3.zero);}
        }
        /// <summary>
        /// An ore stone is one tilted box, 1.6 × 0.85 × 1.2 times the given radius.
        /// </summary>
        private static void AddOreStone(Transform root,Vector3 pos,float radius){MarketBeam(root,"OreStone",pos,new Vector3(radius*1.6f,radius*.85f,radius*1.2f),new Color(.46f,.47f,.49f,1),new Vector3(17,30,12));}

        /// <summary>
        /// Copies the model child of the iron pickaxe, or the bronze one if iron is missing, into
        /// the NPC's right-hand bone. Its colliders are disabled and rigidbodies made kinematic so
        /// it cannot collide or fall. Any failure only logs a warning; the NPC stays usable.
        /// </summary>
        private void AttachDecorativePickaxe(GameObject worker, PrefabManager manager)
        {
            try
            {
                var source = manager.GetPrefab("PickaxeIron") ?? manager.GetPrefab("PickaxeBronze");
                if (source == null) { Logger.LogWarning("Spitzhacken-Modell fehlt."); return; }
                Transform hand = FindHand(worker.transform);
                Transform model = source.transform.Find("model");
                if (hand == null || model == null) { Logger.LogWarning("Spitzhacke nur kosmetisch: Hand/Modell nicht gefunden; NPC bleibt nutzbar."); return; }
                var pickaxeVisual=UnityEngine.Object.Instantiate(model.gameObject, hand, false); pickaxeVisual.name="TelnorexPickaxeVisual"; pickaxeVisual.transform.localPosition=Vector3.zero; pickaxeVisual.transform.localRotation=Quaternion.Euler(0,90,90);
                foreach(var c in pickaxeVisual.GetComponentsInChildren<Collider>(true))c.enabled=false; foreach(var r in pickaxeVisual.GetComponentsInChildren<Rigidbody>(true))r.isKinematic=true;
                Logger.LogInfo("Spitzhacken-Modell am NPC befestigt.");
            }
            catch (Exception e) { Logger.LogWarning("Spitzhacken-Dekoration fehlgeschlagen: " + e.Message); }
        }

        /// <summary>
        /// Depth-first search that returns the first node whose lowercased name matches one of four
        /// right-hand bone names.
        /// </summary>
        private static Transform FindHand(Transform node)
        {
            string name = node.name.ToLowerInvariant();
            if (name == "r_hand" || name == "righthand" || name == "hand.r" || name == "hand_r") return node;
            foreach (Transform child in node) { Transform found = FindHand(child); if (found != null) return found; }
            return null;
        }

        /// <summary>
        /// Asks the game whether the player knows the item by calling Player.IsKnownMaterial
        /// through reflection. If that method is absent, it looks for the shared name token in the
        /// m_knownMaterial collection. A missing prefab, a missing ObjectDB or any reflection error
        /// all count as not discovered.
        /// </summary>
        private static bool HasDiscovered(Player player, string prefabName)
        {
            if (player == null || ObjectDB.instance == null) return false;
            var prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return false;
            try
            {
                var method = AccessTools.Method(typeof(Player), "IsKnownMaterial", new Type[] { typeof(ItemDrop.ItemData) });
                if (method != null) return (bool)method.Invoke(player, new object[] { drop.m_itemData });
                var field = AccessTools.Field(typeof(Player), "m_knownMaterial");
                var known = field != null ? field.GetValue(player) as IEnumerable<string> : null;
                if (known != null) return known.Contains(drop.m_itemData.m_shared.m_name);
            }
            catch (Exception e) { if (Log != null) Log.LogWarning("Entdeckungspruefung: " + e.Message); }
            return false;
        }

        /// <summary>
        /// Prefix match, so instance names such as the prefab name plus "(Clone)" still count as
        /// workers.
        /// </summary>
        internal static bool IsWorker(Trader trader)
        {
            return trader != null && trader.gameObject != null &&
                   trader.gameObject.name.StartsWith(NpcPrefabName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Runs from Game.Start and on every Update, but registers only once per ZRoutedRpc object.
        /// Both sides register all seven handlers; each handler then checks whether it is on the
        /// right side.
        /// </summary>
        private void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null || _registeredRpc == ZRoutedRpc.instance) return;
            _registeredRpc = ZRoutedRpc.instance;
            _registeredRpc.Register<ZPackage>(RpcPrefix + "StatusRequest", ReceiveStatusRequest);
            _registeredRpc.Register<ZPackage>(RpcPrefix + "StartRequest", ReceiveStartRequest);
            _registeredRpc.Register<ZPackage>(RpcPrefix + "ClaimRequest", ReceiveClaimRequest);
            _registeredRpc.Register<ZPackage>(RpcPrefix + "ClaimAck", ReceiveClaimAck);
            _registeredRpc.Register<ZPackage>(RpcPrefix + "Status", ReceiveStatus);
            _registeredRpc.Register<ZPackage>(RpcPrefix + "StartResult", ReceiveStartResult);
            _registeredRpc.Register<ZPackage>(RpcPrefix + "Award", ReceiveAward);
            Logger.LogInfo("Telnorex RPC-Handler registriert.");
        }

        // ---------------- UI ----------------

        private void OpenWindow(Trader trader)
        {
            // Clears the shown data and asks the server for fresh status, so the window never
            // shows another stand's stale offers. The scale is capped so that 810×630 fits the
            // screen. On 1280×720 with admin scale 1.6 it becomes min(1.6, 1.58, 1.14) ≈ 1.14, and
            // x = (1280/1.14 − 790)/2 ≈ 165 in unscaled units.
            if (Player.m_localPlayer == null || ZRoutedRpc.instance == null) return;
            LoadLocalDataIfNecessary();
            _openTrader = trader;
            // Opening a different stand first restores the previous stand's model before
            // switching.
            if (_activeStand != trader) { ResetTravel(); _activeStand = trader; }
            _windowOpen = true; PrepareTravelVisual();
            _shownOffers.Clear();
            _shownJob = null;
            _hasReceivedStatus = false;
            _nextStatusDiagnostic = Time.unscaledTime + 12f;
            _notice = "Lade Angebote vom Server ...";
            float adminScale = _adminWindowScale != null ? Mathf.Clamp(_adminWindowScale.Value, 0.7f, 1.6f) : 1f;
            adminScale = Mathf.Min(adminScale, (Screen.width / 810f), (Screen.height / 630f));
            _windowRect.x = (Screen.width / adminScale - _windowRect.width) / 2f;
            _windowRect.y = (Screen.height / adminScale - _windowRect.height) / 2f;
            _previousLock = Cursor.lockState;
            _previousCursor = Cursor.visible;
            GUIManager.BlockInput(true);
            _blockedGuiInput = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            SendStatusRequest();
        }

        /// <summary>
        /// Releases the input block only if OpenWindow set it, then restores the saved cursor
        /// state. Calling it while closed does nothing.
        /// </summary>
        private void CloseWindow()
        {
            if (!_windowOpen) return;
            _windowOpen = false;
            _openTrader = null;
            if (_blockedGuiInput) { GUIManager.BlockInput(false); _blockedGuiInput = false; }
            Cursor.lockState = _previousLock;
            Cursor.visible = _previousCursor;
        }

        /// <summary>
        /// RPC registration and the server-side offer refresh run before the local-player check, so
        /// a dedicated server with no player still handles both. On clients, status is polled in
        /// the background every 12 s with a job and every 50 s without one, but not while a payment
        /// is pending. A pending start request is resent every 7 s until the server answers.
        /// </summary>
        private void Update()
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return;
            RegisterRpcs();
            if (_offersConfigDirty && IsAuthoritative()) { _offersConfigDirty = false; if (_serverSave != null) RefreshAdminOffers(); }
            if (Player.m_localPlayer == null) return;
            LoadLocalDataIfNecessary();
            UpdateTravel();
            if (!_windowOpen && Time.unscaledTime >= _nextBackgroundStatus && _pending == null)
            {
                _nextBackgroundStatus = Time.unscaledTime + (_shownJob != null ? 12f : 50f);
                SendStatusRequest();
            }
            if (_pending != null && Time.unscaledTime >= _nextPendingRetry)
            {
                _nextPendingRetry = Time.unscaledTime + 7f;
                SendStartRequest(_pending);
            }
            if (!_windowOpen) return;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // Closes when the trader disappears, the player moves more than 8 m away or Escape is
            // pressed. The server's own range check in NearNpc allows 9 m.
            if (_openTrader == null || Vector3.Distance(_openTrader.transform.position, Player.m_localPlayer.transform.position) > 8f || Input.GetKeyDown(KeyCode.Escape)) { CloseWindow(); return; }
            if (Time.unscaledTime >= _nextStatusRequest) { _nextStatusRequest = Time.unscaledTime + 8f; SendStatusRequest(); }
            // If no status arrives within 12 s of opening, a warning is shown and logged again
            // every 15 s until an answer arrives.
            if (!_hasReceivedStatus && Time.unscaledTime >= _nextStatusDiagnostic)
            {
                _nextStatusDiagnostic = Time.unscaledTime + 15f;
                _notice = "Keine Serverantwort. Bitte Client- und Server-Log pruefen.";
                Logger.LogWarning("Keine Statusantwort erhalten. Ziel-Peer=" + GetServerPeerId() + ". Die Mod muss auf Client UND Server laufen.");
            }
        }

        private static void DrawBlock(Rect rect, Color color)
        {
            var old = GUI.color; GUI.color = color; GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = old;
        }

        /// <summary>
        /// Builds a fresh GUIStyle from the label skin on each call, with wrapping and clipping on.
        /// </summary>
        private static GUIStyle TextStyle(int fontSize, Color color, TextAnchor align = TextAnchor.MiddleLeft, bool bold = false)
        {
            return new GUIStyle(GUI.skin.label) { fontSize = fontSize, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal, normal = { textColor = color }, alignment = align, wordWrap = true, clipping = TextClipping.Clip };
        }

        /// <summary>
        /// Draws a dark frame, a light inset and a dark body. Faint grain lines run every 37 px and
        /// gold rules sit along the top and bottom.
        /// </summary>
        private static void WoodPanel(Rect rect)
        {
            DrawBlock(rect, new Color(0.085f, 0.048f, 0.025f, 1f));
            DrawBlock(new Rect(rect.x + 5, rect.y + 5, rect.width - 10, rect.height - 10), WoodLight);
            DrawBlock(new Rect(rect.x + 10, rect.y + 10, rect.width - 20, rect.height - 20), Wood);
            for (float y = rect.y + 28; y < rect.y + rect.height - 16; y += 37) DrawBlock(new Rect(rect.x + 12, y, rect.width - 24, 1), new Color(0.41f, 0.25f, 0.13f, 0.62f));
            DrawBlock(new Rect(rect.x + 9, rect.y + 9, rect.width - 18, 2), Gold);
            DrawBlock(new Rect(rect.x + 9, rect.y + rect.height - 11, rect.width - 18, 2), Gold);
        }

        /// <summary>
        /// Draws the colored background first, then a GUI.Button with label text over it.
        /// GUI.enabled is set only for the button and restored afterwards, so a disabled button
        /// returns false.
        /// </summary>
        private static bool WoodButton(Rect rect, string title, bool enabled = true, bool selected = false)
        {
            DrawBlock(rect, selected ? new Color(0.52f,0.35f,0.14f,1) : new Color(0.35f, 0.20f, 0.09f, 1f));
            DrawBlock(new Rect(rect.x + 2, rect.y + 2, rect.width - 4, rect.height - 4), selected ? new Color(0.37f,0.24f,0.11f,1) : new Color(0.24f, 0.13f, 0.065f, 1f));
            bool old = GUI.enabled; GUI.enabled = enabled;
            bool pressed = GUI.Button(rect, title, TextStyle(15, enabled ? Parchment : new Color(0.55f,0.5f,0.43f,1f), TextAnchor.MiddleCenter, true));
            GUI.enabled = old;
            return pressed;
        }

        /// <summary>
        /// Nothing is drawn on a dedicated server or without a local player. The HUD notice is
        /// placed by percentage and kept on screen: at scale 1 on 1920 wide and 50 %, cx = 960 and
        /// x = 960 − 290 = 670. The window is drawn under a scaled GUI.matrix, which is restored
        /// afterwards.
        /// </summary>
        private void OnGUI()
        {
            if (Player.m_localPlayer == null || ZNet.instance == null || ZNet.instance.IsDedicated()) return;
            if (!string.IsNullOrEmpty(_hudMessage) && Time.unscaledTime < _hudUntil)
            {
                GUI.depth = -101;
                float hudScale = Mathf.Clamp(_noticeScale != null ? _noticeScale.Value : 1.0f, 0.7f, 1.6f);
                float width = 580f * hudScale, height = 132f * hudScale;
                float cx = Screen.width * Mathf.Clamp01((_noticeX != null ? _noticeX.Value : 50f) / 100f);
                float cy = Screen.height * Mathf.Clamp01((_noticeY != null ? _noticeY.Value : 50f) / 100f);
                float x = Mathf.Clamp(cx - width / 2f, 0f, Mathf.Max(0f, Screen.width - width));
                float y = Mathf.Clamp(cy - height / 2f, 0f, Mathf.Max(0f, Screen.height - height));
                WoodPanel(new Rect(x, y, width, height));
                GUI.Label(new Rect(x + 16f, y + 10f, width - 32f, 32f * hudScale), "TELNOREX ERZARBEITER", TextStyle(Mathf.RoundToInt(19f * hudScale), Gold, TextAnchor.MiddleCenter, true));
                GUI.Label(new Rect(x + 22f, y + 45f * hudScale, width - 44f, height - 51f * hudScale), _hudMessage, TextStyle(Mathf.RoundToInt(15f * hudScale), Parchment, TextAnchor.MiddleCenter, false));
            }
            if (!_windowOpen) return;
            GUI.depth = -100;
            // Scale in the legacy IMGUI matrix rather than with GUI.Window's backend-specific styleSheet.
            // Clicks use the same transformed coordinates.
            float adminScale = _adminWindowScale != null ? Mathf.Clamp(_adminWindowScale.Value, 0.7f, 1.6f) : 1f;
            adminScale = Mathf.Min(adminScale, (Screen.width / 810f), (Screen.height / 630f));
            Matrix4x4 oldMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(adminScale, adminScale, 1f)) * oldMatrix;
            // The window id is a fixed constant; GUI.Window returns the rectangle moved by
            // dragging, and that is stored for the next frame.
            _windowRect = GUI.Window(672311, _windowRect, DrawWindow, "");
            GUI.matrix = oldMatrix;
        }

        /// <summary>
        /// Lays out the offer list, the details of the selected offer and the job/claim area, in
        /// unscaled coordinates. An undiscovered resource is prefixed with [X] but can still be
        /// selected. Only the 54 px title strip drags the window.
        /// </summary>
        private void DrawWindow(int windowId)
        {
            float w = _windowRect.width;
            WoodPanel(new Rect(0, 0, w, _windowRect.height)); GUI.Label(new Rect(22, 15, w - 44, 38), "TELNOREX  -  ERZMARKTSTAND", TextStyle(24, Gold, TextAnchor.MiddleCenter, true)); GUI.Label(new Rect(30, 53, w - 60, 24), "Auftraege annehmen, Fortschritt verfolgen und Erz abholen", TextStyle(13, Parchment, TextAnchor.MiddleCenter));
            DrawBlock(new Rect(27, 85, w - 54, 2), Gold);
            GUI.Label(new Rect(35, 97, 320, 28), "ROHSTOFFE", TextStyle(19, Gold, TextAnchor.MiddleLeft, true));
            GUI.Label(new Rect(402, 97, w - 432, 28), "AUFTRAGSDETAILS", TextStyle(19, Gold, TextAnchor.MiddleLeft, true));
            DrawBlock(new Rect(386, 96, 2, 322), new Color(0.62f, 0.42f, 0.21f, 1f));
            if (_hasReceivedStatus && _shownOffers.Count == 0) GUI.Label(new Rect(36, 146, 335, 90), "Keine Angebote vom Server geladen.", TextStyle(15, Parchment));
            // A smaller offer list from a newer status can leave the selection or page past the
            // end, so both fall back to the first entry.
            if (_selectedOffer >= _shownOffers.Count) _selectedOffer = 0;
            int first = _offerPage * 7;
            if (first >= _shownOffers.Count) { _offerPage = 0; first = 0; }
            // Rows start at index first = page × 7 and are 38 px apart from y 132; on page 1
            // (second page) entries 7 to 13 are shown.
            for (int row = first; row < _shownOffers.Count && row < first + 7; row++)
            {
                OreOffer o = _shownOffers[row];
                bool known = HasDiscovered(Player.m_localPlayer, o.Prefab);
                // Do not lock discovery UI to cached items: Valheim may emit the first-discovery message locally
                // and the server cannot re-validate from a damaged Inventory.knownMaterial table. Server validation
                // remains authoritative for every start request.
                if (WoodButton(new Rect(35, 132 + (row - first) * 38, 335, 35), (known ? "  " : "[X] ") + o.Name, true, _selectedOffer == row)) _selectedOffer = row;
            }
            if (_shownOffers.Count > 7)
            {
                if (WoodButton(new Rect(35, 402, 76, 25), "Zurueck", _offerPage > 0)) _offerPage--;
                GUI.Label(new Rect(118, 401, 128, 26), "Seite " + (_offerPage + 1), TextStyle(13, Parchment));
                if (WoodButton(new Rect(260, 402, 110, 25), "Weiter", (_offerPage + 1) * 7 < _shownOffers.Count)) _offerPage++;
            }
            if (_shownOffers.Count > 0 && _selectedOffer >= 0 && _selectedOffer < _shownOffers.Count)
            {
                OreOffer o = _shownOffers[_selectedOffer];
                bool known = HasDiscovered(Player.m_localPlayer, o.Prefab);
                GUI.Label(new Rect(406, 136, w - 440, 37), o.Name, TextStyle(20, Gold, TextAnchor.MiddleLeft, true));
                GUI.Label(new Rect(406, 184, w - 440, 28), "Kosten: " + o.WoodCost + " x " + GetPaymentPrefab(o), TextStyle(17, Parchment));
                GUI.Label(new Rect(406, 217, w - 440, 28), "Belohnung: " + o.RewardAmount + " Erz", TextStyle(17, Parchment));
                GUI.Label(new Rect(406, 250, w - 440, 28), "Dauer: " + TimeSpan.FromSeconds(o.Seconds).ToString(@"hh\:mm\:ss"), TextStyle(17, Parchment));
                if (!known) GUI.Label(new Rect(406, 291, w - 439, 48), "Noch nicht entdeckt: Rohstoff zuerst selbst finden.", TextStyle(13, Gold));
                // Start needs a discovered resource, no unconfirmed payment and no unclaimed job.
                // The server enforces the same job rule in ReceiveStartRequest.
                bool canStart = known && _pending == null && _shownJob == null;
                if (WoodButton(new Rect(404, 348, w - 439, 49), "AUFTRAG STARTEN", canStart)) StartLocalPayment(o);
            }
            DrawBlock(new Rect(27, 430, w - 54, 2), Gold);
            GUI.Label(new Rect(34, 443, w - 68, 30), "MEINE AUFTRAEGE  /  ABHOLUNG", TextStyle(19, Gold, TextAnchor.MiddleLeft, true));
            string info;
            if (_pending != null) info = "Zahlung wird vom Server bestaetigt ...";
            else if (_shownJob != null)
            {
                // The remaining time uses the estimated server clock, not the local one. A client
                // whose clock is off still counts down to the server's finish time.
                long now = _serverClockAtResponse + (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - _localClockAtResponse);
                long remaining = _shownJob.FinishAtUtc - now;
                info = _shownJob.RewardName + " x" + _shownJob.RewardCount + "  -  " + (remaining > 0 ? "Restzeit: " + TimeSpan.FromSeconds(remaining).ToString(@"hh\:mm\:ss") : "FERTIG: Erze abholbereit");
            }
            else info = "Zurzeit kein aktiver Auftrag.";
            GUI.Label(new Rect(36, 480, w - 73, 38), info, TextStyle(16, Parchment));
            if (_shownJob != null)
            {
                long now = _serverClockAtResponse + (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - _localClockAtResponse);
                bool ready = _shownJob.FinishAtUtc <= now;
                // The claim button appears only once the estimated server time reaches
                // FinishAtUtc; the server checks the time again in ReceiveClaimRequest.
                if (ready && WoodButton(new Rect(35, 529, 245, 43), "ERZ ABHOLEN")) SendClaimRequest();
            }
            if (!string.IsNullOrEmpty(_notice)) GUI.Label(new Rect(290, 526, w - 325, 47), _notice, TextStyle(12, Gold));
            if (WoodButton(new Rect(w - 260, 577, 112, 26), "Aktualisieren")) SendStatusRequest();
            if (WoodButton(new Rect(w - 140, 577, 110, 26), "Schliessen")) CloseWindow();
            GUI.DragWindow(new Rect(0,0,w,54));
        }

        /// <summary>
        /// The request body is empty; the server identifies the caller from the RPC sender and
        /// answers with a Status RPC to that peer. Every send pushes the next in-window poll 8 s
        /// out.
        /// </summary>
        private void SendStatusRequest()
        {
            if (ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            if (!_hasReceivedStatus) Logger.LogInfo("Frage Angebote an: Ziel-Peer=" + GetServerPeerId() + ", IsServer=" + (ZNet.instance != null && ZNet.instance.IsServer()));
            SendToServer("StatusRequest", pkg);
            _nextStatusRequest = Time.unscaledTime + 8f;
        }

        /// <summary>
        /// A blank payment prefab means Wood, on both client and server, so six-field offers stay
        /// comparable.
        /// </summary>
        private static string GetPaymentPrefab(OreOffer offer)
        {
            if (offer != null && !string.IsNullOrWhiteSpace(offer.PaymentPrefab)) return offer.PaymentPrefab;
            return "Wood";
        }

        /// <summary>
        /// Inventory counting and removal go by the item's shared name token, not by prefab name,
        /// so the prefab is resolved through ObjectDB. It returns null if the prefab or its item
        /// data is missing.
        /// </summary>
        private static string GetInventoryName(string prefab)
        {
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return null;
            return drop.m_itemData.m_shared.m_name;
        }

        /// <summary>
        /// Takes the payment from the inventory before the server confirms, and writes the pending
        /// record to disk before the first send. A crash in between is then retried on the next
        /// start, and a rejection is refunded by RefundPending. The request id is a 32-character
        /// "N" format GUID, which the server's length check expects.
        /// </summary>
        private void StartLocalPayment(OreOffer offer)
        {
            if (_pending != null || _shownJob != null || Player.m_localPlayer == null) return;
            var inv = Player.m_localPlayer.GetInventory();
            string paymentPrefab = GetPaymentPrefab(offer);
            string paymentName = GetInventoryName(paymentPrefab);
            if (inv == null || string.IsNullOrEmpty(paymentName)) { _notice = "Zahlungsgegenstand nicht verfuegbar: " + paymentPrefab; return; }
            if (inv.CountItems(paymentName) < offer.WoodCost) { _notice = "Du brauchst " + offer.WoodCost + " x " + paymentPrefab + "."; return; }
            if (!HasDiscovered(Player.m_localPlayer, offer.Prefab)) { _notice = "Du musst " + offer.Name + " zuerst selbst entdecken."; return; }
            inv.RemoveItem(paymentName, offer.WoodCost);
            _pending = new PendingPayment { RequestId = System.Guid.NewGuid().ToString("N"), OfferId = offer.Id, RewardPrefab = offer.Prefab, PaymentPrefab = paymentPrefab, PaymentAmount = offer.WoodCost, WoodCost = offer.WoodCost };
            SavePending();
            SendStartRequest(_pending);
            _nextPendingRetry = Time.unscaledTime + 7f;
            _notice = "Auftrag wird gestartet ...";
        }

        /// <summary>
        /// Reads the ZDO of the stand whose window is open. With the window closed it returns
        /// ZDOID.None, and the server's range check then fails for any request not yet recorded.
        /// </summary>
        private ZDOID GetActiveWorkerId()
        {
            var netView = _openTrader != null ? _openTrader.GetComponent<ZNetView>() : null;
            var zdo = netView != null ? netView.GetZDO() : null;
            if (zdo == null)
            {
                Logger.LogWarning("Worker-ZDO fehlt beim Senden des Auftrags. NPC erneut ansprechen.");
                return ZDOID.None;
            }
            return zdo.m_uid;
        }

        /// <summary>
        /// The write order must match the read order in ReceiveStartRequest exactly. The cost and
        /// payment prefab are sent so the server can detect an offer changed since the client paid.
        /// </summary>
        private void SendStartRequest(PendingPayment payment)
        {
            var pkg = new ZPackage();
            pkg.Write(payment.RequestId);
            pkg.Write(payment.OfferId);
            pkg.Write(payment.WoodCost);
            pkg.Write(string.IsNullOrWhiteSpace(payment.PaymentPrefab) ? "Wood" : payment.PaymentPrefab);
            pkg.Write(GetActiveWorkerId());
            pkg.Write(HasDiscovered(Player.m_localPlayer, payment.RewardPrefab));
            SendToServer("StartRequest", pkg);
        }

        /// <summary>
        /// Sends the job's request id and the stand's ZDO. The server answers with an Award when
        /// the job is ready, or otherwise with fresh status.
        /// </summary>
        private void SendClaimRequest()
        {
            if (_shownJob == null) return;
            var pkg = new ZPackage();
            pkg.Write(_shownJob.RequestId);
            pkg.Write(GetActiveWorkerId());
            SendToServer("ClaimRequest", pkg);
            _notice = "Erz wird angefordert ...";
        }

        /// <summary>
        /// 0 when no server peer is known, which is also the case on a player-hosted server, where
        /// this instance is the server.
        /// </summary>
        private static long GetServerPeerId()
        {
            var server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            return server == null ? 0L : server.m_uid;
        }

        /// <summary>
        /// Drops the call with a warning when no server peer is known and this instance is not the
        /// server. On a host, the call goes out with peer id 0.
        /// </summary>
        private static void SendToServer(string name, ZPackage pkg)
        {
            if (ZRoutedRpc.instance == null) return;
            long serverPeer = GetServerPeerId();
            if (serverPeer == 0L && (ZNet.instance == null || !ZNet.instance.IsServer()))
            {
                if (Log != null) Log.LogWarning("RPC '" + name + "' nicht gesendet: Server-Peer noch unbekannt.");
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(serverPeer, RpcPrefix + name, pkg);
        }

        private static void SendToPeer(long peerId, string name, ZPackage pkg)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(peerId, RpcPrefix + name, pkg);
        }

        // The owner key is the peer's platform host name. Fail closed when absent.
        private static string GetStableOwner(long peerId)
        {
            var peer = ZNet.instance != null ? ZNet.instance.GetPeer(peerId) : null;
            var host = peer != null && peer.m_socket != null ? peer.m_socket.GetHostName() : null;
            if (string.IsNullOrWhiteSpace(host)) throw new InvalidOperationException("Keine dauerhafte Plattformkennung fuer Peer " + peerId + ". Auftrag aus Sicherheitsgruenden abgelehnt.");
            return "platform:" + host.Trim();
        }

        /// <summary>
        /// Answers status for any client. EnsureServerData runs first, so the first request after
        /// startup loads the world's files.
        /// </summary>
        private void ReceiveStatusRequest(long sender, ZPackage pkg)
        {
            if (!IsAuthoritative()) return;
            try { EnsureServerData(); SendStatus(sender); }
            catch (Exception e) { Logger.LogError("StatusRequest fehlgeschlagen: " + e); }
        }

        /// <summary>
        /// Checks in order: packet shape, an already recorded request from this owner, stand range,
        /// an offer that still matches cost and payment, the client's discovery flag, and one
        /// unclaimed job per owner. The duplicate check runs before the range check, so a retry of
        /// a recorded request gets an accept even after the player has walked away.
        /// </summary>
        private void ReceiveStartRequest(long sender, ZPackage pkg)
        {
            if (!IsAuthoritative()) return;
            try
            {
                string requestId = pkg.ReadString();
                string offerId = pkg.ReadString();
                int woodCost = pkg.ReadInt();
                string paymentPrefab = pkg.ReadString();
                var workerId = pkg.ReadZDOID();
                bool discovered = pkg.ReadBool();

                Logger.LogInfo("StartRequest: Peer=" + sender + ", Angebot=" + offerId + ", Worker=" + workerId);

                // The 32-character length matches Guid.ToString("N"), and the cost bounds match
                // IsOfferValid.
                if (requestId.Length != 32 || woodCost < 1 || woodCost > 100000)
                {
                    SendStartResult(sender, requestId, false, "Ungueltige Auftragsdaten."); return;
                }
                EnsureServerData();
                string owner = GetStableOwner(sender);
                var existing = _serverSave.Jobs.FirstOrDefault(x => x.Owner == owner && x.RequestId == requestId);
                // An accept with fresh status lets a client that missed the first StartResult
                // clear its pending payment without paying twice.
                if (existing != null) { SendStartResult(sender, requestId, true, "Auftrag bereits erfasst."); SendStatus(sender); return; }
                if (!NearNpc(sender, workerId)) { SendStartResult(sender, requestId, false, "Du bist nicht in Reichweite des Bergarbeiters."); return; }
                var offer = _serverOffers.Offers.FirstOrDefault(o => o.Id == offerId);
                if (offer == null || !IsOfferValid(offer) || offer.WoodCost != woodCost || !string.Equals(GetPaymentPrefab(offer), paymentPrefab, StringComparison.Ordinal))
                { SendStartResult(sender, requestId, false, "Angebot ungueltig oder inzwischen geaendert."); return; }
                if (!discovered) { SendStartResult(sender, requestId, false, "Rohstoff noch nicht entdeckt."); return; }
                // Each owner holds at most one unclaimed job, which is why SendStatus reports a
                // single job.
                if (_serverSave.Jobs.Any(j => j.Owner == owner && !j.Claimed))
                { SendStartResult(sender, requestId, false, "Erst den bisherigen Auftrag abholen."); return; }

                var job = new JobRecord
                {
                    Owner = owner,
                    RequestId = requestId,
                    RewardPrefab = offer.Prefab,
                    RewardName = offer.Name,
                    RewardCount = offer.RewardAmount,
                    FinishAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + offer.Seconds,
                    Issued = false,
                    ReceiptId = System.Guid.NewGuid().ToString("N"),
                    Claimed = false
                };
                // If saving throws, the job is removed again so memory matches the file. The outer
                // catch logs the error and no StartResult is sent, so the client resends after 7
                // s.
                _serverSave.Jobs.Add(job);
                try { SaveServerData(); }
                catch { _serverSave.Jobs.Remove(job); throw; }
                SendStartResult(sender, requestId, true, "Bergarbeiter beauftragt!");
                SendStatus(sender);
                Logger.LogInfo("Auftrag erstellt fuer Peer " + owner + ": " + offer.Name);
            }
            catch (Exception e) { Logger.LogError("StartRequest: " + e); }
        }

        /// <summary>
        /// Range is checked before the data is loaded, then the owner's unclaimed job with this
        /// request id must have finished by the server clock; otherwise only status is returned.
        /// Issued is saved before the Award goes out. Repeat claims resend the same receipt id,
        /// which the client recognises.
        /// </summary>
        private void ReceiveClaimRequest(long sender, ZPackage pkg)
        {
            if (!IsAuthoritative()) return;
            try
            {
                string requestId = pkg.ReadString();
                var workerId = pkg.ReadZDOID();
                if (!NearNpc(sender, workerId)) { Logger.LogWarning("ClaimRequest abgewiesen: Kein gueltiger Bergarbeiter in Reichweite fuer Peer=" + sender); SendStatus(sender); return; }
                EnsureServerData();
                string owner = GetStableOwner(sender);
                var job = _serverSave.Jobs.FirstOrDefault(j => j.Owner == owner && j.RequestId == requestId && !j.Claimed);
                if (job == null || job.FinishAtUtc > DateTimeOffset.UtcNow.ToUnixTimeSeconds()) { SendStatus(sender); return; }
                if (!job.Issued) { job.Issued = true; try { SaveServerData(); } catch { job.Issued = false; throw; } }
                var reward = new ZPackage();
                reward.Write(job.RequestId); reward.Write(job.ReceiptId); reward.Write(job.RewardPrefab); reward.Write(job.RewardCount);
                SendToPeer(sender, "Award", reward);
            }
            catch (Exception e) { Logger.LogError("ClaimRequest: " + e); }
        }

        /// <summary>
        /// Marks a job claimed only when owner, request id and receipt id all match and an award
        /// was issued. A repeated ack finds it already claimed and only sends status. If the save
        /// fails, Claimed is reset.
        /// </summary>
        private void ReceiveClaimAck(long sender, ZPackage pkg)
        {
            if (!IsAuthoritative()) return;
            EnsureServerData();
            try
            {
                string id = pkg.ReadString();
                string receipt = pkg.ReadString();
                string owner = GetStableOwner(sender);
                var job = _serverSave.Jobs.FirstOrDefault(j => j.Owner == owner && j.RequestId == id && j.ReceiptId == receipt);
                if (job == null || !job.Issued) return;
                if (!job.Claimed) { job.Claimed = true; try { SaveServerData(); } catch { job.Claimed = false; throw; } Logger.LogInfo("Erzauftrag abgeholt: " + id); }
                SendStatus(sender);
            }
            catch (Exception e) { Logger.LogError("ClaimAck: " + e); }
        }


        /// <summary>
        /// Fields are written as request id, accept flag and message, matching ReceiveStartResult.
        /// </summary>
        private void SendStartResult(long target, string requestId, bool accepted, string message)
        {
            var pkg = new ZPackage();
            pkg.Write(requestId); pkg.Write(accepted); pkg.Write(message);
            SendToPeer(target, "StartResult", pkg);
        }

        /// <summary>
        /// Layout: server UTC seconds, offer count, seven fields per offer, a has-job flag, then
        /// six job fields. ReceiveStatus reads the same order. The owner's last unclaimed job is
        /// sent, and claimed jobs are never reported.
        /// </summary>
        private void SendStatus(long target)
        {
            string owner = GetStableOwner(target);
            var job = _serverSave.Jobs.LastOrDefault(j => j.Owner == owner && !j.Claimed);
            var pkg = new ZPackage();
            pkg.Write(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            pkg.Write(_serverOffers.Offers.Count);
            foreach (var o in _serverOffers.Offers) { pkg.Write(o.Id); pkg.Write(o.Name); pkg.Write(o.Prefab); pkg.Write(o.WoodCost); pkg.Write(o.RewardAmount); pkg.Write(o.Seconds); pkg.Write(GetPaymentPrefab(o)); }
            pkg.Write(job != null); if (job != null) { pkg.Write(job.RequestId); pkg.Write(job.RewardPrefab); pkg.Write(job.RewardName); pkg.Write(job.RewardCount); pkg.Write(job.FinishAtUtc); pkg.Write(job.Issued); }
            SendToPeer(target, "Status", pkg);
        }

        /// <summary>
        /// Accepted only from the server peer, or on a host from itself. The offer count must lie
        /// between 0 and 40 or the whole packet is dropped. The job counts as ready when
        /// FinishAtUtc ≤ the server time in this packet. The local shown state is replaced only
        /// after the complete packet has been read.
        /// </summary>
        private void ReceiveStatus(long sender, ZPackage pkg)
        {
            if (!IsFromServer(sender)) { Logger.LogWarning("Status verworfen: Absender=" + sender + ", erwarteter Server=" + GetServerPeerId()); return; }
            try
            {
                _serverClockAtResponse = pkg.ReadLong();
                _localClockAtResponse = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                int count = pkg.ReadInt(); if (count < 0 || count > 40) return;
                var list = new List<OreOffer>();
                for (int i = 0; i < count; i++) list.Add(new OreOffer { Id = pkg.ReadString(), Name = pkg.ReadString(), Prefab = pkg.ReadString(), WoodCost = pkg.ReadInt(), RewardAmount = pkg.ReadInt(), Seconds = pkg.ReadInt(), PaymentPrefab = pkg.ReadString() });
                bool hasJob = pkg.ReadBool();
                JobRecord job = null;
                if (hasJob) job = new JobRecord { RequestId = pkg.ReadString(), RewardPrefab = pkg.ReadString(), RewardName = pkg.ReadString(), RewardCount = pkg.ReadInt(), FinishAtUtc = pkg.ReadLong(), Issued = pkg.ReadBool() };
                // A job with FinishAtUtc 1,000,600 is ready in a status stamped 1,000,600 or
                // later, whatever the local clock says.
                bool jobReady = job != null && job.FinishAtUtc <= _serverClockAtResponse;
                // Announce only when this polling client actually transitions from a visibly active order to
                // ready. Guard across dialog close/reopen, reconnect to the same character, and polling races.
                if (job != null && jobReady && !HasRecordedCompletionNotice(job.RequestId))
                {
                    // The id is saved to the per-character receipts file first, so a reopen,
                    // reconnect or repeated poll does not announce the same job again.
                    RecordCompletionNotice(job.RequestId);
                    _returnNoticePending = "Der Erzarbeiter ist zurueckgekehrt und hat deinen Auftrag bearbeitet! Deine Erze stehen am Marktstand zur Abholung bereit.";
                    // If the worker is out or leaving, the return walk plays and UpdateTravel
                    // shows the message on arrival. Otherwise it is shown at once.
                    if (_travelState == 2 || _travelState == 1) StartReturn();
                    else { NotifyPlayer(_returnNoticePending); _returnNoticePending = null; }
                }
                else if (job != null && !jobReady && _travelState == 0 && _activeStand != null)
                {
                    // A new request id starts a fresh departure; an already tracked order puts the worker
                    // straight into the away state.
                    if (job.RequestId != _trackedJobId) StartDeparture();
                    else { PrepareTravelVisual(); if (_travelVisual != null) { _travelState = 2; SetTravelVisible(false); } }
                }
                _initialJobSync = false;
                _trackedJobId = job != null ? job.RequestId : null; _trackedJobReady = jobReady;
                _shownOffers = list; _shownJob = job; _hasReceivedStatus = true;
                // Clears the notice on a normal poll, but keeps messages about pending payments
                // and ready jobs.
                if (_windowOpen && _pending == null && !jobReady) _notice = list.Count == 0 && job == null ? "Server hat keine gueltigen Angebote." : "";
            }
            catch (Exception e) { Logger.LogWarning("Status response: " + e.Message); }
        }

        /// <summary>
        /// Ignores results for any id other than the current pending one, such as a late answer to
        /// a resend. On accept, the pending file is deleted, the departure starts, the window
        /// closes and status is refreshed. On reject, the payment is refunded.
        /// </summary>
        private void ReceiveStartResult(long sender, ZPackage pkg)
        {
            if (!IsFromServer(sender)) return;
            string id = pkg.ReadString(); bool accepted = pkg.ReadBool(); string message = pkg.ReadString();
            if (_pending == null || _pending.RequestId != id) return;
            if (accepted) { _pending = null; SavePending(); _notice = message; StartDeparture(); CloseWindow(); NotifyPlayer("Bergarbeiter beauftragt. Er macht sich auf den Weg!"); SendStatusRequest(); }
            else { _notice = "Abgelehnt: " + message + " Bezahlung wird erstattet."; RefundPending(); }
        }

        /// <summary>
        /// A receipt already recorded is acknowledged again without adding items, so a lost ack
        /// never doubles the reward. If the inventory is full, no ack is sent and the job stays
        /// issued, so a later claim gets the same receipt. On success the items are added, the
        /// receipt is saved and only then acknowledged.
        /// </summary>
        private void ReceiveAward(long sender, ZPackage pkg)
        {
            if (!IsFromServer(sender) || Player.m_localPlayer == null) return;
            try
            {
                string ackId = pkg.ReadString();
                string receiptId = pkg.ReadString();
                string rewardPrefab = pkg.ReadString();
                int amount = pkg.ReadInt();
                if (receiptId.Length != 32 || amount <= 0 || amount > 100000) return;
                LoadLocalDataIfNecessary();
                if (_receipts.Ids.Contains(receiptId)) { SendClaimAck(ackId, receiptId); return; }
                if (!TryAddItems(rewardPrefab, amount)) { _notice = "Nicht genug Inventarplatz! Platz schaffen und erneut abholen."; return; }
                _receipts.Ids.Add(receiptId); SaveReceipts(); _notice = "Erz erhalten: " + amount + " x " + rewardPrefab;
                SendClaimAck(ackId, receiptId);
                SendStatusRequest();
            }
            catch (Exception e) { Logger.LogError("Award: " + e); }
        }

        /// <summary>
        /// Echoes the request and receipt ids back to the server, which looks the job up by both.
        /// </summary>
        private void SendClaimAck(string id, string receipt)
        {
            var pkg = new ZPackage(); pkg.Write(id); pkg.Write(receipt); SendToServer("ClaimAck", pkg);
        }

        /// <summary>
        /// Checks the whole amount with CanAddItem before adding anything, then adds copies split
        /// by max stack size. For example, 250 items with a max stack of 100 go in as 100, 100 and
        /// 50.
        /// </summary>
        private bool TryAddItems(string prefabName, int amount)
        {
            if (ObjectDB.instance == null || Player.m_localPlayer == null) return false;
            var go = ObjectDB.instance.GetItemPrefab(prefabName);
            if (go == null || go.GetComponent<ItemDrop>() == null) return false;
            var inv = Player.m_localPlayer.GetInventory();
            var template = go.GetComponent<ItemDrop>().m_itemData.Clone();
            if (!inv.CanAddItem(template, amount)) return false;
            int maxStack = Math.Max(1, template.m_shared.m_maxStackSize);
            int remaining = amount;
            while (remaining > 0)
            {
                var item = template.Clone(); item.m_stack = Math.Min(remaining, maxStack);
                if (!inv.AddItem(item)) { Logger.LogError("Inventar AddItem fehlgeschlagen: " + prefabName + ", Rest=" + remaining); return false; }
                remaining -= item.m_stack;
            }
            return true;
        }

        /// <summary>
        /// Refunds the recorded payment item and amount, falling back to Wood and to WoodCost when
        /// those fields are blank or not positive. If the items do not fit, the pending record
        /// stays, so Update keeps resending the start request and each rejection tries the refund
        /// again.
        /// </summary>
        private void RefundPending()
        {
            if (_pending == null) return;
            string refundPrefab = string.IsNullOrWhiteSpace(_pending.PaymentPrefab) ? "Wood" : _pending.PaymentPrefab;
            int refundAmount = _pending.PaymentAmount > 0 ? _pending.PaymentAmount : _pending.WoodCost;
            if (!TryAddItems(refundPrefab, refundAmount)) { _notice = "Erstattung offen! Inventar leeren, dann erneut am Marktstand versuchen."; return; }
            _pending = null; SavePending(); _notice = "Bezahlung erfolgreich erstattet."; SendStatusRequest();
        }

        // ---------------- Server ----------------

        private bool IsAuthoritative()
        {
            // True on a dedicated server and on a player-hosted server alike; all server handlers
            // return early when it is false.
            return ZNet.instance != null && ZNet.instance.IsServer() && ZRoutedRpc.instance != null;
        }

        private static bool IsFromServer(long sender)
        {
            // The second branch lets a host accept messages it routed to itself, since a host has
            // no server peer id.
            return ZRoutedRpc.instance != null && (sender == GetServerPeerId() || ZNet.instance != null && ZNet.instance.IsServer() && sender == ZRoutedRpc.instance.m_id);
        }

        /// <summary>
        /// Checks that the ZDO exists on the server, that its prefab name equals the worker prefab
        /// name exactly, and that the peer's reference position lies within 9 m of it. Each failure
        /// is logged and returns false.
        /// </summary>
        private bool NearNpc(long sender, ZDOID workerId)
        {
            var peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
            if (peer == null) { Logger.LogWarning("NPC-Naehe: Kein ZNetPeer fuer RPC-Absender " + sender); return false; }

            var zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(workerId) : null;
            if (zdo == null) { Logger.LogWarning("NPC-Naehe: Worker-ZDO nicht auf Server gefunden (Peer=" + sender + ", ID=" + workerId + ")."); return false; }
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            if (prefab == null || prefab.name != NpcPrefabName) { Logger.LogWarning("NPC-Naehe: RPC-ZDO ist kein TelnorexOreWorker (Peer=" + sender + ", ID=" + workerId + ")."); return false; }
            float distance = Vector3.Distance(zdo.GetPosition(), peer.m_refPos);
            if (distance > 9.0f) { Logger.LogWarning("NPC-Naehe: Bergarbeiter zu weit entfernt (Peer=" + sender + ", Distanz=" + distance.ToString("0.0") + "m)."); return false; }
            return true;
        }

        /// <summary>
        /// Loads once per process. A jobs file that cannot be read, or has another schema, throws
        /// and leaves _serverSave null, so every later request tries again and the file is never
        /// overwritten. Offers are always rebuilt from config, not from the offers file, which is
        /// only rewritten when its JSON differs.
        /// </summary>
        private void EnsureServerData()
        {
            if (_serverSave != null) return;
            _worldKey = SafeFileName(ResolveWorldName());
            string jobsPath = Path.Combine(_dataFolder, "jobs-" + _worldKey + ".json");
            string offersPath = Path.Combine(_dataFolder, "offers-" + _worldKey + ".json");
            if (File.Exists(jobsPath))
            {
                try
                {
                    var loaded = DeserializeJobSave(File.ReadAllText(jobsPath));
                    if (loaded == null || loaded.Schema != 1) throw new InvalidDataException("Auftragsdatei ist ungueltig oder hat ein unbekanntes Schema.");
                    if (loaded.Jobs == null) loaded.Jobs = new List<JobRecord>();
                    _serverSave = loaded;
                }
                catch (Exception e) { Logger.LogError("Auftragsdatei nicht lesbar; Datei bleibt unveraendert: " + jobsPath + ": " + e); throw; }
            }
            else { _serverSave = new WorkerSave(); Logger.LogWarning("Keine Auftragsdatei gefunden; neue Weltdatei: " + jobsPath); }

            MigrateUnchangedWoodDefaults();
            _serverOffers = BuildConfiguredOfferBook();
            int configuredCount = _serverOffers.Offers.Count;
            var existingOffers = ReadJson<OfferBook>(offersPath);
            if (existingOffers == null || existingOffers.Offers == null || JsonUtility.ToJson(existingOffers) != JsonUtility.ToJson(_serverOffers))
            {
                try { SafeWriteJson(offersPath, _serverOffers); }
                catch (Exception e) { Logger.LogError("Angebote konnten nicht gespeichert werden: " + e); }
            }
            _offersConfigDirty = false;
            Logger.LogInfo("Worker-Daten geladen, Welt=" + _worldKey + ", Auftraege=" + _serverSave.Jobs.Count + ", Angebote=" + _serverOffers.Offers.Count + " von " + configuredCount);
            if (_serverOffers.Offers.Count == 0) Logger.LogWarning("Keine gueltigen Angebote. Prefab-Namen und ObjectDB-Initialisierung pruefen.");
        }

        /// <summary>
        /// Length caps of 40/60 characters, amounts from 1 to 100,000, and durations from 1 s to
        /// 2,592,000 s (30 days). The prefab checks are skipped while ObjectDB is null.
        /// </summary>
        private static bool IsOfferValid(OreOffer o)
        {
            return o != null &&
                   !string.IsNullOrWhiteSpace(o.Id) && o.Id.Length <= 40 &&
                   !string.IsNullOrWhiteSpace(o.Name) && o.Name.Length <= 60 &&
                   !string.IsNullOrWhiteSpace(o.Prefab) && o.Prefab.Length <= 60 &&
                   !string.IsNullOrWhiteSpace(GetPaymentPrefab(o)) && GetPaymentPrefab(o).Length <= 60 &&
                   o.WoodCost > 0 && o.WoodCost <= 100000 && o.RewardAmount > 0 && o.RewardAmount <= 100000 &&
                   o.Seconds >= 1 && o.Seconds <= 2592000 &&
                   (ObjectDB.instance == null || (ObjectDB.instance.GetItemPrefab(o.Prefab) != null && ObjectDB.instance.GetItemPrefab(GetPaymentPrefab(o)) != null));
        }

        /// <summary>
        /// Refuses to write while the file on disk holds more jobs than memory. A file with 5 jobs
        /// against 4 in memory throws, as does an unreadable file. Callers roll back their
        /// in-memory change when it throws.
        /// </summary>
        private void SaveServerData()
        {
            if (!IsAuthoritative() || _serverSave == null || string.IsNullOrEmpty(_worldKey)) throw new InvalidOperationException("Server-Auftragsdaten sind nicht initialisiert.");
            string path = Path.Combine(_dataFolder, "jobs-" + _worldKey + ".json");
            // Never let a write shrink the stored order list.
            if (File.Exists(path))
            {
                var current = DeserializeJobSave(File.ReadAllText(path));
                if (current == null || current.Schema != 1) throw new InvalidDataException("Auftragsdatei ungueltig. Bestehende Datei wird nicht ueberschrieben: " + path);
                int currentCount = current.Jobs != null ? current.Jobs.Count : 0;
                if (currentCount > _serverSave.Jobs.Count) throw new InvalidDataException("Auftragsverlust verhindert: Datensatzanzahl wuerde von " + currentCount + " auf " + _serverSave.Jobs.Count + " sinken: " + path);
            }
            SafeWriteJobSave(path, _serverSave);
            Logger.LogInfo("Auftragsdaten gesichert, Welt=" + _worldKey + ", Anzahl=" + _serverSave.Jobs.Count);
        }

        /// <summary>
        /// Keyed by the sanitized player name, so each character has its own pending and receipts
        /// files. On a change of character, the travel visual and the job tracking are reset before
        /// loading. A missing receipts file yields an empty book.
        /// </summary>
        private void LoadLocalDataIfNecessary()
        {
            if (Player.m_localPlayer == null) return;
            string key = SafeFileName(Player.m_localPlayer.GetPlayerName());
            if (key == _localCharacterKey && _receipts != null) return;
            if (_localCharacterKey != key)
            {
                ResetTravel();
                _initialJobSync = true; _trackedJobId = null;
            }
            _localCharacterKey = key;
            string paymentPath = Path.Combine(_dataFolder, "payment-" + key + ".json");
            _pending = ReadJson<PendingPayment>(paymentPath);
            _receipts = ReadJson<ReceiptBook>(Path.Combine(_dataFolder, "receipts-" + key + ".json")) ?? new ReceiptBook();
            if (_receipts.Ids == null) _receipts.Ids = new List<string>();
        }

        /// <summary>
        /// A null pending payment deletes the file, so a restart finds nothing to retry.
        /// </summary>
        private void SavePending()
        {
            if (_localCharacterKey == null) return;
            string path = Path.Combine(_dataFolder, "payment-" + _localCharacterKey + ".json");
            if (_pending == null) { if (File.Exists(path)) File.Delete(path); }
            else SafeWriteJson(path, _pending);
        }

        /// <summary>
        /// Loads local data first, so the check reads the current character's list.
        /// </summary>
        private bool HasRecordedCompletionNotice(string jobId)
        {
            LoadLocalDataIfNecessary();
            return _receipts != null && _receipts.NotifiedJobs != null && _receipts.NotifiedJobs.Contains(jobId);
        }

        /// <summary>
        /// Adds the job id only once and saves the receipts file at once.
        /// </summary>
        private void RecordCompletionNotice(string jobId)
        {
            LoadLocalDataIfNecessary();
            if (_receipts == null) return;
            if (_receipts.NotifiedJobs == null) _receipts.NotifiedJobs = new List<string>();
            if (_receipts.NotifiedJobs.Contains(jobId)) return;
            _receipts.NotifiedJobs.Add(jobId);
            SaveReceipts();
        }

        private void SaveReceipts()
        {
            if (_localCharacterKey != null) SafeWriteJson(Path.Combine(_dataFolder, "receipts-" + _localCharacterKey + ".json"), _receipts);
        }

        /// <summary>
        /// Tries ZNet.GetWorldName through reflection, then the m_world field's m_name. Any failure
        /// or null ZNet falls back to "Dedicated".
        /// </summary>
        private static string ResolveWorldName()
        {
            try
            {
                var z = ZNet.instance;
                if (z != null)
                {
                    var method = AccessTools.Method(typeof(ZNet), "GetWorldName");
                    if (method != null) return Convert.ToString(method.Invoke(z, null));
                    var field = AccessTools.Field(typeof(ZNet), "m_world");
                    var world = field != null ? field.GetValue(z) : null;
                    if (world != null) { var name = AccessTools.Field(world.GetType(), "m_name"); if (name != null) return Convert.ToString(name.GetValue(world)); }
                }
            }
            catch { }
            return "Dedicated";
        }

        /// <summary>
        /// Replaces invalid file-name characters, then keeps only letters, digits, '_' and '-';
        /// "Björn Eisen!" becomes "BjörnEisen". Blank or fully stripped names become "unknown", and
        /// results are cut to 60 characters.
        /// </summary>
        private static string SafeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) name = "unknown";
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            name = new string(name.Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-').ToArray());
            return name.Length > 60 ? name.Substring(0, 60) : (name.Length > 0 ? name : "unknown");
        }

        /// <summary>
        /// Returns null for a missing file and also for a read or parse error, which is logged, so
        /// callers treat both the same.
        /// </summary>
        private static T ReadJson<T>(string path) where T : class
        {
            try { return File.Exists(path) ? JsonUtility.FromJson<T>(File.ReadAllText(path)) : null; }
            catch (Exception e) { if (Log != null) Log.LogError("Datei konnte nicht gelesen werden: " + path + ": " + e); return null; }
        }

        /// <summary>
        /// The jobs file uses DataContractJsonSerializer, while the other files use JsonUtility.
        /// Jobs must be read and written only through these two helpers.
        /// </summary>
        private static WorkerSave DeserializeJobSave(string json)
        {
            // Single source of truth for both load and post-write validation.
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            { return (WorkerSave)new DataContractJsonSerializer(typeof(WorkerSave)).ReadObject(stream); }
        }

        private static string SerializeJobSave(WorkerSave save)
        {
            using (var stream = new MemoryStream())
            { new DataContractJsonSerializer(typeof(WorkerSave)).WriteObject(stream, save); return Encoding.UTF8.GetString(stream.ToArray()); }
        }

        /// <summary>
        /// Serializes the jobs and parses the text back, comparing count and the key fields of each
        /// job. It writes a BOM-less .tmp file and parses that too. Only then does it replace the
        /// real file, keeping the old one as .bak. Any mismatch throws before the real file is
        /// touched.
        /// </summary>
        private static void SafeWriteJobSave(string path, WorkerSave data)
        {
            if (data == null || data.Schema != 1 || data.Jobs == null) throw new InvalidDataException("Auftragsdaten nicht initialisiert.");
            string tmp = path + ".tmp";
            string json = SerializeJobSave(data);
            var roundTrip = DeserializeJobSave(json);
            if (roundTrip == null || roundTrip.Schema != 1 || roundTrip.Jobs == null || roundTrip.Jobs.Count != data.Jobs.Count) throw new InvalidDataException("Auftrags-Serialisierung fehlgeschlagen: Anzahl stimmt nicht.");
            for (int i = 0; i < data.Jobs.Count; i++)
            {
                var a = data.Jobs[i]; var b = roundTrip.Jobs[i];
                if (a == null || b == null || a.Owner != b.Owner || a.RequestId != b.RequestId || a.RewardPrefab != b.RewardPrefab || a.RewardCount != b.RewardCount || a.FinishAtUtc != b.FinishAtUtc || a.Issued != b.Issued || a.ReceiptId != b.ReceiptId || a.Claimed != b.Claimed) throw new InvalidDataException("Auftrags-Serialisierung fehlerhaft an Index " + i);
            }
            File.WriteAllText(tmp, json, new UTF8Encoding(false));
            var parsed = DeserializeJobSave(File.ReadAllText(tmp));
            if (parsed == null || parsed.Jobs == null || parsed.Jobs.Count != data.Jobs.Count) throw new InvalidDataException("Auftragsdatei nach Schreiben nicht lesbar: " + tmp);
            if (File.Exists(path))
            {
                try { File.Replace(tmp, path, path + ".bak"); }
                catch (PlatformNotSupportedException) { File.Copy(path, path + ".bak", true); File.Copy(tmp, path, true); File.Delete(tmp); }
            }
            else File.Move(tmp, path);
        }

        /// <summary>
        /// Writes JsonUtility output to a .tmp file and then swaps it in with File.Replace, keeping
        /// a .bak. Where File.Replace is not supported, the same result is built with copies and a
        /// delete.
        /// </summary>
        private static void SafeWriteJson(string path, object data)
        {
            string tmp = path + ".tmp";
            string json = JsonUtility.ToJson(data, true);
            File.WriteAllText(tmp, json);
            if (File.Exists(path))
            {
                try
                {
                    File.Replace(tmp, path, path + ".bak");
                }
                catch (PlatformNotSupportedException)
                {
                    File.Copy(path, path + ".bak", true);
                    File.Copy(tmp, path, true);
                    File.Delete(tmp);
                }
            }
            else
            {
                File.Move(tmp, path);
            }
        }
    }
}
