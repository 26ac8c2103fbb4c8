// Stand-in for the game (namespace RoR2): the types the plug-in touches, and the game's content
// that it reads: the MercBody prefab with its default skin, the HGStandard shader and the English
// strings. Game.Load and Game.Boot are not the game's API: they do what the game does at start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MonoMod.RuntimeDetour.HookGen;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour { }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class CharacterModel : MonoBehaviour
    {
        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];

        public void UpdateMaterials()
        {
            foreach (var info in baseRendererInfos)
            {
                // Only the material is set here, while the game's CharacterModel also puts
                // material overlays on renderers that do not ignore them.
                if (info.renderer) info.renderer.sharedMaterial = info.defaultMaterial;
            }
        }

        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays, hideOnDeath, ignoresMaterialOverrides;
        }

        public struct LightInfo
        {
            public Light light;
            public Color defaultColor;
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        readonly List<GameObject> spawned = new List<GameObject>();

        /// <summary>
        /// As the game does for a spawned body: what the last skin spawned goes, the skin's
        /// references are found in this model by their path from its rootObject, and its parts apply.
        /// </summary>
        public void ApplySkin(int skinIndex)
        {
            spawned.ForEach(Destroy);
            spawned.Clear();
            var skin = skins[skinIndex];
            // baseSkins are ignored in this stub, while the game builds a skin on its base skins
            // before its own parts.
            var parameters = skin.skinDefParams;
            T Here<T>(Component original) where T : Component =>
                transform.Find(Util.BuildPrefabTransformPath(skin.rootObject.transform, original.transform))?.GetComponent<T>();

            foreach (var activation in parameters.gameObjectActivations)
            {
                var target = Here<Transform>(activation.gameObject.transform);
                if (!activation.spawnPrefabOnModelObject)
                {
                    target.gameObject.SetActive(activation.shouldActivate);
                    continue;
                }
                var instance = Instantiate(activation.prefab, target);
                instance.transform.localPosition = activation.localPosition;
                instance.transform.localEulerAngles = activation.localRotation;
                instance.transform.localScale = activation.localScale;
                spawned.Add(instance);
            }
            var model = GetComponent<CharacterModel>();
            model.baseRendererInfos = parameters.rendererInfos.Select(info =>
            {
                info.renderer = Here<Renderer>(info.renderer);
                return info;
            }).ToArray();
            foreach (var replacement in parameters.meshReplacements) Here<SkinnedMeshRenderer>(replacement.renderer).sharedMesh = replacement.mesh;
            foreach (var lightInfo in parameters.lightReplacements) Here<Light>(lightInfo.light).color = lightInfo.defaultColor;
            model.UpdateMaterials();
        }
    }

    public class SkinDef : ScriptableObject
    {
        public SkinDefParams skinDefParams;
        public string nameToken;
        public GameObject rootObject;
        public Sprite icon;
        public UnlockableDef unlockableDef;
        public SkinDef[] baseSkins;
    }

    public class SkinDefParams : ScriptableObject
    {
        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public MeshReplacement[] meshReplacements = new MeshReplacement[0];
        public CharacterModel.LightInfo[] lightReplacements = new CharacterModel.LightInfo[0];
        public MinionSkinReplacement[] minionSkinReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;

        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate, spawnPrefabOnModelObject;
            public GameObject prefab;
            public Vector3 localPosition, localRotation, localScale;
        }

        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        public struct MinionSkinReplacement { }
        public struct ProjectileGhostReplacement { }
    }

    public class UnlockableDef : ScriptableObject { }

    public class ResourceAvailability
    {
        bool available;
        Action onAvailable;

        // Runs at once when already available.
        public void CallWhenAvailable(Action callback)
        {
            if (available) callback();
            else onAvailable += callback;
        }

        internal void MakeAvailable()
        {
            available = true;
            onAvailable?.Invoke();
            onAvailable = null;
        }
    }

    public static class BodyCatalog
    {
        public static ResourceAvailability availability = new ResourceAvailability();
        internal static GameObject[] bodyPrefabs = new GameObject[0];

        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(b => b.name == bodyName);
    }

    public class Language
    {
        public static Language currentLanguage;
        readonly Dictionary<string, string> ownStrings;
        readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public Language(Dictionary<string, string> ownStrings) { this.ownStrings = ownStrings; }

        // Hooked: runs through the hooks added for it, the language's own loading last.
        public void LoadStrings() => HookEndpointManager.Run(typeof(Language).GetMethod(nameof(LoadStrings)), self =>
        {
            foreach (var pair in self.ownStrings) self.SetStringByToken(pair.Key, pair.Value);
        }, this);

        public void SetStringByToken(string token, string localizedString) => strings[token] = localizedString;

        public static string GetString(string token) => currentLanguage.strings.TryGetValue(token, out var value) ? value : token;
    }

    public static class Util
    {
        public static string BuildPrefabTransformPath(Transform rootTransform, Transform childTransform)
        {
            var names = new List<string>();
            for (var t = childTransform; t && t != rootTransform; t = t.parent) names.Insert(0, t.name);
            return string.Join("/", names);
        }
    }

    /// <summary>
    /// Not the game's API: the game's start, split where plug-ins load in between.
    /// </summary>
    public static class Game
    {
        const string Content = @"
RoR2/Base/Shaders/HGStandard.shader
RoR2/Base/Merc/matMerc.mat
RoR2/Base/Merc/matMercSword.mat
RoR2/Base/Merc/MercMesh.mesh
RoR2/Base/Merc/MercSwordMesh.mesh
RoR2/Base/Merc/MercBody.prefab
 MercBody | RoR2.CharacterBody | RoR2.ModelLocator modelTransform=mdlMerc
  mdlMerc | RoR2.CharacterModel body= | RoR2.ModelSkinController
   MercArmature
    ROOT
     base
      pelvis
       thigh.l
        calf.l
         foot.l
          toe.l
       thigh.r
        calf.r
         foot.r
          toe.r
      stomach
       chest
        SwingCenter
         SwordBase
          Point Light | UnityEngine.Light
   MercMesh | UnityEngine.SkinnedMeshRenderer rootBone=mdlMerc/MercArmature/ROOT sharedMaterial=RoR2/Base/Merc/matMerc.mat sharedMesh=RoR2/Base/Merc/MercMesh.mesh
   MercSwordMesh | UnityEngine.SkinnedMeshRenderer rootBone=mdlMerc/MercArmature/ROOT/base/stomach/chest/SwingCenter sharedMaterial=RoR2/Base/Merc/matMercSword.mat sharedMesh=RoR2/Base/Merc/MercSwordMesh.mesh
";

        /// <summary>
        /// Loads the game's content before plug-ins load: the addressable catalog and the MercBody
        /// prefab with its default skin. The body catalog is not available yet.
        /// </summary>
        public static GameObject Load()
        {
            Addressables.catalog = AssetBundle.LoadFromStream(new MemoryStream(Encoding.UTF8.GetBytes(Content)));
            BodyCatalog.availability = new ResourceAvailability();
            BodyCatalog.bodyPrefabs = new GameObject[0];
            var body = Addressables.catalog.LoadAsset<GameObject>("RoR2/Base/Merc/MercBody.prefab");
            var mdl = body.GetComponent<ModelLocator>().modelTransform;
            var armature = mdl.Find("MercArmature/ROOT");
            var swing = armature.Find("base/stomach/chest/SwingCenter");
            var renderers = mdl.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            renderers[0].bones = armature.GetComponentsInChildren<Transform>(true).Where(t => !t.IsChildOf(swing)).ToArray();
            renderers[1].bones = swing.GetComponentsInChildren<Transform>(true);
            var shader = Addressables.catalog.LoadAsset<Shader>("RoR2/Base/Shaders/HGStandard.shader");
            foreach (var r in renderers) r.sharedMaterial.shader = shader;
            var model = mdl.GetComponent<CharacterModel>();
            model.baseRendererInfos = renderers.Select(r => new CharacterModel.RendererInfo { renderer = r, defaultMaterial = r.sharedMaterial, defaultShadowCastingMode = ShadowCastingMode.On }).ToArray();
            var light = mdl.GetComponentInChildren<Light>(true);
            light.color = new Color(0.2f, 0.6f, 1f, 1f);
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skinMercDefault";
            skin.nameToken = "MERC_DEFAULT_SKIN_NAME";
            skin.rootObject = mdl.gameObject;
            skin.skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>();
            skin.skinDefParams.rendererInfos = model.baseRendererInfos;
            skin.skinDefParams.meshReplacements = renderers.Select(r => new SkinDefParams.MeshReplacement { renderer = r, mesh = r.sharedMesh }).ToArray();
            skin.skinDefParams.lightReplacements = new[] { new CharacterModel.LightInfo { light = light, defaultColor = light.color } };
            mdl.GetComponent<ModelSkinController>().skins = new[] { skin };
            return body;
        }

        /// <summary>
        /// After plug-ins load: the body catalog holds the given bodies and becomes available, then
        /// the English strings load.
        /// </summary>
        public static void Boot(params GameObject[] bodies)
        {
            BodyCatalog.bodyPrefabs = bodies;
            BodyCatalog.availability.MakeAvailable();
            Language.currentLanguage = new Language(new Dictionary<string, string>
            {
                ["MERC_BODY_NAME"] = "Mercenary",
                ["MERC_DEFAULT_SKIN_NAME"] = "Default",
            });
            Language.currentLanguage.LoadStrings();
        }
    }
}

// Dynamic bones live outside the game's namespace.
public class DynamicBone : MonoBehaviour
{
    public List<DynamicBoneCollider> m_Colliders = new List<DynamicBoneCollider>();
}

public class DynamicBoneCollider : MonoBehaviour { }
