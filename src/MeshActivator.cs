/*
 * Adds an extra skinned mesh to a character model after it spawns. Start waits five frames, then
 * Register finds a named reference object near this one and takes the CharacterModel above it. It
 * copies the reference renderer's root bone and bone list so this mesh deforms with the same
 * skeleton, and picks a material. The renderer is then added to, or updated in,
 * CharacterModel.baseRendererInfos, materials are refreshed, and the object is set to its
 * configured active state. Any failed lookup logs a warning and leaves the mesh unregistered.
 */
using System.Collections;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Kiera_Merc
{
    /// <summary>
    /// Attach to a mesh GameObject under a skin hierarchy; always sets SkinnedMeshRenderer.rootBone/bones
    /// from a referenced object in hierarchy, then during Start() registers this renderer into
    /// CharacterModel.baseRendererInfos using the configured RendererInfo settings.
    /// </summary>
    public class MeshActivator : MonoBehaviour
    {
        [System.Serializable]
        public struct CustomRendererInfo
        {
            [Tooltip("Direct material asset reference from your asset bundle or project.")]
            public Material material;
            /// <summary>
            /// Register reads this path only when material is empty, so a directly assigned
            /// material is used first.
            /// </summary>
            [Tooltip("Addressable path to load an in-game vanilla material (e.g., 'RoR2/Base/Mage/matMage.mat'). Takes precedence if specified.")]
            public string addressableMaterialPath;
            [Tooltip("Whether this renderer ignores visual status overlays (e.g., stealth, low health red tint).")]
            public bool ignoreOverlays;
            [Tooltip("Shadow casting mode for this renderer.")]
            public ShadowCastingMode shadowCastingMode;
        }

        [Header("Reference Settings")]
        [Tooltip("Name of the in-game original mesh object to look for, e.g. 'MageMesh' or 'MageCapeMesh'.")]
        public string referenceObjectName = "MageMesh";

        [Tooltip("Active state applied once the mesh has been registered.")]
        public bool initialActiveState = true;

        [Header("Renderer & Material Configuration")]
        [Tooltip("Custom configuration for the renderer info applied to the CharacterModel.")]
        public CustomRendererInfo customRendererInfo = new CustomRendererInfo
        {
            shadowCastingMode = ShadowCastingMode.On,
            ignoreOverlays = false
        };

        private CharacterModel characterModel;
        private SkinnedMeshRenderer ownRenderer;
        private bool registered;

        /// <summary>
        /// A Start that returns IEnumerator runs as a coroutine, so the yields delay registration
        /// without blocking the frame.
        /// </summary>
        private IEnumerator Start()
        {
            // Wait a few frames so the whole prefab hierarchy (reference object + this one) is instantiated.
            for (var i = 0; i < 5; i++) yield return null;
            Register();
        }

        private void Register()
        {
            // registered is set only after a successful upsert, so every early return leaves it
            // false.
            if (registered) return;

            ownRenderer = GetComponent<SkinnedMeshRenderer>();
            if (!ownRenderer)
            {
                Debug.LogWarning($"[MeshActivator] '{name}' has no SkinnedMeshRenderer.", this);
                return;
            }

            var reference = FindReference();
            if (!reference)
            {
                Debug.LogWarning($"[MeshActivator] '{name}': no object named '{referenceObjectName}' found in its hierarchy.", this);
                return;
            }

            // Searches above the reference first and then above this object, so the reference may
            // sit in a different branch of the hierarchy.
            characterModel = reference.GetComponentInParent<CharacterModel>();
            if (!characterModel) characterModel = GetComponentInParent<CharacterModel>();
            if (!characterModel)
            {
                Debug.LogWarning($"[MeshActivator] '{name}': no CharacterModel found above '{reference.name}'.", this);
                return;
            }

            // Unconditionally set rootBone and bones from the reference skinned renderer.
            var refRenderer = reference.GetComponent<SkinnedMeshRenderer>();
            // Falls back to the reference's descendants, inactive ones included, for references
            // whose renderer sits on a child.
            if (!refRenderer) refRenderer = reference.GetComponentInChildren<SkinnedMeshRenderer>(true);

            if (refRenderer)
            {
                ownRenderer.rootBone = refRenderer.rootBone;
                // Bone order must match the order this mesh was skinned against, because the
                // mesh's bone indices refer to positions in this array.
                ownRenderer.bones = refRenderer.bones;
            }
            else
            {
                Debug.LogWarning($"[MeshActivator] '{reference.name}' has no SkinnedMeshRenderer to copy bones from.", this);
            }

            // 1. Resolve the material
            Material finalMaterial = customRendererInfo.material;

            // 2. If no material is set and an addressable path is provided, load it
            if (!finalMaterial && !string.IsNullOrEmpty(customRendererInfo.addressableMaterialPath))
            {
                // WaitForCompletion blocks the main thread until the load finishes.
                AsyncOperationHandle<Material> handle = Addressables.LoadAssetAsync<Material>(customRendererInfo.addressableMaterialPath);
                finalMaterial = handle.WaitForCompletion();
                
                if (!finalMaterial)
                {
                    Debug.LogWarning($"[MeshActivator] Failed to load material via Addressables path: '{customRendererInfo.addressableMaterialPath}'. Falling back to sharedMaterial.", this);
                }
            }

            // 3. Fallback to the current renderer's material if no custom material is provided or loaded
            if (!finalMaterial)
            {
                // This is the last resort, and it may itself be null if the renderer has no
                // material.
                finalMaterial = ownRenderer.sharedMaterial;
            }

            // 4. Create and populate the new RendererInfo strictly using public instance fields
            var rendererInfo = new CharacterModel.RendererInfo
            {
                renderer = ownRenderer,
                defaultMaterial = finalMaterial,
                defaultShadowCastingMode = customRendererInfo.shadowCastingMode,
                ignoreOverlays = customRendererInfo.ignoreOverlays
            };

            // infos points at the model's own array, so replacing an element in place updates
            // CharacterModel directly; only growth needs Array.Resize, which swaps in a new array
            // through the ref. Example: with 3 infos and no match, the array becomes length 4 and
            // the new info lands at index 3.
            var infos = characterModel.baseRendererInfos;
            var existingIndex = -1;
            for (var i = 0; i < infos.Length; i++)
            {
                // Matching by renderer means an existing entry for this renderer is replaced
                // rather than duplicated.
                if (infos[i].renderer == ownRenderer)
                {
                    existingIndex = i;
                    break;
                }
            }

            if (existingIndex >= 0)
            {
                infos[existingIndex] = rendererInfo;
            }
            else
            {
                System.Array.Resize(ref characterModel.baseRendererInfos, infos.Length + 1);
                characterModel.baseRendererInfos[characterModel.baseRendererInfos.Length - 1] = rendererInfo;
            }

            registered = true;
            // Reapplies materials so the new entry's default material and shadow mode take effect.
            characterModel.UpdateMaterials();
            // Runs after registration, so a mesh set inactive here still keeps its RendererInfo
            // entry.
            gameObject.SetActive(initialActiveState);
        }

        /// <summary>
        /// Look up the reference object walking up the parent hierarchy, then inside each
        /// ancestor's own hierarchy (excluding this object's own subtree).
        /// </summary>
        private Transform FindReference()
        {
            // An empty name never matches anything.
            if (string.IsNullOrEmpty(referenceObjectName)) return null;

            // Walks outward one ancestor at a time, so the nearest level that holds a match wins.
            // At each level the ancestor's whole subtree is searched, inactive objects included,
            // in GetComponentsInChildren order.
            for (var ancestor = transform.parent; ancestor; ancestor = ancestor.parent)
            {
                if (ancestor.name == referenceObjectName) return ancestor;

                foreach (var child in ancestor.GetComponentsInChildren<Transform>(true))
                {
                    // Skips this object and its descendants, so a child sharing the reference name
                    // is never picked.
                    if (child == transform || child.IsChildOf(transform)) continue;
                    if (child.name == referenceObjectName) return child;
                }
            }

            return null;
        }
    }
}
