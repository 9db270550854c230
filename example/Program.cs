// The host's part, as the game running BepInEx plays it: the current folder is the game's folder, the
// chainloader loads the plug-in, the options menu applies the screen size given as arguments, then a fight runs.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;

// With exactly two arguments they are read as width and height, and int.Parse throws on
// non-numeric text. Any other count keeps 2560x1080.
int width = args.Length == 2 ? int.Parse(args[0]) : 2560;
int height = args.Length == 2 ? int.Parse(args[1]) : 1080;
// The requested size is added last at 60 Hz, so with the default 2560x1080 the list holds that
// mode twice.
var modes = new[] { (1920, 1080, 144), (1280, 1024, 60), (2560, 1080, 60), (1440, 900, 60), (1920, 1080, 60), (1280, 1024, 75), (width, height, 60) };
Screen.resolutions = modes.Select(m => new Resolution { width = m.Item1, height = m.Item2, refreshRate = m.Item3 }).ToArray();
// Loading first lets each plug-in's Awake run, through AddComponent, before the options components
// exist.
Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "Ultrawide.dll"));

var options = new GameObject("Options");
var list = options.AddComponent<ResolutionSetting>().choices;
Console.WriteLine("Options list: " + string.Join(", ", list.Select(r => $"{r.width}x{r.height} {r.refreshRate}Hz")));
var holder = options.AddComponent<OptionsHolder>();
// FindIndex takes the first entry with that width and height, whatever its rate, and gives -1 when
// none matches.
holder.resolutionIndex = list.FindIndex(r => r.width == width && r.height == height);
holder.SetNonStatic();
Console.WriteLine($"Entry {holder.resolutionIndex} applied: the screen is {Screen.width}x{Screen.height}");

GameManager.stillInMenu = false;
var scene = Scene.Lay();
var shown = new (string Name, Func<string> Value)[]
{
    ("BG_Sky scale", () => Xy(scene.Sky.transform.localScale)),
    ("BG_Clouds (nested) scale", () => Xy(scene.Clouds.transform.localScale)),
    ("BG_Wall (collider) scale", () => Xy(scene.Wall.transform.localScale)),
    ("Rain box width, rate", () => $"{scene.Rain.shape.box.z:0.##}, {scene.Rain.emission.rateOverTimeMultiplier:0.#}"),
    ("Loading Bars scale", () => Xy(scene.Bars.localScale)),
    ("Loading Image scale", () => Xy(scene.Fade.localScale)),
    ("Parked Above, Below y", () => $"{scene.Above.localPosition.y:0.#}, {scene.Below.localPosition.y:0.#}"),
    ("Menu panel width", () => $"{scene.Panel.sizeDelta.x:0.#}"),
};
// The values are read once here because the lambdas read live state, and after the frames they
// would show only the later values.
var before = shown.Select(s => s.Value()).ToArray();
// 180 frames of the default 1/60 s move the unscaled clock on by 3 seconds.
for (int frame = 0; frame < 180; frame++)
{
    Engine.RunFrame();
}
for (int i = 0; i < shown.Length; i++)
{
    Console.WriteLine($"{shown[i].Name,-26}{before[i]} -> {shown[i].Value()}");
}

static string Xy(Vector3 v) => $"{v.x:0.###} x {v.y:0.###}";
