/*
 * Restyles the child transform named TelnorexPermanentOreMarketVisual, trying again every four
 * seconds of unscaled time until it succeeds. Update gets a roof material and a wood material
 * through FromPrefab, which looks in ZNetScene first and in Jotunn's PrefabManager second. It then
 * gives every renderer under the market its own copy of one of these materials, tinted by the
 * renderer's name. Next, AddVanillaDecorations places mesh copies of chest and tankard prefabs,
 * using AddVanillaVisual and the recursive CopyModelMeshes. Any exception leaves _ready false, so
 * the next retry runs the whole pass again.
 */
using System.Linq;
using UnityEngine;

namespace Telnorex.ResourceWorkers {
    public sealed class OreMarketMaterialRuntime : MonoBehaviour {
        /// <summary>
        /// Set true after a full pass, or when the market child is missing; once it is true, Update
        /// does no more work.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Update does nothing until unscaled time reaches this value; it is moved four seconds
        /// ahead on every attempt.
        /// </summary>
        private float _nextRetry;

        /// <summary>
        /// Returns the shared material of the first enabled renderer that is not a particle or
        /// skinned renderer and whose material has a main texture. If no material has a texture, it
        /// returns the first usable material; if the prefab or a usable renderer is missing, it
        /// returns null. Inactive children are searched too.
        /// </summary>
        private static Material FromPrefab(string name) {
            GameObject prefab = null;
            // ZNetScene.instance is null until the game scene exists, so it is checked before the
            // lookup.
            if (ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null) prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
            if (prefab == null) return null;
            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            Material fallback = null;
            for (int i = 0; i < renderers.Length; i++) {
                Renderer r = renderers[i];
                if (r == null || !r.enabled || r.sharedMaterial == null || r.sharedMaterial.shader == null) continue;
                if (r is ParticleSystemRenderer || r is SkinnedMeshRenderer) continue;
                if (r.sharedMaterial.mainTexture != null) return r.sharedMaterial;
                if (fallback == null) fallback = r.sharedMaterial;
            }
            return fallback;
        }

        /// <summary>
        /// Mirrors source's hierarchy under target and counts the renderers copied in the whole
        /// subtree. A renderer is copied only when all of its materials exist, are textured and
        /// lack _EMISSION. Every child still gets a new GameObject, so branches with nothing copied
        /// stay as empty transforms.
        /// </summary>
        private static int CopyModelMeshes(Transform source, Transform target, bool isRoot) {
            // The root keeps the position, yaw and scale that AddVanillaVisual gave it; only
            // descendants take the prefab's local transform.
            if (!isRoot) {
                target.localPosition = source.localPosition;
                target.localRotation = source.localRotation;
                target.localScale = source.localScale;
            }

            int copied = 0;
            var mesh = source.GetComponent<MeshFilter>();
            var renderer = source.GetComponent<MeshRenderer>();
            if (mesh != null && mesh.sharedMesh != null && renderer != null && renderer.enabled && renderer.sharedMaterials != null && renderer.sharedMaterials.Length > 0) {
                bool visibleMaterial = renderer.sharedMaterials.All(m =>
                    m != null && m.shader != null && m.mainTexture != null && !m.IsKeywordEnabled("_EMISSION"));
                if (visibleMaterial) {
                    target.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh.sharedMesh;
                    var copy = target.gameObject.AddComponent<MeshRenderer>();
                    copy.sharedMaterials = renderer.sharedMaterials;
                    copy.enabled = renderer.enabled;
                    copied++;
                }
            }

            for (int i = 0; i < source.childCount; i++) {
                var child = source.GetChild(i);
                var copyChild = new GameObject(child.name).transform;
                copyChild.SetParent(target, false);
                copyChild.gameObject.SetActive(child.gameObject.activeSelf);
                copied += CopyModelMeshes(child, copyChild, false);
            }

            return copied;
        }

        // Runtime-Look: echte Meshes eines fertigen Jotunn-/Valheim-Modells.
        // Animation, Physik, Lampen, Emission und leere Partikelvisuals bleiben aus.
        private static bool AddVanillaVisual(Transform market, string decorationName, string prefabName,
            Vector3 pos, float scale, float yaw) {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null) prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefabName);
            if (prefab == null) return false;

            var root = new GameObject("TelnorexVanillaDecoration_" + decorationName).transform;
            root.SetParent(market, false);
            root.localPosition = pos;
            root.localRotation = Quaternion.Euler(0f, yaw, 0f);
            root.localScale = Vector3.one * scale;

            var copiedMeshes = CopyModelMeshes(prefab.transform, root, true);
            // If nothing was copied, for example because every material was emissive, the empty
            // root is removed and false is returned so the caller logs a warning.
            if (copiedMeshes <= 0) {
                Object.Destroy(root.gameObject);
                return false;
            }

            return true;
        }

        private static void HideFallback(Transform market, string name) {
            var child = market.Find(name);
            if (child != null) child.gameObject.SetActive(false);
        }

        /// <summary>
        /// A failure only logs a warning, and the remaining decorations are still placed. Positions
        /// are local to the market, e.g. the left chest sits at x -0.97, scaled to 0.42 and turned
        /// 168 degrees about Y.
        /// </summary>
        private static void AddVanillaDecorations(Transform market) {
            if (!AddVanillaVisual(market, "TreasureChestLeft", "piece_chest_treasure",
                new Vector3(-0.97f, 0.91f, -0.69f), 0.42f, 168f))
                ResourceWorkersPlugin.Log?.LogWarning("Dekoration: linke Schatzkiste nicht verfuegbar.");
            if (!AddVanillaVisual(market, "TreasureChestRight", "piece_chest_treasure",
                new Vector3(0.82f, 0.91f, -0.86f), 0.42f, 195f))
                ResourceWorkersPlugin.Log?.LogWarning("Dekoration: rechte Schatzkiste nicht verfuegbar.");
            if (!AddVanillaVisual(market, "TankardLeft", "Tankard",
                new Vector3(-0.29f, 0.91f, -0.91f), 0.82f, -12f))
                ResourceWorkersPlugin.Log?.LogWarning("Dekoration: Tankard nicht verfuegbar.");
            if (!AddVanillaVisual(market, "TankardRight", "Tankard",
                new Vector3(1.30f, 0.91f, -0.67f), 0.82f, 31f))
                ResourceWorkersPlugin.Log?.LogWarning("Dekoration: zweiter Tankard nicht verfuegbar.");
        }

        private void Update() {
            if (_ready || Time.unscaledTime < _nextRetry) return;
            // The time is set before the attempt, so a missing material or an exception waits four
            // seconds instead of retrying every frame.
            _nextRetry = Time.unscaledTime + 4f;
            try {
                Material roofMaterial = FromPrefab("wood_roof") ?? FromPrefab("wood_roof_45");
                Material woodMaterial = FromPrefab("wood_beam_26") ?? FromPrefab("wood_beam")
                    ?? FromPrefab("wood_pole") ?? FromPrefab("wood_floor") ?? roofMaterial;
                // Returning here leaves _ready false, so the next retry looks the materials up
                // again.
                if (woodMaterial == null || roofMaterial == null) return;

                var market = transform.Find("TelnorexPermanentOreMarketVisual");
                if (market == null) { _ready = true; return; }
                foreach (var renderer in market.GetComponentsInChildren<Renderer>(true)) {
                    if (renderer == null) continue;
                    // Renderers whose names start with "Canopy" get the untinted roof material;
                    // all others get wood.
                    bool roof = renderer.gameObject.name.StartsWith("Canopy");
                    var prefabMaterial = roof ? roofMaterial : woodMaterial;
                    // roofMaterial cannot be null here, because of the earlier check.
                    if (prefabMaterial == null || prefabMaterial.shader == null) prefabMaterial = roofMaterial;
                    // Each renderer gets its own instance, so the tint does not change the
                    // prefab's shared material.
                    var material = new Material(prefabMaterial);
                    if (!roof && material.HasProperty("_Color")) {
                        // Names starting with "Ore" get grey (0.78, 0.76, 0.72); all other
                        // non-roof parts get brown (0.63, 0.38, 0.19).
                        Color tint = renderer.gameObject.name.StartsWith("Ore") ? new Color(0.78f, 0.76f, 0.72f, 1f)
                            : new Color(0.63f, 0.38f, 0.19f, 1f);
                        material.color = tint; // tint only a verified prefab-wood material
                    }
                    renderer.sharedMaterial = material;
                    renderer.enabled = true;
                }
                // The renderer array was collected before this call, so the added decoration
                // meshes keep their prefab materials untinted.
                AddVanillaDecorations(market);
                _ready = true;
            } catch (System.Exception e) {
                ResourceWorkersPlugin.Log?.LogWarning("Erzmarktstand-Materialien: " + e.Message);
            }
        }
    }
}
