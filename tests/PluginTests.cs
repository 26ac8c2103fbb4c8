/*
 * Runs the Kiera_Merc plug-in through whole game start-ups by stepping the engine loop by hand.
 * Each test calls StartPlugin, which loads a game, sets up the .cfg and adds the plug-in, then
 * calls Game.Boot on the MercBody before it inspects the skin that was added. Wear spawns from
 * BodyCatalog, so it only works after Boot. Warnings are checked by capturing Console.Out around
 * the calls that emit them. The last two tests call the Helpers checks and extension methods
 * directly, without a running game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Kiera_Merc;
using RiskOfOptions;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using Xunit;
using Object = UnityEngine.Object;

// The stand-ins keep static state, as the engine does.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests
{
    /// <summary>
    /// This is a relative path. StartPlugin deletes the file first, so a test sees only the binding
    /// it writes there itself, or the default.
    /// </summary>
    const string CfgPath = "BepInEx/config/com.BraneLor.Kiera_Merc.cfg";
    const string Token = "BRANELOR_SKIN_KIERAMERCSKINDEF_NAME";
    /// <summary>
    /// StartPlugin sets this to the prefab from Game.Load. The same object is later passed to
    /// Game.Boot, and KieraSkin reads its skins.
    /// </summary>
    GameObject mercBody;

    // A freshly loaded game, the .cfg as given, and the plug-in added as BepInEx adds it, one frame on.
    void StartPlugin(string cfg = null)
    {
        mercBody = Game.Load();
        Directory.CreateDirectory(Path.GetDirectoryName(CfgPath));
        // With the old file gone and cfg null, the plug-in has to write its default entry. The
        // first test checks that this default is Alpha0.
        File.Delete(CfgPath);
        if (cfg != null) File.WriteAllText(CfgPath, cfg);
        new GameObject("BepInEx_Manager").AddComponent<Kiera_MercPlugin>();
        EngineLoop.RunFrame();
    }

    /// <summary>
    /// This goes through ModelLocator.modelTransform, so it reaches the ModelSkinController on both
    /// the prefab and a spawned copy.
    /// </summary>
    static ModelSkinController Controller(GameObject body) => body.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>();

    /// <summary>
    /// The plug-in appends its skin after the body's own. Before Boot the skins array holds one
    /// entry, and after Boot it holds two, with Kiera's last.
    /// </summary>
    SkinDef KieraSkin() => Controller(mercBody).skins.Last();

    // A MercBody spawned from the booted catalog, wearing the skin, six frames on.
    Transform Wear()
    {
        var controller = Controller(Object.Instantiate(BodyCatalog.FindBodyPrefab("MercBody")));
        // The last index selects the Kiera skin. With two skins, Length - 1 gives index 1.
        controller.ApplySkin(controller.skins.Length - 1);
        RunFrames();
        return controller.transform;
    }

    static void RunFrames()
    {
        for (var i = 0; i < 6; i++) EngineLoop.RunFrame();
    }

    static string Output(Action action)
    {
        var writer = new StringWriter();
        var console = Console.Out;
        Console.SetOut(writer);
        // The finally block restores the console even if the action throws, so later output isn't
        // lost into the writer.
        try { action(); }
        finally { Console.SetOut(console); }
        return writer.ToString();
    }

    /// <summary>
    /// Bones are compared by name because the spawned model's bones are different Transforms from
    /// the prefab's.
    /// </summary>
    static string[] Names(SkinnedMeshRenderer renderer) => renderer.bones.Select(b => b.name).ToArray();

    [Fact]
    public void Start_BindsTheKeyRegistersItsOptionAndMovesMaterialsToHGStandard()
    {
        StartPlugin();
        Assert.Equal(KeyCode.Alpha0, Kiera_MercPlugin.Maskkeybind.Value.MainKey);
        Assert.Contains("Mask KeyBind = Alpha0", File.ReadAllText(CfgPath));
        // Single also proves the option is registered only once for this config entry.
        Assert.Single(ModSettingsManager.Options, o => o.configEntry == Kiera_MercPlugin.Maskkeybind);
        var shader = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
        foreach (var part in new[] { "Body", "Sword", "Extra", "Face", "Mask" })
        {
            Assert.Same(shader, Kiera_MercPlugin.assetBundle.LoadAsset<Material>($"Assets/Skins/SkinAsset/Vanilla/Merc/Kiera/Kiera{part}Mat.mat").shader);
        }

        // A second start reads the value written here, so the file's Alpha5 overrides the default
        // Alpha0.
        StartPlugin("[Kiera Merc]\nMask KeyBind = Alpha5\n");
        Assert.Equal(KeyCode.Alpha5, Kiera_MercPlugin.Maskkeybind.Value.MainKey);
    }

    [Fact]
    public void SkinAdded_LastOnMercBodyOnceTheCatalogIsAvailable()
    {
        StartPlugin();
        // Before Boot, only the body's own skin exists.
        Assert.Single(Controller(mercBody).skins);
        Game.Boot(mercBody);

        var skin = KieraSkin();
        Assert.Equal(2, Controller(mercBody).skins.Length);
        Assert.Equal("KieraMercSkinDef", skin.name);
        Assert.Equal(Token, skin.nameToken);
        Assert.Same(Kiera_MercPlugin.assetBundle.LoadAsset<Sprite>("Assets/SkinMods/Kiera_Merc/Icons/KieraMercSkinDefIcon.png"), skin.icon);
        var activations = skin.skinDefParams.gameObjectActivations;
        // The activations pair up in order: the pelvis gets tail_root, and ROOT gets
        // KieraExtraMesh.
        Assert.Equal(new[] { "pelvis", "ROOT" }, activations.Select(a => a.gameObject.name));
        Assert.Equal(new[] { "tail_root", "KieraExtraMesh" }, activations.Select(a => a.prefab.name));
        var insertBones = activations[0].prefab.GetComponent<InsertBones>();
        // Passing true includes inactive children. Every Transform of the tail prefab, root
        // included, is a new bone, and these go after the toe.r path below.
        Assert.Equal(activations[0].prefab.GetComponentsInChildren<Transform>(true), insertBones.newBones);
        Assert.Equal("MercArmature/ROOT/base/pelvis/thigh.r/calf.r/foot.r/toe.r", insertBones.afterPath);
        var infos = skin.skinDefParams.rendererInfos;
        Assert.Equal(new[] { "MercMesh", "MercSwordMesh" }, infos.Select(i => i.renderer.name));
        Assert.Equal(new[] { "KieraBodyMat", "KieraSwordMat" }, infos.Select(i => i.defaultMaterial.name));
        Assert.Equal(new[] { "Kiera_Body", "Kiera_Sword" }, skin.skinDefParams.meshReplacements.Select(m => m.mesh.name));
        // 181/255 is about 0.7098. The red channel is compared to four decimal places.
        Assert.Equal(181 / 255f, skin.skinDefParams.lightReplacements.Single().defaultColor.r, 4);
    }

    [Fact]
    public void SkinAdded_MissingBodyControllerOrPartWarnsAndAddsNothing()
    {
        StartPlugin();
        // Booting without passing the body leaves no MercBody in the catalog, which produces the
        // first warning.
        Assert.Contains("[Warning:Kiera_Merc] Failed to add \"KieraMercSkinDef\" skin because \"MercBody\" doesn't exist", Output(() => Game.Boot()));

        StartPlugin();
        Object.Destroy(Controller(mercBody));
        Assert.Contains("doesn't have \"ModelSkinController\" component", Output(() => Game.Boot(mercBody)));

        StartPlugin();
        // Renaming the sword mesh makes renderer info element 1 fail its lookup. The final Single
        // shows that nothing was added.
        mercBody.transform.Find("mdlMerc/MercSwordMesh").name = "SwordMesh";
        var output = Output(() => Game.Boot(mercBody));
        Assert.Contains("Field causing issue: Renderer Infos, element: 1", output);
        Assert.Contains("There is no renderer with the name \"MercSwordMesh\"", output);
        Assert.Single(Controller(mercBody).skins);
    }

    [Fact]
    public void SkinName_EveryLanguageLoadEndsWithKiera()
    {
        StartPlugin();
        Game.Boot(mercBody);
        Assert.Equal("Kiera", Language.GetString(Token));

        // A new language with its own value for the token is loaded. The token must still read
        // Kiera afterwards.
        Language.currentLanguage = new Language(new Dictionary<string, string> { [Token] = "Other" });
        Language.currentLanguage.LoadStrings();
        Assert.Equal("Kiera", Language.GetString(Token));
    }

    [Fact]
    public void Tail_SpawnsWithItsBonesAfterToeAndGoesWithTheSkin()
    {
        StartPlugin();
        Game.Boot(mercBody);
        var model = Wear();
        var mesh = model.Find("MercMesh").GetComponent<SkinnedMeshRenderer>();
        var sword = model.Find("MercSwordMesh").GetComponent<SkinnedMeshRenderer>();
        var original = mercBody.transform.Find("mdlMerc/MercMesh").GetComponent<SkinnedMeshRenderer>();

        var tail = model.Find("MercArmature/ROOT/base/pelvis/tail_root");
        Assert.NotNull(tail);
        var bones = mesh.bones;
        var toe = Array.IndexOf(bones, model.Find("MercArmature/ROOT/base/pelvis/thigh.r/calf.r/foot.r/toe.r"));
        // The tail's six Transforms follow toe.r directly. If toe.r sits at index k, they fill k+1
        // through k+6.
        Assert.Equal(tail.GetComponentsInChildren<Transform>(), bones.Skip(toe + 1).Take(6));
        Assert.Equal(original.bones.Length + 6, bones.Length);
        // The tail is added to MercMesh only, so the sword keeps its three bones.
        Assert.Equal(3, sword.bones.Length);

        model.GetComponent<ModelSkinController>().ApplySkin(0);
        // A destroyed Unity object compares as false. Going back to skin 0 removes the tail and
        // restores the original bone list.
        Assert.False(tail);
        Assert.Equal(Names(original), Names(mesh));
        Assert.Equal(3, sword.bones.Length);
    }

    [Fact]
    public void ExtraMeshes_TakeMercMeshBonesAndRegisterOnceWithTheirMaterial()
    {
        StartPlugin();
        Game.Boot(mercBody);
        // The face takes an addressable material in place of its own, and starts hidden.
        var face = KieraSkin().skinDefParams.gameObjectActivations[1].prefab.transform.Find("Kiera_Face").GetComponent<MeshActivator>();
        face.customRendererInfo = new MeshActivator.CustomRendererInfo { addressableMaterialPath = "RoR2/Base/Merc/matMerc.mat", shadowCastingMode = ShadowCastingMode.Off };
        face.initialActiveState = false;
        var model = Wear();

        var reference = model.Find("MercMesh").GetComponent<SkinnedMeshRenderer>();
        var infos = model.GetComponent<CharacterModel>().baseRendererInfos;
        // Each tuple holds a child name, the material it is expected to use, and its shadow mode.
        // The face takes the addressable material and the shadow mode set above.
        foreach (var (name, material, shadows) in new[] { ("Kiera_Extra", "KieraExtraMat", ShadowCastingMode.On), ("Kiera_Face", "matMerc", ShadowCastingMode.Off), ("Kiera_Mask", "KieraMaskMat", ShadowCastingMode.On) })
        {
            var renderer = model.Find("MercArmature/ROOT/KieraExtraMesh/" + name).GetComponent<SkinnedMeshRenderer>();
            Assert.Same(reference.rootBone, renderer.rootBone);
            Assert.Equal(reference.bones, renderer.bones);
            var info = Assert.Single(infos, i => i.renderer == renderer);
            Assert.Equal(material, info.defaultMaterial.name);
            Assert.Equal(shadows, info.defaultShadowCastingMode);
            // The renderer must show the same material that was registered in baseRendererInfos.
            Assert.Same(info.defaultMaterial, renderer.sharedMaterial);
            // Only the face starts hidden, because its initialActiveState was set to false above.
            Assert.Equal(name != "Kiera_Face", renderer.gameObject.activeSelf);
        }
    }

    [Fact]
    public void ExtraMeshes_WarnWithoutRendererReferenceOrModel()
    {
        StartPlugin();
        Game.Boot(mercBody);
        var extraMesh = KieraSkin().skinDefParams.gameObjectActivations[1].prefab;
        var body = Object.Instantiate(mercBody);
        // Removing CharacterModel from this copy causes the third warning below.
        Object.Destroy(body.GetComponentInChildren<CharacterModel>());
        var output = Output(() =>
        {
            // There are three cases: an activator with no renderer, the mesh spawned with no
            // parent and so no MercMesh, and the mesh under a body that has no CharacterModel.
            new GameObject("Bare").AddComponent<MeshActivator>();
            Object.Instantiate(extraMesh);
            Object.Instantiate(extraMesh, body.transform.Find("mdlMerc/MercArmature/ROOT"));
            RunFrames();
        });
        Assert.Contains("'Bare' has no SkinnedMeshRenderer", output);
        Assert.Contains("'Kiera_Mask': no object named 'MercMesh' found", output);
        Assert.Contains("'Kiera_Mask': no CharacterModel found above 'MercMesh'", output);
    }

    [Fact]
    public void Mask_TheConfiguredKeyTogglesItAlsoAfterARebind()
    {
        StartPlugin("[Kiera Merc]\nMask KeyBind = Alpha5\n");
        Game.Boot(mercBody);
        var mask = Wear().Find("MercArmature/ROOT/KieraExtraMesh/Kiera_Mask").gameObject;
        Assert.True(mask.activeSelf);

        // A key other than the configured one leaves the mask alone.
        EngineLoop.RunFrame(KeyCode.Alpha0);
        Assert.True(mask.activeSelf);
        EngineLoop.RunFrame(KeyCode.Alpha5);
        Assert.False(mask.activeSelf);
        // A press flips the mask once, however many physics steps its frame holds.
        EngineLoop.RunFrame(0, KeyCode.Alpha5);
        Assert.True(mask.activeSelf);
        EngineLoop.RunFrame(2, KeyCode.Alpha5);
        Assert.False(mask.activeSelf);

        // Binding through the registered option changes the live key. After that the old key is
        // ignored, the new one toggles the mask, and the file is rewritten.
        ModSettingsManager.Options.Single(o => o.configEntry == Kiera_MercPlugin.Maskkeybind).Bind(KeyCode.Alpha1);
        EngineLoop.RunFrame(KeyCode.Alpha5);
        Assert.False(mask.activeSelf);
        EngineLoop.RunFrame(KeyCode.Alpha1);
        Assert.True(mask.activeSelf);
        Assert.Contains("Mask KeyBind = Alpha1", File.ReadAllText(CfgPath));
    }

    [Fact]
    public void DynamicBones_TakeTheTailsCollider()
    {
        StartPlugin();
        Game.Boot(mercBody);
        var model = Wear();
        var collider = model.Find("MercArmature/ROOT/base/pelvis/tail_root").GetComponent<DynamicBoneCollider>();
        // The DynamicBone's collider list holds exactly the tail's collider and nothing else.
        Assert.Equal(new[] { collider }, model.GetComponentInChildren<DynamicBone>().m_Colliders);
    }

    [Fact]
    public void Helpers_ChecksThrowWithTheIndexAndSectionsWrapWithTheirLabel()
    {
        // The exception carries the index passed as the first argument. On a non-null value, the
        // value comes back unchanged.
        Assert.Equal(3, Assert.Throws<ElementException>(() => Helpers.ThrowIfNull<string>(3, "null", null)).Index);
        Assert.Equal("x", Helpers.ThrowIfNull(3, "null", "x"));
        Assert.Equal(1, Assert.Throws<ElementException>(() => Helpers.ThrowIfOutOfBounds(1, "short", new[] { "a" }, 1)).Index);
        // A null array throws even for index 0.
        Assert.Throws<ElementException>(() => Helpers.ThrowIfOutOfBounds<string>(1, "none", null, 0));
        Assert.Equal("a", Helpers.ThrowIfOutOfBounds(1, "short", new[] { "a" }, 0));
        // It throws when the value equals the forbidden one. Otherwise it returns the value, as
        // with A against None.
        Assert.Equal(2, Assert.Throws<ElementException>(() => Helpers.ThrowIfEquals(2, "same", KeyCode.None, KeyCode.None)).Index);
        Assert.Equal(KeyCode.A, Helpers.ThrowIfEquals(2, "same", KeyCode.A, KeyCode.None));

        // The thrown FieldException takes the label as its message and keeps the original
        // exception as InnerException.
        var wrapped = Assert.Throws<FieldException>(() => Helpers.TryCatchThrow("Icon", () => throw new InvalidOperationException()));
        Assert.Equal("Icon", wrapped.Message);
        Assert.IsType<InvalidOperationException>(wrapped.InnerException);
        // A null action returns without throwing.
        Helpers.TryCatchThrow("Icon", null);
    }

    [Fact]
    public void Helpers_FindByPrefixAmongActiveObjectsAndAddComponents()
    {
        var mdl = Game.Load().transform.Find("mdlMerc").gameObject;
        var root = mdl.transform.Find("MercArmature/ROOT").gameObject;
        // The name matches by prefix, so "RO" finds ROOT.
        Assert.Same(root, Helpers.GetChildGameObject(mdl, "RO"));
        root.SetActive(false);
        // Once ROOT is inactive, the prefix search no longer finds it.
        Assert.Null(Helpers.GetChildGameObject(mdl, "RO"));
        mdl.transform.GetChild(0, out var child);
        Assert.Same(mdl.transform.GetChild(0), child);

        var calls = 0;
        // WithTryComponent adds the component and runs the callback only when none exists yet. The
        // second call does nothing, so calls stays at 1.
        var holder = new GameObject("Holder").WithTryComponent<DynamicBone>(_ => calls++).WithTryComponent<DynamicBone>(_ => calls++);
        Assert.Equal(1, calls);
        Assert.Single(holder.GetComponents<DynamicBone>());
        // WithComponent adds a component even when one already exists.
        holder.WithComponent<DynamicBone>();
        Assert.Equal(2, holder.GetComponents<DynamicBone>().Length);
    }
}
