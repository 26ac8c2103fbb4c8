// The example host: loads the plug-in as BepInEx's chainloader does and plays the game around it,
// over the stand-ins of stubs/. Type a KeyCode name to press it for a frame, or "bind <KeyCode>"
// to set the mask key through the settings option; end the input to take the skin off.
using System.Reflection;
using BepInEx;
using Kiera_Merc;
using RiskOfOptions;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;

var mercBody = Game.Load();
var manager = new GameObject("BepInEx_Manager");
foreach (var type in typeof(Kiera_MercPlugin).Assembly.GetTypes().Where(t => t.IsDefined(typeof(BepInPlugin))))
{
    manager.AddComponent(type);
}
EngineLoop.RunFrame();
Game.Boot(mercBody);

var skins = BodyCatalog.FindBodyPrefab("MercBody").GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().skins;
Console.WriteLine("Skins for MercBody in the lobby:");
foreach (var skin in skins) Console.WriteLine($"  {Language.GetString(skin.nameToken)}");

var body = Object.Instantiate(BodyCatalog.FindBodyPrefab("MercBody"));
var model = body.GetComponent<ModelLocator>().modelTransform;
var controller = model.GetComponent<ModelSkinController>();
controller.ApplySkin(skins.Length - 1);
RunFrames();
Console.WriteLine($"\nMercBody wearing \"{Language.GetString(skins[^1].nameToken)}\":");
Print(model, "");

var mask = model.GetComponentsInChildren<Transform>(true).First(t => t.name == "Kiera_Mask").gameObject;
Console.WriteLine($"\nMask key: {Kiera_MercPlugin.Maskkeybind.Value.Serialize()}. Type a KeyCode, or bind <KeyCode>:");
for (string line; (line = Console.ReadLine()) != null;)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 2 && words[0] == "bind" && Enum.TryParse<KeyCode>(words[1], out var bound))
    {
        ModSettingsManager.Options.First(o => o.configEntry == Kiera_MercPlugin.Maskkeybind).Bind(bound);
        EngineLoop.RunFrame();
    }
    else if (words.Length == 1 && Enum.TryParse<KeyCode>(words[0], out var key)) EngineLoop.RunFrame(key);
    else Console.WriteLine("  (not a KeyCode or bind <KeyCode>)");
    Console.WriteLine($"  Kiera_Mask active: {mask.activeSelf}  (mask key {Kiera_MercPlugin.Maskkeybind.Value.Serialize()})");
}

controller.ApplySkin(0);
RunFrames();
Console.WriteLine($"\nMercBody wearing \"{Language.GetString(skins[0].nameToken)}\":");
Print(model, "");

static void RunFrames()
{
    for (var i = 0; i < 6; i++) EngineLoop.RunFrame();
}

// The model as the screen shows it: active states, materials and shaders, bones and the tail's place.
static void Print(Transform t, string indent)
{
    var state = t.gameObject.activeSelf ? "" : " (inactive)";
    var renderer = t.GetComponent<Renderer>();
    var material = renderer ? $" material {renderer.sharedMaterial?.name}, shader {(renderer.sharedMaterial?.shader ? renderer.sharedMaterial.shader.name : "none")}" : "";
    var bones = t.GetComponent<SkinnedMeshRenderer>()?.bones;
    var tail = bones == null ? "" : Array.FindIndex(bones, b => b.name == "tail_root") is var i && i >= 0
        ? $"; {bones.Length} bones, tail bones {i} to {i + 5} after {bones[i - 1].name}" : $"; {bones.Length} bones";
    Console.WriteLine($"{indent}{t.name}{state}{material}{tail}");
    for (var c = 0; c < t.childCount; c++) Print(t.GetChild(c), indent + "  ");
}
