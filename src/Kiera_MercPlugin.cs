/*
 * Adds a Kiera skin to the Mercenary body. On Start it binds a keyboard shortcut and shows it in
 * Risk of Options, loads an asset bundle embedded in the assembly, and schedules the skin build
 * for when the body catalog is ready; it also detours Language.LoadStrings to register the skin's
 * display name and gives bundle materials the game's HGStandard shader. The skin build finds the
 * MercBody prefab's model and its ModelSkinController, fills a SkinDef and its SkinDefParams
 * section by section, and appends the result to the controller's skins. Each section runs inside
 * Helpers.TryCatchThrow, so a failure surfaces as a FieldException naming the section, which may
 * wrap an ElementException carrying the failing element's index.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using RiskOfOptions;
using RiskOfOptions.Options;
using MonoMod.RuntimeDetour.HookGen;


namespace Kiera_Merc
{
    [BepInPlugin("com.BraneLor.Kiera_Merc", "Kiera_Merc", "1.0.0")]
	public class Kiera_MercPlugin : BaseUnityPlugin
	{
	    internal static Kiera_MercPlugin Instance { get; private set; }
		/// <summary>
		/// Null-conditional, so this is null until Start has set Instance; the logging calls in
		/// this file all run from the catalog callback that Start schedules.
		/// </summary>
		internal static ManualLogSource InstanceLogger => Instance?.Logger;
		public static AssetBundle assetBundle;
		/// <summary>
		/// Read each frame by MaskToggle.Update; it defaults to the top-row 0 key and can be
		/// rebound through the config file or the Risk of Options menu.
		/// </summary>
		public static ConfigEntry<KeyboardShortcut> Maskkeybind { get; private set; }
		
		/// <summary>
		/// Holds each material that LoadMaterialsWithReplacedShader has given the game shader; the
		/// shown code only adds to it.
		/// </summary>
		private static readonly List<Material> materialsWithRoRShader = new List<Material>();
		
		void Start()
		{
		    // Set first, because InstanceLogger and everything that logs through it go through
		    // Instance.
		    Instance = this;
			
			Maskkeybind = Config.Bind(
                "Kiera Merc", 
                "Mask KeyBind", 
                new KeyboardShortcut(KeyCode.Alpha0), 
                "KeyBind for Skin Mask Toggle"
            );

            ModSettingsManager.AddOption(new KeyBindOption(Maskkeybind));
			
            // The manifest resource name is the assembly's default namespace followed by the
            // embedded file name. The bundle is assigned here, before ReplaceShaders and the
            // catalog callback, because both read assetBundle.
            using(var assetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Kiera_Merc.branelorkiera_merc"))
            {
                assetBundle = AssetBundle.LoadFromStream(assetStream);
            }
            
            
            // Defers the skin build until BodyCatalog is ready, since the build locates MercBody
            // through BodyCatalog.FindBodyPrefab.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);
            
            
        
            // Installs a MonoMod detour: the handler receives the original LoadStrings as a
            // delegate plus the Language instance, and it is responsible for calling the original
            // itself.
            HookEndpointManager.Add(typeof(Language).GetMethod(nameof(Language.LoadStrings)), (Action<Action<Language>, Language>)LanguageLoadStrings);
                
                
            ReplaceShaders();
        
		}
		
		private static void ReplaceShaders()
        {
            // The body and sword materials listed here are the same asset paths used later as
            // default materials in the renderer infos.
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader",
                "Assets/Skins/SkinAsset/Vanilla/Merc/Kiera/KieraBodyMat.mat",
                "Assets/Skins/SkinAsset/Vanilla/Merc/Kiera/KieraSwordMat.mat",
                "Assets/Skins/SkinAsset/Vanilla/Merc/Kiera/KieraExtraMat.mat",
                "Assets/Skins/SkinAsset/Vanilla/Merc/Kiera/KieraFaceMat.mat",
                "Assets/Skins/SkinAsset/Vanilla/Merc/Kiera/KieraMaskMat.mat");

        }

        /// <summary>
        /// Loads the shader once through Addressables, blocking until it is ready, then assigns it
        /// to each named bundle material. A path not found in the bundle makes LoadAsset return
        /// null, and the shader assignment then throws, so the remaining materials are not
        /// processed.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            // Load the Base Shader 
            var newShader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();

            foreach (var materialPath in materialPaths)
            {
                // Load the material that you want to apply the shader to
                var material = assetBundle.LoadAsset<Material>(materialPath);

                // Apply the shader
                material.shader = newShader;
                materialsWithRoRShader.Add(material);
            }
        }
		
		/// <summary>
		/// Runs the original loader first so the language's own strings are in place, then sets the
		/// skin name token on each Language whose strings load.
		/// </summary>
		private static void LanguageLoadStrings(Action<Language> orig, Language self)
		{
			orig(self);
			self.SetStringByToken("BRANELOR_SKIN_KIERAMERCSKINDEF_NAME", $"Kiera");
		}
        
        private static void BodyCatalogInit()
        {
            
            #region MercBodyKieraMercSkinDefSkin
            AddMercBodyKieraMercSkinDefSkin();
            #endregion
            
        }
        
        /// <summary>
        /// Both searches include inactive children, so disabled renderers and lights can still be
        /// matched by name or path.
        /// </summary>
        private static SkinDef CreateMercBodyKieraMercSkinDefSkin(GameObject mdl, ModelSkinController skinController)
        {
            var renderers = mdl.GetComponentsInChildren<Renderer>(true);
            var lights = mdl.GetComponentsInChildren<Light>(true);
            
            // is horrible but I really can't think of a better way
            var skinnedRendererPaths = new List<string>();
            // Only skinned renderers are kept. Their paths are relative to mdl, and InsertBones
            // later resolves them from the ModelSkinController transform, which on this model is
            // mdl itself.
            foreach (var r in renderers)
            {
                
                if (r is SkinnedMeshRenderer skinnedMeshRenderer)
                {
                    skinnedRendererPaths.Add(Util.BuildPrefabTransformPath(mdl.transform, r.transform));
                }
            }

            var skin = ScriptableObject.CreateInstance<SkinDef>();
            var skinParams = ScriptableObject.CreateInstance<SkinDefParams>();
            skin.skinDefParams = skinParams;

            skin.name = "KieraMercSkinDef";
            skin.nameToken = "BRANELOR_SKIN_KIERAMERCSKINDEF_NAME";           
            skin.rootObject = mdl;        
        
            // Each section below is wrapped so that any exception becomes a FieldException whose
            // message is the section label; AddMercBodyKieraMercSkinDefSkin reads that label when
            // it logs the failure.
            Helpers.TryCatchThrow("Icon", () =>
            {
                skin.icon = assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\Kiera_Merc\Icons\KieraMercSkinDefIcon.png");
            });
            
        
            Helpers.TryCatchThrow("Unlockable Name", () =>
            {
                skin.unlockableDef = null;
            });
        
            Helpers.TryCatchThrow("Base Skins", () =>
            {
                skin.baseSkins = new SkinDef[0];
            });

            Helpers.TryCatchThrow($"Game Object Activations", () =>
            {
                // ClonePrefab parents the copy under an inactive holder, so the InsertBones
                // component added to it does not run Awake on the template; it runs on the copies
                // the game spawns from it.
                skinParams.gameObjectActivations = new[]
                {
                    new SkinDefParams.GameObjectActivation
                    {
                        // A missing pelvis makes Find return null, and ThrowIfNull then throws an
                        // ElementException with index 0, which is reported as a Game Object
                        // Activations failure.
                        gameObject = Helpers.ThrowIfNull(0, $"There is no renderer at path \"MercArmature/ROOT/base/pelvis\"", mdl.transform.Find("MercArmature/ROOT/base/pelvis")).gameObject,
                        shouldActivate = false,
                        spawnPrefabOnModelObject = true,
                        localPosition = new Vector3(4.438214e-08f, 0.1087693f, 0.09313319f),
                        localRotation = new Vector3(348.1319f, 180f, 180f),
                        localScale = new Vector3(1f, 0.9999999f, 0.9999933f),
                        prefab = Helpers.ClonePrefab(assetBundle.LoadAsset<GameObject>("Assets/Skins/SkinAsset/Vanilla/Merc/Kiera/tail_root.prefab")).WithComponent<InsertBones>((c) =>
                        {
                            c.rendererPaths.AddRange(skinnedRendererPaths);
                            // The new bones are inserted right after toe.r. Example: if a renderer
                            // lists 40 bones with toe.r at index 10, the six tail bones take
                            // indices 11 to 16 and the former entries 11 to 39 shift to 17 to 45.
                            // Renderers that lack toe.r are left unchanged.
                            c.afterPath = "MercArmature/ROOT/base/pelvis/thigh.r/calf.r/foot.r/toe.r";
                            // These references point into the template; when Unity instantiates
                            // the prefab, references to objects inside the copied hierarchy are
                            // remapped to the new instance.
                            var tr = c.transform;
                            
                            // The clone root must come first, because InsertBones.OnDestroy finds
                            // the inserted block by looking up its own transform and removes
                            // newBones.Count entries starting there.
                            c.newBones.Add(tr);
                            // The remaining bones follow a single chain of first children five
                            // levels deep, giving six bones in all; GetChild throws if any level
                            // has no child.
                            c.newBones.Add(tr.GetChild(0));
                            c.newBones.Add(tr.GetChild(0).GetChild(0));
                            c.newBones.Add(tr.GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(tr.GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                            c.newBones.Add(tr.GetChild(0).GetChild(0).GetChild(0).GetChild(0).GetChild(0));
                        
                        }),
                    },
                    
                    new SkinDefParams.GameObjectActivation
                    {
                        gameObject = Helpers.ThrowIfNull(1, $"There is no renderer at path \"ROOT\"", Helpers.GetChildGameObject(mdl, "ROOT")),
                        shouldActivate = false,
                        spawnPrefabOnModelObject = true,
                        localPosition = new Vector3(0, 0, 0),
                        localRotation = new Vector3(0, 0, 0),
                        localScale = new Vector3(1, 1, 1),
                        prefab = Helpers.ClonePrefab(assetBundle.LoadAsset<GameObject>("Assets/Skins/SkinAsset/Vanilla/Merc/Kiera/KieraExtraMesh.prefab")),
                    }
                };
            });
        
            Helpers.TryCatchThrow($"Renderer Infos", () =>
            {
                // Each RendererInfo pairs a renderer found by exact name with a bundle material.
                // FirstOrDefault takes the first match, and if there is no match ThrowIfNull
                // throws with that entry's index.
                skinParams.rendererInfos = new CharacterModel.RendererInfo[]
                {
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/SkinAsset/Vanilla/Merc/Kiera/KieraBodyMat.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = Helpers.ThrowIfNull(0, $"There is no renderer with the name \"MercMesh\"", renderers.FirstOrDefault(r => r.name == "MercMesh")),
                        hideOnDeath = false,
                        ignoresMaterialOverrides = false,
                        
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/SkinAsset/Vanilla/Merc/Kiera/KieraSwordMat.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = Helpers.ThrowIfNull(1, $"There is no renderer with the name \"MercSwordMesh\"", renderers.FirstOrDefault(r => r.name == "MercSwordMesh")),
                        hideOnDeath = false,
                        ignoresMaterialOverrides = false,
                        
                    },
                };
            });
            
            Helpers.TryCatchThrow("MeshReplacements", () =>
            {
                // Swaps the meshes on the same two renderers. LoadAsset returns null for an absent
                // path rather than throwing, so only a missing renderer makes this section fail.
                skinParams.meshReplacements = new SkinDefParams.MeshReplacement[]
                {
                    new SkinDefParams.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\Kiera_Merc\Meshes\Kiera_Body.mesh"),
                        renderer = Helpers.ThrowIfNull(0, $"There is no renderer with the name \"MercMesh\"", renderers.FirstOrDefault(r => r.name == "MercMesh")),
                    },
                    new SkinDefParams.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\Kiera_Merc\Meshes\Kiera_Sword.mesh"),
                        renderer = Helpers.ThrowIfNull(1, $"There is no renderer with the name \"MercSwordMesh\"", renderers.FirstOrDefault(r => r.name == "MercSwordMesh")),
                    },
                };
            });
            Helpers.TryCatchThrow("Light Infos", () =>
            {
                skinParams.lightReplacements = new CharacterModel.LightInfo[]
                {
                    new CharacterModel.LightInfo
                    {
                        // If the transform exists but carries no Light component, GetComponent
                        // returns null and nothing is thrown; only a missing transform raises an
                        // exception.
                        defaultColor = new Color32(181, 97, 103, 0),
                        light = Helpers.ThrowIfNull(0, $"There is no light at path \"MercArmature/ROOT/base/stomach/chest/SwingCenter/SwordBase/Point Light\"", mdl.transform.Find("MercArmature/ROOT/base/stomach/chest/SwingCenter/SwordBase/Point Light")).GetComponent<Light>(),
                    },
                };
            });
            
            Helpers.TryCatchThrow("Minion Skin Replacements", () =>
            {
                // The sections this skin does not use get empty arrays rather than null.
                skinParams.minionSkinReplacements = new SkinDefParams.MinionSkinReplacement[0];
            });
            
            Helpers.TryCatchThrow("Projectile Ghost Replacements", () =>
            {
                skinParams.projectileGhostReplacements = new SkinDefParams.ProjectileGhostReplacement[0];
            });

            return skin;
        }
        
        
        /// <summary>
        /// Each failure path logs a warning and returns without touching the controller, so the
        /// skin is appended only when every section has succeeded.
        /// </summary>
        private static void AddMercBodyKieraMercSkinDefSkin()
        {
            const string BodyName = "MercBody";
            const string SkinName = "KieraMercSkinDef";
            
            var bodyPrefab = BodyCatalog.FindBodyPrefab(BodyName);
            if (!bodyPrefab)
            {
                InstanceLogger.LogWarning($"Failed to add \"{SkinName}\" skin because \"{BodyName}\" doesn't exist");
                return;
            }
        
            try
            {
                var modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{SkinName}\" skin to \"{BodyName}\" because it doesn't have \"ModelLocator\" component");
                    return;
                }

                var mdl = modelLocator.modelTransform.gameObject;
                var skinController = mdl ? mdl.GetComponent<ModelSkinController>() : null;
            
                if (!skinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{SkinName}\" skin to \"{BodyName}\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }
                
                var skin = CreateMercBodyKieraMercSkinDefSkin(mdl, skinController);
            
                // Appends at the end so existing skin indices stay unchanged; for example, with 3
                // skins the array grows to 4 and the new skin takes index 3.
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;
            
            }
            catch (FieldException e)
            {
                // An ElementException inside tells which array element of the named section
                // failed, so its index and message are logged alongside the section label.
                if (e.InnerException is ElementException innerException)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{SkinName}\" skin to \"{BodyName}\"");
                    InstanceLogger.LogWarning($"Field causing issue: {e.Message}, element: {innerException.Index}");
                    InstanceLogger.LogWarning(innerException.Message);
                    InstanceLogger.LogError(e.InnerException);
                }
                else
                {
                    InstanceLogger.LogWarning($"Failed to add \"{SkinName}\" skin to \"{BodyName}\"");
                    InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                    InstanceLogger.LogError(e.InnerException);
                }           
            }
            catch (Exception e)
            {
               // Any other exception, such as one thrown outside a wrapped section, is logged
               // whole.
               InstanceLogger.LogWarning($"Failed to add \"{SkinName}\" skin to \"{BodyName}\"");
               InstanceLogger.LogError(e);
                
            }
        }
	}
}
