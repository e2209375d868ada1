// Stand-in for the Jotunn mod library, which needs the game: the prefab registry with its
// vanilla-prefabs event and cloned prefabs, the piece registry with PieceConfig and CustomPiece,
// GUI input blocking, and ConfigurationManagerAttributes (IsAdminOnly marks the entries that the
// server's values override on every client).
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main { public const string ModGuid = "com.jotunn.jotunn"; }
}

namespace Jotunn.Utils
{
    public class ConfigurationManagerAttributes { public bool? IsAdminOnly; }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public bool Recover;
    }

    public class PieceConfig
    {
        public string Name;
        public string Description;
        public string PieceTable;
        public string Category;
        public Sprite Icon;
        public readonly List<RequirementConfig> Requirements = new List<RequirementConfig>();
        public void AddRequirement(string item, int amount, bool recover)
            => Requirements.Add(new RequirementConfig { Item = item, Amount = amount, Recover = recover });
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }

        /// <summary>Applies the config to the prefab's Piece: name, description, icon and requirements.</summary>
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            PieceTable = pieceConfig.PieceTable;
            Piece = piecePrefab.GetComponent<Piece>() ?? piecePrefab.AddComponent<Piece>();
            Piece.m_name = pieceConfig.Name;
            Piece.m_description = pieceConfig.Description;
            Piece.m_icon = pieceConfig.Icon;
            Piece.m_resources = pieceConfig.Requirements.Select(r => new Piece.Requirement
            {
                m_resItem = Managers.PrefabManager.Instance.GetPrefab(r.Item)?.GetComponent<ItemDrop>(),
                m_amount = r.Amount,
                m_recover = r.Recover
            }).ToArray();
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        private readonly Dictionary<string, GameObject> _custom = new Dictionary<string, GameObject>();
        private GameObject _container;

        /// <summary>The host calls this once the game's prefabs (ZNetScene, ObjectDB) are loaded.</summary>
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject GetPrefab(string name)
        {
            if (_custom.TryGetValue(name, out var custom) && custom != null) return custom;
            var fromScene = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            return fromScene ?? (ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null);
        }

        /// <summary>Copies the prefab under an inactive container, so the copy's components do not wake.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (_container == null) { _container = new GameObject("JotunnPrefabs"); _container.SetActive(false); }
            var clone = UnityEngine.Object.Instantiate(baseObject, _container.transform, false);
            clone.name = name;
            _custom[name] = clone;
            return clone;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();

        /// <summary>Refuses a second piece of the same name; makes the prefab known to ZNetScene.</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece?.PiecePrefab == null || _pieces.Any(p => p.PiecePrefab.name == customPiece.PiecePrefab.name)) return false;
            _pieces.Add(customPiece);
            ZNetScene.instance?.AddPrefab(customPiece.PiecePrefab);
            return true;
        }

        public CustomPiece GetPiece(string name) => _pieces.FirstOrDefault(p => p.PiecePrefab.name == name);
    }

    public static class GUIManager
    {
        /// <summary>True while a mod's window holds the game's keyboard and mouse input.</summary>
        public static bool InputBlocked { get; private set; }
        public static void BlockInput(bool state) => InputBlocked = state;
    }
}
