/*
 * Each test loads the plug-in through the chainloader at a chosen screen size, lays out the scene,
 * runs engine frames and checks how the game's objects were resized or moved. Load clears the
 * previous test's objects and config and must come first, and Scene.Lay comes after it. Frames
 * lets the plug-in's per-frame work run. Assertions compare against the game's own values, so each
 * expected number is that value times a factor worked out from the view's width.
 */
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
    /// <summary>
    /// 20 × 2560 / 1080 ≈ 47.41 units wide, against 35.56 at 16:9.
    /// </summary>
    private const float View21x9 = 20f * 2560 / 1080; // the view's width at 2560x1080, 20 high

    /// <summary>An empty world, a config folder of its own, the screen size, then the chainloader loads the plug-in.</summary>
    private static string Load(int width, int height, string config = null)
    {
        // Without this, the previous test's scene and plug-in object would still be found by the
        // code under test.
        foreach (var go in Object.FindObjectsOfType<GameObject>())
        {
            Object.Destroy(go);
        }
        // A new folder each time, so a config file written by an earlier test is never read back.
        Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        var file = Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");
        if (config != null)
        {
            File.WriteAllText(file, config);
        }
        Screen.SetResolution(width, height, true);
        // Reset because the menu test sets this static flag to true and it would otherwise carry
        // over.
        GameManager.stillInMenu = false;
        Chainloader.LoadPlugins(typeof(Plugin).Assembly.Location);
        return file;
    }

    /// <summary>
    /// Sixty frames by default for settling; Frames(1) checks the reaction to one change within a
    /// single frame.
    /// </summary>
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
        // The file holds a current key set to false and a Mode key; the assertions expect Mode
        // removed from the file and the false value kept.
        var file = Load(2560, 1080, "[Ultrawide]\nEnabled = false\nMode = Stretch\n");

        var text = File.ReadAllText(file);
        Assert.Contains("Enabled = false", text);
        Assert.DoesNotContain("Mode", text);
        Assert.False(Plugin.Enabled.Value);
        // The Filler must be on a hidden, unsaved object found by name after a map load.
        Engine.LoadMap();
        var ultrawide = GameObject.Find("Ultrawide");
        Assert.NotNull(ultrawide.GetComponent<Filler>());
        Assert.Equal(HideFlags.HideAndDontSave, ultrawide.hideFlags);
    }

    [Fact]
    public void OptionsListEachSizeOnceBySizeAndApplyTheChosenOne()
    {
        Load(1920, 1080);
        // Two sizes appear twice at different refresh rates, and the list is deliberately out of
        // order.
        Screen.resolutions = new[] { (1920, 1080, 60), (1280, 1024, 60), (1440, 900, 60), (1920, 1080, 144), (1280, 1024, 75), (2560, 1080, 60) }
            .Select(m => new Resolution { width = m.Item1, height = m.Item2, refreshRate = m.Item3 }).ToArray();

        var list = new GameObject("Options").AddComponent<ResolutionSetting>().choices;
        var holder = new GameObject("OptionsHolder").AddComponent<OptionsHolder>();
        holder.resolutionIndex = 1;
        holder.SetNonStatic();

        // The expected list has one entry per size, with the higher refresh rate of each pair,
        // ordered by width. So 1440x900 (1,296,000 px) comes after 1280x1024 (1,310,720 px).
        Assert.Equal(new[] { "1280x1024@75", "1440x900@60", "1920x1080@144", "2560x1080@60" }, list.Select(r => $"{r.width}x{r.height}@{r.refreshRate}"));
        // Index 1 selects 1440x900 from the rewritten list, so SetNonStatic has to use the same
        // list as the menu.
        Assert.Equal((1440, 900), (Screen.width, Screen.height));
    }

    [Fact]
    public void BackgroundsCoverTheViewFollowRescalesAndNewMaps()
    {
        Load(2560, 1080);
        var scene = Scene.Lay();
        Frames();
        float k = (View21x9 + 2f) / 42f; // the view plus 2 over the background's 42: 1.1764

        Assert.Equal(2f * k, scene.Sky.transform.localScale.x, 0.001f);
        Assert.Equal(2f * k, scene.Sky.transform.localScale.y, 0.001f);
        // Clouds is a child of Sky and Wall carries a Collider, and both keep their scale.
        Assert.Equal(new Vector3(2f, 2f, 1f), scene.Clouds.transform.localScale);
        Assert.Equal(new Vector3(2f, 2f, 1f), scene.Wall.transform.localScale);

        // When the game rescales, the next frame applies k on top: 1.5 × 1.1764 ≈ 1.765.
        scene.Sky.transform.localScale = new Vector3(1.5f, 1.5f, 1f);
        Frames(1);
        Assert.Equal(1.5f * k, scene.Sky.transform.localScale.x, 0.001f);

        // A background created after the map load is covered as well.
        Engine.LoadMap();
        var next = Scene.Background("BG_Next", null);
        Frames();
        Assert.Equal(2f * k, next.transform.localScale.x, 0.001f);
    }

    [Fact]
    public void WeatherReachesTheEdgesButNotNarrowOrPlayersOwn()
    {
        Load(2560, 1080);
        var scene = Scene.Lay();
        var narrow = Scene.Weather("Dust", 27f, null);
        var held = Scene.Weather("Sparks", 30f, new GameObject("Player").AddComponent<Controller>().transform);
        Frames();

        // 47.41 + 4 ≈ 51.41. The emission rate grows with the width: 100 × 51.41 / 30 ≈ 171.4.
        Assert.Equal(View21x9 + 4f, scene.Rain.shape.box.z, 0.001f);
        Assert.Equal(1f, scene.Rain.shape.box.x);
        Assert.Equal(100f * (View21x9 + 4f) / 30f, scene.Rain.emission.rateOverTimeMultiplier, 0.01f);
        Assert.Equal(27f, narrow.shape.box.z);
        Assert.Equal(30f, held.shape.box.z);
    }

    [Fact]
    public void LoadingBarsCoverTheViewAndFollowTheGamesScale()
    {
        Load(2560, 1080);
        var scene = Scene.Lay();
        Frames();
        // kx = (23.70 + 1.5) / 18.6 ≈ 1.355 and ky ≈ 1.068.
        float kx = (View21x9 / 2f + 1.5f) / 18.6f, ky = 11f / 10.3f;

        Assert.Equal(kx, scene.Bars.localScale.x, 0.001f);
        Assert.Equal(ky, scene.Fade.localScale.y, 0.001f);

        // Only x is changed by the game here, yet y must come out as ky.
        scene.Bars.localScale = new Vector3(2f, 1f, 1f);
        Frames(1);
        Assert.Equal(2f * kx, scene.Bars.localScale.x, 0.001f);
        Assert.Equal(ky, scene.Bars.localScale.y, 0.001f);
    }

    [Fact]
    public void ParkedInterfaceMovesOutOnATallerView()
    {
        // A 4:3 screen makes the view taller than 20 units.
        Load(1440, 1080);
        var scene = Scene.Lay();
        Frames();
        float shift = (20f * 1.78f / (1440f / 1080f) / 2f - 10f) * 54f; // 3.35 world units, 54 px each

        Assert.Equal(700f + shift, scene.Above.localPosition.y, 0.01f);
        Assert.Equal(-700f - shift, scene.Below.localPosition.y, 0.01f);

        scene.Above.localPosition = new Vector3(0f, 800f, 0f);
        Frames(1);
        Assert.Equal(800f + shift, scene.Above.localPosition.y, 0.01f);
    }

    [Fact]
    public void MenuPanelsWidenInMenusWhileTheFightFillWaits()
    {
        Load(2560, 1080);
        GameManager.stillInMenu = true;
        var scene = Scene.Lay();
        Frames();

        // At 2560x1080 the menu canvas is 2560 px wide, and the panel is given 40 px more than
        // that.
        Assert.Equal(2560f + 40f, scene.Panel.sizeDelta.x);
        Assert.Equal(2f, scene.Sky.transform.localScale.x);
    }

    [Fact]
    public void BackAt16x9OrDisabledEverythingHasTheGamesOwnValues()
    {
        Load(2560, 1080);
        var scene = Scene.Lay();
        Frames();
        // Passing through 4:3 and ending at 16:9 must undo every change.
        Screen.SetResolution(1440, 1080, true);
        Frames();
        Screen.SetResolution(1920, 1080, true);
        Frames();
        AssertOriginal(scene);

        Load(2560, 1080, "[Ultrawide]\nEnabled = false\n");
        scene = Scene.Lay();
        Frames();
        AssertOriginal(scene);
    }

    private static void AssertOriginal(Scene scene)
    {
        Assert.Equal(new Vector3(2f, 2f, 1f), scene.Sky.transform.localScale);
        Assert.Equal(new Vector3(1f, 1f, 30f), scene.Rain.shape.box);
        Assert.Equal(100f, scene.Rain.emission.rateOverTimeMultiplier);
        Assert.Equal(new Vector3(1f, 1f, 1f), scene.Bars.localScale);
        Assert.Equal(new Vector3(1f, 1f, 1f), scene.Fade.localScale);
        Assert.Equal(700f, scene.Above.localPosition.y, 0.001f);
        Assert.Equal(-700f, scene.Below.localPosition.y, 0.001f);
        Assert.Equal(1920f, scene.Panel.sizeDelta.x);
    }
}
