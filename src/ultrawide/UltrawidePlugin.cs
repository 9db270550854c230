/*
 * Makes fights fill screens that are not 16:9. The plugin binds its switch, clears orphaned config
 * keys, hands a Harmony instance to Resolutions, and spawns a hidden persistent Filler object.
 * Each frame Filler compares the window shape with what it last applied. On a change it rescales
 * the loading bars and stretches recorded background sprites and box-shaped particle emitters. It
 * also moves interface elements that sit above or below the view, and it widens full-width menu
 * panels. Everything found is kept with its original size or position so it can be restored, and
 * LateUpdate adopts changes the game makes afterwards as the new originals.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using StickFightQol;

namespace Ultrawide
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "stickfight.ultrawide";
        public const string Name = "Resolution Patch";
        public const string Version = "1.0.1";

        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Binds the Enabled entry before DropOld runs, so that entry stays bound while every
        /// unbound key is removed from the saved file.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Enabled = StickFightQol.QolConfig.Enabled(Config, "Ultrawide", "On screens that aren't 16:9 (21:9, 32:9, 16:10, 4:3), fights fill the whole screen: the game's grey bars move out of the way and each map's background and weather reach the edges.");

            StickFightQol.QolConfig.DropOld(Config);

            // The Harmony id is the plugin's Guid, so patches from this plugin can be told apart
            // from other mods' patches.
            Resolutions.Patch(new Harmony(Guid));

            var go = new GameObject("Ultrawide");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags |= HideFlags.HideAndDontSave; // out of scene listings and the hierarchy
            go.AddComponent<Filler>();

            Logger.LogInfo(Name + " " + Version + " loaded.");
        }
    }

    /// <summary>
    /// Keeps the game's 16:9 slice of the world untouched and works out how
    /// much more the current window shows: the menu panels widen, the loading
    /// bars are scaled out, interface parked above and below the view moves
    /// along, and each map's own background and weather is stretched to reach
    /// the edges.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    internal class Filler : MonoBehaviour
    {
        /// <summary>
        /// World height of the view whenever the aspect is at least 1.78; View grows it for
        /// narrower screens.
        /// </summary>
        private const float ViewHeight = 20f;
        /// <summary>
        /// Half extents of the loading bars at scale 1, the divisors ApplyBars uses to find how far
        /// they must grow.
        /// </summary>
        private const float BarsHalfWidth = 18.6f;
        private const float BarsHalfHeight = 10.3f;
        /// <summary>
        /// Aspect above which menu panels are widened; it sits just above 16:9, so 16:10 and 4:3
        /// keep their menus unchanged.
        /// </summary>
        private const float Wide = 1.7877778f;

        private float nextScan;
        /// <summary>
        /// The on state and aspect most recently pushed to all recorded objects; Update reapplies
        /// everything only when either differs. -1 guarantees the first frame applies.
        /// </summary>
        private bool appliedOn;
        private float appliedAspect = -1f;

        private Transform bars;
        private Transform fade;
        private Vector3 barsScale;
        private Vector3 fadeScale;
        private Vector3 barsSet;
        private Vector3 fadeSet;
        /// <summary>
        /// Current multipliers on the bars' width and height; 1 means untouched.
        /// </summary>
        private float barsK = 1f;
        private float barsKy = 1f;
        private float nextBarsLook;

        private RectTransform menuCanvas;
        private float nextPanels;
        private bool panelsWide;
        /// <summary>
        /// Width last applied to the menu panels; -1 after a new menu is found, so the next Panels
        /// call always applies.
        /// </summary>
        private float panelsWidth;

        private Transform gameCanvas;
        /// <summary>
        /// World-space distance parked interface is currently pushed away from the view; 0 leaves
        /// it at its base position.
        /// </summary>
        private float parkedShift;

        private readonly List<Grown> grown = new List<Grown>();
        private readonly List<Weather> weather = new List<Weather>();
        /// <summary>
        /// Instance IDs of sprites and particle systems already examined, so each Scan only
        /// considers new objects.
        /// </summary>
        private readonly HashSet<int> seen = new HashSet<int>();
        private readonly List<Panel> panels = new List<Panel>();
        private readonly List<Parked> parked = new List<Parked>();

        /// <summary>
        /// Visible world size for an aspect. From 1.78 up the height stays 20 and only the width
        /// grows: 21:9 (2.333) gives 46.7 by 20. Narrower screens keep the width at 35.6 and grow
        /// the height instead: 4:3 gives 35.6 by 26.7.
        /// </summary>
        private static void View(float aspect, out float w, out float h)
        {
            float wide = Mathf.Max(aspect, 1.78f);
            h = ViewHeight * wide / aspect;
            w = h * aspect;
        }

        /// <summary>
        /// True when the aspect differs from 16:9 by more than 0.01, so 16:10 (1.6) counts as off.
        /// </summary>
        private static bool Off169(float aspect)
        {
            return Mathf.Abs(aspect - 1.7777778f) > 0.01f;
        }

        private void Update()
        {
            // A zero-height window is treated as 16:9, which turns the effect off instead of
            // dividing by zero.
            float aspect = Screen.height > 0 ? (float)Screen.width / Screen.height : 1.7777778f;
            // The effect only runs during play; on menus it is off, which returns every recorded
            // object to its original scale and position.
            bool on = Plugin.Enabled.Value && Off169(aspect) && !GameManager.stillInMenu;
            if (on && Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + 0.5f;
                // Scanning is throttled to twice a second because it searches every sprite and
                // particle system in the scene.
                Scan();
            }
            Prune();
            // Panels has its own condition: it ignores stillInMenu and acts only on screens wider
            // than Wide.
            Panels(Plugin.Enabled.Value && aspect > Wide);
            if (on != appliedOn || !Mathf.Approximately(aspect, appliedAspect))
            {
                appliedOn = on;
                appliedAspect = aspect;
                foreach (var g in grown)
                {
                    Apply(g, on, aspect);
                }
                foreach (var w in weather)
                {
                    Apply(w, on, aspect);
                }
                ApplyBars(on, aspect);
            }
        }

        /// <summary>
        /// Finds objects to adjust and applies the current state to each new one at once, so
        /// objects that appear mid-fight are handled without waiting for an aspect change. The bars
        /// are searched for every two seconds until found, and parked interface whenever the game
        /// canvas is missing.
        /// </summary>
        private void Scan()
        {
            float aspect = (float)Screen.width / Screen.height;
            if (bars == null && Time.unscaledTime >= nextBarsLook)
            {
                nextBarsLook = Time.unscaledTime + 2f;
                FindBars();
                if (bars != null)
                {
                    ApplyBars(appliedOn, aspect);
                }
            }
            if (gameCanvas == null)
            {
                FindParked();
                MoveParked(parkedShift);
            }
            foreach (var sr in UnityEngine.Object.FindObjectsOfType<SpriteRenderer>())
            {
                if (sr == null || !sr.name.StartsWith("BG_") || !seen.Add(sr.GetInstanceID()))
                {
                    continue;
                }
                var top = sr.transform;
                // Climbs to the outermost ancestor that is also a BG_ sprite. Only that one is
                // scaled, so nested backgrounds are not grown twice.
                for (var p = top.parent; p != null; p = p.parent)
                {
                    if (p.name.StartsWith("BG_") && p.GetComponent<SpriteRenderer>() != null)
                    {
                        top = p;
                    }
                }
                // Anything with a collider on itself, below or above it is skipped, so only
                // scenery without physics is resized.
                if (top != sr.transform || sr.GetComponentInChildren<Collider>(true) != null || sr.GetComponentInParent<Collider>() != null)
                {
                    continue;
                }
                // The width is the world z extent of the bounds, the same axis used for particle
                // reach. Sprites narrower than 20, shorter than 16 or with near-zero x scale are
                // skipped, the last to avoid dividing by zero.
                float width = sr.bounds.size.z;
                float height = sr.bounds.size.y;
                float scale = Mathf.Abs(sr.transform.localScale.x);
                if (width < ViewHeight || height < 16f || scale < 0.0001f)
                {
                    continue;
                }
                // UnitWidth and UnitHeight are the size at scale 1; for example bounds 60 wide at
                // scale 2 give a unit width of 30. MaxScale starts at the current scale.
                var g = new Grown
                {
                    Target = sr.transform,
                    Scale = sr.transform.localScale,
                    UnitWidth = width / scale,
                    UnitHeight = height / scale,
                    MaxScale = scale
                };
                grown.Add(g);
                Apply(g, appliedOn, aspect);
            }
            foreach (var ps in UnityEngine.Object.FindObjectsOfType<ParticleSystem>())
            {
                if (ps == null || !seen.Add(ps.GetInstanceID()))
                {
                    continue;
                }
                var shape = ps.shape;
                if (!shape.enabled || shape.shapeType != ParticleSystemShapeType.Box)
                {
                    continue;
                }
                int axis = 0;
                float reach = 0f;
                // Finds which local box axis reaches farthest along world z once the emitter's
                // rotation and scale are applied; that axis is the one stretched later.
                for (int i = 0; i < 3; i++)
                {
                    var v = Vector3.zero;
                    v[i] = shape.box[i];
                    float r = Mathf.Abs(ps.transform.TransformVector(v).z);
                    if (r > reach)
                    {
                        reach = r;
                        axis = i;
                    }
                }
                // Emitters reaching less than 28 and any attached under a Controller are skipped,
                // which keeps small and player-bound effects at their size.
                if (reach < 28f || ps.GetComponentInParent<Controller>() != null)
                {
                    continue;
                }
                var w = new Weather
                {
                    Particles = ps,
                    Box = shape.box,
                    Axis = axis,
                    Rate = ps.emission.rateOverTimeMultiplier,
                    Width = reach
                };
                weather.Add(w);
                Apply(w, appliedOn, aspect);
            }
        }

        /// <summary>
        /// Widens full-screen menu panels on wide screens and restores their recorded widths
        /// otherwise. While wide, a missing menu canvas is looked up at most every two seconds and
        /// its panels are collected again. A panel is any Image with point anchors, a width within
        /// 2 of 1920 and a height of at least 1000.
        /// </summary>
        private void Panels(bool wide)
        {
            if (wide && Time.unscaledTime >= nextPanels)
            {
                nextPanels = Time.unscaledTime + 2f;
                if (menuCanvas == null)
                {
                    panels.Clear();
                    var gm = GameObject.Find("GameManagement");
                    var menu = gm != null ? gm.transform.Find("Menu") : null;
                    var canvas = menu != null ? menu.GetComponent<Canvas>() : null;
                    if (canvas != null)
                    {
                        menuCanvas = (RectTransform)canvas.transform;
                        panelsWidth = -1f;
                        foreach (var img in menu.GetComponentsInChildren<Image>(true))
                        {
                            var rt = img.rectTransform;
                            if (rt.anchorMin == rt.anchorMax && Mathf.Abs(rt.sizeDelta.x - 1920f) < 2f && rt.sizeDelta.y >= 1000f)
                            {
                                panels.Add(new Panel { Rect = rt, Width = rt.sizeDelta.x });
                            }
                        }
                    }
                }
            }
            // The target is the canvas width plus 40 but never under 1920; for example a 2520-wide
            // canvas gives 2560. Width 0 marks the off state, in which each panel gets its
            // recorded width back.
            float width = wide && menuCanvas != null ? Mathf.Max(1920f, menuCanvas.rect.width + 40f) : 0f;
            // Nothing is written while the state and the width match what was last applied.
            if (wide == panelsWide && Mathf.Approximately(width, panelsWidth))
            {
                return;
            }
            panelsWide = wide;
            panelsWidth = width;
            foreach (var p in panels)
            {
                if (p.Rect != null)
                {
                    p.Rect.sizeDelta = new Vector2(wide ? width : p.Width, p.Rect.sizeDelta.y);
                }
            }
        }

        /// <summary>
        /// Records direct interface children of GameCanvas that lie wholly above world y 10 (side
        /// +1) or wholly below -10 (side -1). Elements crossing that band or with no height are
        /// ignored. GetComponentsInChildren returns a parent before its children, so a descendant
        /// of an element already recorded is skipped, as it moves with it.
        /// </summary>
        private void FindParked()
        {
            parked.Clear();
            var gm = GameObject.Find("GameManagement");
            gameCanvas = gm != null ? gm.transform.Find("GameCanvas") : null;
            if (gameCanvas == null)
            {
                return;
            }
            var corners = new Vector3[4];
            foreach (var rt in gameCanvas.GetComponentsInChildren<RectTransform>(true))
            {
                if (rt == gameCanvas)
                {
                    continue;
                }
                rt.GetWorldCorners(corners);
                float bottom = Mathf.Min(corners[0].y, corners[2].y);
                float top = Mathf.Max(corners[0].y, corners[2].y);
                float side = top < -10f ? -1f : bottom > 10f ? 1f : 0f;
                if (side == 0f || top - bottom < 0.01f)
                {
                    continue;
                }
                bool inside = false;
                foreach (var p in parked)
                {
                    if (rt.IsChildOf(p.Rect))
                    {
                        inside = true;
                        break;
                    }
                }
                if (!inside)
                {
                    parked.Add(new Parked { Rect = rt, Side = side, Base = rt.localPosition, Set = rt.localPosition });
                }
            }
        }

        /// <summary>
        /// Moves each parked element by shift along world up times its side, so elements above go
        /// up and those below go down. The offset is converted into the parent's local space, so a
        /// scaled or rotated parent still yields the right world distance. Set keeps the written
        /// position for LateUpdate to compare.
        /// </summary>
        private void MoveParked(float shift)
        {
            parkedShift = shift;
            foreach (var p in parked)
            {
                if (p.Rect == null)
                {
                    continue;
                }
                var parent = p.Rect.parent;
                var offset = Vector3.up * shift * p.Side;
                var local = parent != null ? parent.InverseTransformVector(offset) : offset;
                p.Set = p.Base + local;
                p.Rect.localPosition = p.Set;
            }
        }

        /// <summary>
        /// The bars and the fade image are looked up under RigidCam's loading canvas, and their
        /// current scales are kept as the base for later multipliers.
        /// </summary>
        private void FindBars()
        {
            var cam = GameObject.Find("RigidCam");
            var loading = cam != null ? cam.transform.Find("LoadingCanvas") : null;
            if (loading == null)
            {
                return;
            }
            bars = loading.Find("Bars");
            fade = loading.Find("Image");
            if (bars != null)
            {
                barsScale = bars.localScale;
            }
            if (fade != null)
            {
                fadeScale = fade.localScale;
            }
        }

        /// <summary>
        /// The bars grow until they cover the view plus a margin, never shrinking below 1. At 21:9
        /// the view is 46.7 wide, so barsK = (23.3 + 1.5) / 18.6, about 1.34, while barsKy stays 1.
        /// At 4:3 barsKy = (13.3 + 1) / 10.3, about 1.39. Parked interface moves by half the extra
        /// height: 4:3 gives 13.3 - 10 = 3.3; any aspect of 1.78 or more gives 0.
        /// </summary>
        private void ApplyBars(bool on, float aspect)
        {
            float w, h;
            View(aspect, out w, out h);
            barsK = on ? Mathf.Max(1f, (w * 0.5f + 1.5f) / BarsHalfWidth) : 1f;
            barsKy = on ? Mathf.Max(1f, (h * 0.5f + 1f) / BarsHalfHeight) : 1f;
            SetBars();
            if (gameCanvas == null && on)
            {
                FindParked();
            }
            MoveParked(on ? Mathf.Max(0f, h * 0.5f - 10f) : 0f);
        }

        /// <summary>
        /// Writes base scale times the multipliers on x and y, leaving z as it was, and remembers
        /// the result so LateUpdate can tell its own writes from the game's.
        /// </summary>
        private void SetBars()
        {
            if (bars != null)
            {
                barsSet = new Vector3(barsScale.x * barsK, barsScale.y * barsKy, barsScale.z);
                bars.localScale = barsSet;
            }
            if (fade != null)
            {
                fadeSet = new Vector3(fadeScale.x * barsK, fadeScale.y * barsKy, fadeScale.z);
                fade.localScale = fadeSet;
            }
        }

        /// <summary>
        /// The multiplier that makes a background cover the view plus 2 units on each axis at its
        /// largest recorded scale, never below 1. For a unit size of 40 by 25 at scale 1 on 21:9,
        /// (48.7 / 40) = 1.22 beats (22 / 25) = 0.88, so the result is 1.22.
        /// </summary>
        private static float Factor(Grown g, float aspect)
        {
            float w, h;
            View(aspect, out w, out h);
            float width = g.UnitWidth * g.MaxScale;
            float height = g.UnitHeight * g.MaxScale;
            return Mathf.Max(1f, Mathf.Max((w + 2f) / width, (h + 2f) / height));
        }

        /// <summary>
        /// Scales x and y by the factor from the base scale and keeps z. When off, the factor is 1,
        /// which restores the base.
        /// </summary>
        private static void Apply(Grown g, bool on, float aspect)
        {
            if (g.Target == null)
            {
                return;
            }
            float k = on ? Factor(g, aspect) : 1f;
            g.Set = new Vector3(g.Scale.x * k, g.Scale.y * k, g.Scale.z);
            g.Target.localScale = g.Set;
        }

        /// <summary>
        /// Stretches the box along its widest axis from the original box, so repeated calls never
        /// compound. The emission rate is multiplied by the same factor to keep particle density
        /// roughly even; for a reach of 30 at 21:9, k = (46.7 + 4) / 30, about 1.69.
        /// </summary>
        private static void Apply(Weather w, bool on, float aspect)
        {
            if (w.Particles == null)
            {
                return;
            }
            float vw, vh;
            View(aspect, out vw, out vh);
            float k = on ? Mathf.Max(1f, (vw + 4f) / w.Width) : 1f;
            var shape = w.Particles.shape;
            var box = w.Box;
            box[w.Axis] *= k;
            shape.box = box;
            var emission = w.Particles.emission;
            emission.rateOverTimeMultiplier = w.Rate * k;
        }

        /// <summary>
        /// Runs only while the effect is on. Whenever the game changes a scale or position that
        /// this class set, the new value becomes the base and the multiplier is applied again on
        /// top of it.
        /// </summary>
        private void LateUpdate()
        {
            if (!appliedOn)
            {
                return;
            }
            bool barsMoved = bars != null && bars.localScale != barsSet;
            bool fadeMoved = fade != null && fade.localScale != fadeSet;
            if (barsMoved)
            {
                barsScale = bars.localScale;
            }
            if (fadeMoved)
            {
                fadeScale = fade.localScale;
            }
            if (barsMoved || fadeMoved)
            {
                SetBars();
            }
            // Parked positions are checked only while there is a shift; with zero shift they
            // already sit at their base.
            if (parkedShift > 0f)
            {
                bool moved = false;
                foreach (var p in parked)
                {
                    if (p.Rect != null && p.Rect.localPosition != p.Set)
                    {
                        p.Base = p.Rect.localPosition;
                        moved = true;
                    }
                }
                if (moved)
                {
                    MoveParked(parkedShift);
                }
            }
            for (int i = 0; i < grown.Count; i++)
            {
                var g = grown[i];
                if (g.Target == null)
                {
                    continue;
                }
                var scale = g.Target.localScale;
                if (scale == g.Set)
                {
                    continue;
                }
                g.Scale = scale;
                // MaxScale only grows, so a background that the game shrinks and regrows keeps the
                // factor computed for its largest size.
                g.MaxScale = Mathf.Max(g.MaxScale, Mathf.Abs(scale.x));
                Apply(g, true, appliedAspect);
            }
        }

        /// <summary>
        /// Drops entries whose objects were destroyed by a scene change. The seen set is emptied
        /// past 4000 IDs so it cannot grow without limit.
        /// </summary>
        private void Prune()
        {
            grown.RemoveAll(g => g.Target == null);
            weather.RemoveAll(w => w.Particles == null);
            if (seen.Count > 4000)
            {
                seen.Clear();
            }
        }

        /// <summary>
        /// A background sprite being grown: Scale is its base scale without the factor, Set the
        /// scale last written, and the unit sizes its bounds at scale 1.
        /// </summary>
        private class Grown
        {
            public Transform Target;
            public Vector3 Scale;
            public Vector3 Set;
            public float UnitWidth;
            public float UnitHeight;
            public float MaxScale;
        }

        /// <summary>
        /// A weather emitter: its original box and rate, the box axis to stretch, and its original
        /// reach along world z.
        /// </summary>
        private class Weather
        {
            public ParticleSystem Particles;
            public Vector3 Box;
            public int Axis;
            public float Rate;
            public float Width;
        }

        private class Panel
        {
            public RectTransform Rect;
            public float Width;
        }

        /// <summary>
        /// A parked element: Side is +1 above the view or -1 below, Base its position without the
        /// shift, and Set the position last written.
        /// </summary>
        private class Parked
        {
            public RectTransform Rect;
            public float Side;
            public Vector3 Base;
            public Vector3 Set;
        }
    }
}
