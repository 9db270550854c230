// The host's scene, for the example and the tests: one of each thing that the Filler reaches, sized as in the
// game (a 16:9 view 20 units high; the GameCanvas 1080 px to those 20 units; the menu canvas 1080 px high).
using System;
using UnityEngine;
using UnityEngine.UI;

public class Scene
{
    public SpriteRenderer Sky, Clouds, Wall;
    public ParticleSystem Rain;
    public Transform Bars, Fade;
    public RectTransform Panel, Above, Below;

    public static Scene Lay()
    {
        var scene = new Scene { Sky = Background("BG_Sky", null), Wall = Background("BG_Wall", null) };
        scene.Clouds = Background("BG_Clouds", scene.Sky.transform);
        scene.Wall.gameObject.AddComponent<Collider>();
        scene.Rain = Weather("Rain", 30f, null);
        var loading = Child("LoadingCanvas", new GameObject("RigidCam").transform);
        scene.Bars = Child("Bars", loading);
        scene.Fade = Child("Image", loading);
        var management = new GameObject("GameManagement").transform;
        var menu = Child("Menu", management, typeof(RectTransform), typeof(Canvas), typeof(ScreenSized));
        scene.Panel = (RectTransform)Child("Panel", menu, typeof(RectTransform), typeof(Image));
        scene.Panel.sizeDelta = new Vector2(1920f, 1080f);
        var gameCanvas = Child("GameCanvas", management, typeof(RectTransform));
        gameCanvas.localScale = new Vector3(20f / 1080f, 20f / 1080f, 1f);
        scene.Above = Piece("Above", gameCanvas, 700f);
        scene.Below = Piece("Below", gameCanvas, -700f);
        return scene;
    }

    /// <summary>A map's background: 42 wide (along z) and 24 high at a scale of 2.</summary>
    public static SpriteRenderer Background(string name, Transform parent)
    {
        var sr = Child(name, parent).gameObject.AddComponent<SpriteRenderer>();
        sr.transform.localScale = new Vector3(2f, 2f, 1f);
        sr.bounds = new Bounds { size = new Vector3(0f, 24f, 42f) };
        return sr;
    }

    /// <summary>Weather: a particle system with a Box shape of the given width along z, at a rate of 100.</summary>
    public static ParticleSystem Weather(string name, float width, Transform parent)
    {
        var ps = Child(name, parent).gameObject.AddComponent<ParticleSystem>();
        ps.shape.enabled = true;
        ps.shape.shapeType = ParticleSystemShapeType.Box;
        ps.shape.box = new Vector3(1f, 1f, width);
        ps.emission.rateOverTimeMultiplier = 100f;
        return ps;
    }

    private static RectTransform Piece(string name, Transform gameCanvas, float y)
    {
        var rt = (RectTransform)Child(name, gameCanvas, typeof(RectTransform));
        rt.sizeDelta = new Vector2(400f, 100f);
        rt.localPosition = new Vector3(0f, y, 0f);
        return rt;
    }

    private static Transform Child(string name, Transform parent, params Type[] components)
    {
        var t = new GameObject(name, components).transform;
        t.SetParent(parent, false);
        return t;
    }

    /// <summary>A screen-space canvas: Unity keeps it 1080 high and as wide as the screen's shape.</summary>
    private class ScreenSized : MonoBehaviour
    {
        private void Update() => ((RectTransform)transform).sizeDelta = new Vector2(1080f * Screen.width / Screen.height, 1080f);
    }
}
