using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Ultrawide;
using UnityEngine;
using Xunit;

// One class, so the tests run one at a time: the stand-ins' world is static.
public class UltrawideTests
{
    /// <summary>An empty world, a config folder of its own, the screen size, then the chainloader loads the plug-in.</summary>
    private static string Load(int width, int height, string config = null)
    {
        foreach (var go in Object.FindObjectsOfType<GameObject>())
        {
            Object.Destroy(go);
        }
        Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        var file = Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");
        if (config != null)
        {
            File.WriteAllText(file, config);
        }
        Screen.SetResolution(width, height, true);
        GameManager.stillInMenu = false;
        Chainloader.LoadPlugins(typeof(Plugin).Assembly.Location);
        return file;
    }

    private static void Frames(int count = 60)
    {
        for (int i = 0; i < count; i++)
        {
            Engine.RunFrame();
        }
    }

    [Fact]
    public void LoadKeepsTheSettingDropsOldKeysAndKeepsTheFillerAcrossMaps()
    {
        var file = Load(2560, 1080, "[Ultrawide]\nEnabled = false\nMode = Stretch\n");

        var text = File.ReadAllText(file);
        Assert.Contains("Enabled = false", text);
        Assert.DoesNotContain("Mode", text);
        Assert.False(Plugin.Enabled.Value);
        Engine.LoadMap();
        var ultrawide = GameObject.Find("Ultrawide");
        Assert.NotNull(ultrawide.GetComponent<Filler>());
        Assert.Equal(HideFlags.HideAndDontSave, ultrawide.hideFlags);
    }

    [Fact]
    public void OptionsListEachSizeOnceBySizeAndApplyTheChosenOne()
    {
        Load(1920, 1080);
        Screen.resolutions = new[] { (1920, 1080, 60), (1280, 1024, 60), (1440, 900, 60), (1920, 1080, 144), (1280, 1024, 75), (2560, 1080, 60) }
            .Select(m => new Resolution { width = m.Item1, height = m.Item2, refreshRate = m.Item3 }).ToArray();

        var list = new GameObject("Options").AddComponent<ResolutionSetting>().choices;
        var holder = new GameObject("OptionsHolder").AddComponent<OptionsHolder>();
        holder.resolutionIndex = 1;
        holder.SetNonStatic();

        Assert.Equal(new[] { "1280x1024@75", "1440x900@60", "1920x1080@144", "2560x1080@60" }, list.Select(r => $"{r.width}x{r.height}@{r.refreshRate}"));
        Assert.Equal((1440, 900), (Screen.width, Screen.height));
    }

}
