/*
 * Shared helpers for the mods in this collection. Compat reads state from the StickRounds plugin
 * through reflection. QolConfig reads and edits a BepInEx config's orphaned entries. UserInterface
 * builds persistent uGUI canvases, boxes and TextMeshPro labels styled after the game. Reflection
 * lookups and asset searches are cached in static fields, so each runs once or is retried on a
 * throttle rather than on every call. Each StickRounds query swallows reflection failures and
 * reports false, so callers see "not active" when that plugin is absent or its members differ.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using InControl;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace StickFightQol
{
    /// <summary>
    /// Companion mods. Everything here is reached by reflection so this mod
    /// has no dependency on them and keeps working when they are not
    /// installed.
    /// </summary>
    static class Compat
    {
        /// <summary>
        /// Set once the RoundsMode lookup has either succeeded or stopped being retried; Find reads
        /// it before doing any work.
        /// </summary>
        static bool searched;
        static FieldInfo roundsActive;
        static PropertyInfo roundsArmed;

        /// <summary>
        /// Looks a type up by full name in the assembly of the loaded StickRounds plugin. Returns
        /// null when that plugin is not in the chainloader, has no instance yet, or lacks the type
        /// (GetType is called with throwOnError false).
        /// </summary>
        private static Type RoundsType(string name)
        {
            PluginInfo p;
            if (!Chainloader.PluginInfos.TryGetValue("stickfight.stickrounds", out p) || p.Instance == null)
            {
                return null;
            }
            return p.Instance.GetType().Assembly.GetType(name, false);
        }

        /// <summary>
        /// Caches the Active field and Armed property of StickRounds.RoundsMode. While the type is
        /// missing during the first frame the lookup is repeated on the next call, because plugins
        /// may still be loading; after that a miss is final and both members stay null.
        /// </summary>
        private static void Find()
        {
            if (searched)
            {
                return;
            }
            var t = RoundsType("StickRounds.RoundsMode");
            searched = t != null || Time.frameCount > 1; // give up after the first frame
            if (t == null)
            {
                return;
            }
            roundsActive = t.GetField("Active", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            roundsArmed = t.GetProperty("Armed", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        }

        /// <summary>
        /// True when StickRounds reports a Rounds game either armed or active; false when it is
        /// absent or a read fails.
        /// </summary>
        public static bool Rounds
        {
            get
            {
                Find();
                try
                {
                    // Armed is checked before Active, but either one being true is enough. The
                    // casts assume both members are bool, and a cast or reflection failure falls
                    // into the empty catch.
                    if (roundsArmed != null && (bool)roundsArmed.GetValue(null, null))
                    {
                        return true;
                    }
                    if (roundsActive != null && (bool)roundsActive.GetValue(null))
                    {
                        return true;
                    }
                }
                catch
                {
                }
                return false;
            }
        }

        static bool cardSearched;
        static FieldInfo cardPicking;

        /// <summary>StickRounds is showing its card-pick panel.</summary>
        public static bool CardScreen
        {
            get
            {
                // Same first-frame retry rule as Find, but kept in its own flag so the two lookups
                // succeed or give up independently.
                if (!cardSearched)
                {
                    var t = RoundsType("StickRounds.CardPick");
                    cardSearched = t != null || Time.frameCount > 1;
                    if (t != null)
                    {
                        cardPicking = t.GetField("Picking", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    }
                }
                try
                {
                    return cardPicking != null && (bool)cardPicking.GetValue(null);
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>True once the arranged Rounds match is actually underway, not on its menus.</summary>
        public static bool RoundsMatch
        {
            get
            {
                Find();
                try
                {
                    // Active alone is not enough here: the game's own stillInMenu flag must also
                    // be false, so the Rounds lobby menus do not count as a match.
                    return roundsActive != null && (bool)roundsActive.GetValue(null) && !GameManager.stillInMenu;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Compares only the runtime type's short name, so a bot input device is recognised without
        /// referencing the type that defines it. A null device is not a bot.
        /// </summary>
        public static bool IsBotDevice(InputDevice d)
        {
            return d != null && d.GetType().Name == "BotDevice";
        }
    }

    /// <summary>
    /// Helpers over a BepInEx ConfigFile. Orphaned entries are key/value pairs read from the file
    /// that no Bind call has claimed, which lets a mod read or carry over settings it no longer
    /// binds.
    /// </summary>
    static class QolConfig
    {
        public static ConfigEntry<bool> Enabled(ConfigFile config, string section, string description)
        {
            return config.Bind(section, "Enabled", true, description);
        }

        /// <summary>
        /// OrphanedEntries is not public on ConfigFile, so it is read through Harmony's Traverse. A
        /// null result is handled by every caller as "no orphans".
        /// </summary>
        private static Dictionary<ConfigDefinition, string> Orphans(ConfigFile config)
        {
            return Traverse.Create(config).Property("OrphanedEntries").GetValue<Dictionary<ConfigDefinition, string>>();
        }

        /// <summary>
        /// Returns the raw string stored under section and key, or null when there is no such
        /// orphan or the dictionary could not be read. The value is not parsed.
        /// </summary>
        public static string Old(ConfigFile config, string section, string key)
        {
            var orphans = Orphans(config);
            string value;
            if (orphans == null || !orphans.TryGetValue(new ConfigDefinition(section, key), out value))
            {
                return null;
            }
            return value;
        }

        /// <summary>
        /// Adds or overwrites an orphan entry in memory. Nothing is written to disk until the
        /// config is next saved.
        /// </summary>
        public static void SetOld(ConfigFile config, string section, string key, string value)
        {
            var orphans = Orphans(config);
            if (orphans != null)
            {
                orphans[new ConfigDefinition(section, key)] = value;
            }
        }

        /// <summary>
        /// Clears every orphan and saves, so the file is rewritten without them. When there are
        /// none it returns early and the file is not touched.
        /// </summary>
        public static void DropOld(ConfigFile config)
        {
            var orphans = Orphans(config);
            if (orphans == null || orphans.Count == 0)
            {
                return;
            }
            orphans.Clear();
            config.Save();
        }
    }

    /// <summary>
    /// Builders for the mods' on-screen panels. Every element is created under a canvas from
    /// MakeCanvas, sits on the menu layer, and ignores raycasts so it never blocks clicks on the
    /// game's own UI.
    /// </summary>
    static class UserInterface
    {
        private static TMP_FontAsset font;
        private static Sprite box;
        private static bool boxSearched;
        private static Camera menuCam;
        private static float menuCamSearchAt;

        /// <summary>
        /// Uses the font of the game's win text when GameManager exists, otherwise the first loaded
        /// font asset whose name starts with "Anton". While neither is found it stays null and the
        /// search runs again on the next read.
        /// </summary>
        public static TMP_FontAsset Font
        {
            get
            {
                if (font == null)
                {
                    var gm = GameManager.Instance;
                    if (gm != null && gm.winText != null)
                    {
                        font = gm.winText.font;
                    }
                    if (font == null)
                    {
                        foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                        {
                            if (f.name.StartsWith("Anton"))
                            {
                                font = f;
                                break;
                            }
                        }
                    }
                }
                return font;
            }
        }

        /// <summary>
        /// Looks for a loaded sprite named "box" only once; after a miss it stays null for the rest
        /// of the session because boxSearched is never reset.
        /// </summary>
        public static Sprite BoxSprite
        {
            get
            {
                if (box == null && !boxSearched)
                {
                    boxSearched = true;
                    foreach (var s in Resources.FindObjectsOfTypeAll<Sprite>())
                    {
                        if (s.name == "box")
                        {
                            box = s;
                            break;
                        }
                    }
                }
                return box;
            }
        }

        /// <summary>
        /// Index of the layer named "MENU", or 31 when the project has no such layer, so objects
        /// always get a valid layer index.
        /// </summary>
        public static int MenuLayer
        {
            get
            {
                int layer = LayerMask.NameToLayer("MENU");
                if (layer < 0)
                {
                    return 31;
                }
                return layer;
            }
        }

        /// <summary>
        /// Renders the canvas through the game's pause camera when one is live, otherwise as a
        /// screen-space overlay. A missing or disabled camera triggers a new search at most once
        /// per second of unscaled time, and a match needs both the name "Camera_Pause" and the menu
        /// layer in its culling mask. Render settings are only written when they differ, so calling
        /// this every frame is cheap.
        /// </summary>
        public static void Attach(Canvas c)
        {
            if (c == null)
            {
                return;
            }
            if (menuCam == null || !menuCam.isActiveAndEnabled)
            {
                if (Time.unscaledTime >= menuCamSearchAt)
                {
                    menuCamSearchAt = Time.unscaledTime + 1f;
                    // Cleared before the search so a failed search leaves no stale disabled camera
                    // behind.
                    menuCam = null;
                    foreach (var cam in Camera.allCameras)
                    {
                        if (cam.name == "Camera_Pause" && (cam.cullingMask & 1 << MenuLayer) != 0)
                        {
                            menuCam = cam;
                            break;
                        }
                    }
                }
            }
            if (menuCam != null && menuCam.isActiveAndEnabled)
            {
                if (c.renderMode != RenderMode.ScreenSpaceCamera || c.worldCamera != menuCam)
                {
                    c.renderMode = RenderMode.ScreenSpaceCamera;
                    c.worldCamera = menuCam;
                    // Plane distance 1 places the canvas just in front of the camera, so it is
                    // drawn in front of the rest of that camera's view.
                    c.planeDistance = 1f;
                }
            }
            else if (c.renderMode != RenderMode.ScreenSpaceOverlay)
            {
                c.renderMode = RenderMode.ScreenSpaceOverlay;
            }
        }

        /// <summary>
        /// Creates a canvas on its own GameObject that survives scene loads. It starts as an
        /// overlay and then Attach may move it onto the pause camera. The scaler treats the screen
        /// as 1920x1080 and with a match of 0.5 blends width and height, so all sizes passed to Box
        /// and Text are in that reference space.
        /// </summary>
        public static Canvas MakeCanvas(string name, int order)
        {
            var go = new GameObject(name) { layer = MenuLayer };
            UnityEngine.Object.DontDestroyOnLoad(go);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = order;
            Attach(canvas);
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            return canvas;
        }

        /// <summary>
        /// Creates a child on the parent's layer with anchors and pivot centred, so
        /// anchoredPosition is measured from the parent's centre. SetParent with false keeps the
        /// local transform at its defaults instead of preserving world placement.
        /// </summary>
        public static RectTransform Rect(Transform parent, string name)
        {
            var go = new GameObject(name, new[] { typeof(RectTransform) }) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            var mid = new Vector2(0.5f, 0.5f);
            rt.anchorMax = mid;
            rt.anchorMin = mid;
            rt.pivot = new Vector2(0.5f, 0.5f);
            return rt;
        }

        /// <summary>
        /// Coloured rectangle centred at pos with the given size. When rounded is set and the "box"
        /// sprite exists it is used, and it is sliced only if the sprite has borders; a borderless
        /// sprite would stretch as a whole.
        /// </summary>
        public static Image Box(Transform parent, string name, Color color, Vector2 pos, Vector2 size, bool rounded = false)
        {
            var rt = Rect(parent, name);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            var img = rt.gameObject.AddComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
            if (rounded && BoxSprite != null)
            {
                img.sprite = BoxSprite;
                if (BoxSprite.border.sqrMagnitude > 0f)
                {
                    img.type = Image.Type.Sliced;
                }
            }
            return img;
        }

        /// <summary>
        /// Stretches the rect to its parent's edges, shrunk by inset on all four sides; for example
        /// inset 10 in a 200x100 parent gives 180x80.
        /// </summary>
        public static void Fill(RectTransform rt, float inset)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
        }

        /// <summary>
        /// Label centred on its parent with no wrapping, so long text runs past its rect instead of
        /// breaking. Rich text is on so strings from Colored render as colours.
        /// </summary>
        public static TextMeshProUGUI Text(Transform parent, string name, string text, float size, Color color, TextAlignmentOptions align)
        {
            var t = Rect(parent, name).gameObject.AddComponent<TextMeshProUGUI>();
            if (Font != null)
            {
                t.font = Font;
            }
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.enableWordWrapping = false;
            t.richText = true;
            t.raycastTarget = false;
            t.text = text;
            return t;
        }

        /// <summary>
        /// A player's colour: first the start colour of the SetColorWhenDamaged on the first
        /// SpriteRenderer's object, else any such component among children including inactive ones.
        /// It is used only when its alpha is above zero and is returned fully opaque. Otherwise the
        /// player's slot colour from ControllerHandler is used with its alpha as stored, and white
        /// is the last resort, also for a null controller.
        /// </summary>
        public static Color PlayerColor(Controller c)
        {
            if (c != null)
            {
                var sr = c.GetComponentInChildren<SpriteRenderer>();
                var damaged = sr != null ? sr.GetComponent<SetColorWhenDamaged>() : null;
                if (damaged == null)
                {
                    damaged = c.GetComponentInChildren<SetColorWhenDamaged>(true);
                }
                if (damaged != null && damaged.startColor.a > 0f)
                {
                    var col = damaged.startColor;
                    col.a = 1f;
                    return col;
                }
                var ch = ControllerHandler.Instance;
                // The playerID bounds and null checks keep an unexpected ID from throwing; such a
                // player simply gets white.
                if (ch != null && ch.colors != null && c.playerID >= 0 && c.playerID < ch.colors.Length && ch.colors[c.playerID] != null)
                {
                    return ch.colors[c.playerID].color;
                }
            }
            return Color.white;
        }

        /// <summary>
        /// Slot colour for a player index, forced opaque; white for an index out of range or when
        /// the colour table is unavailable.
        /// </summary>
        public static Color SlotColor(int id)
        {
            var ch = ControllerHandler.Instance;
            if (ch != null && ch.colors != null && id >= 0 && id < ch.colors.Length && ch.colors[id] != null)
            {
                var col = ch.colors[id].color;
                col.a = 1f;
                return col;
            }
            return Color.white;
        }

        /// <summary>
        /// Clamps each channel to 0..1, scales by 255 and truncates, so (1, 0.5, 0) gives
        /// "#FF7F00". Alpha is dropped.
        /// </summary>
        public static string Hex(Color c)
        {
            return "#" + ((int)(Mathf.Clamp01(c.r) * 255f)).ToString("X2") + ((int)(Mathf.Clamp01(c.g) * 255f)).ToString("X2") + ((int)(Mathf.Clamp01(c.b) * 255f)).ToString("X2");
        }

        /// <summary>
        /// Wraps text in a TextMeshPro colour tag, for labels with richText enabled.
        /// </summary>
        public static string Colored(string text, Color c)
        {
            return "<color=" + Hex(c) + ">" + text + "</color>";
        }

        public static Color WithAlpha(Color c, float a)
        {
            c.a = a;
            return c;
        }

        /// <summary>
        /// Shared greys for backgrounds, strips, items and secondary text, ordered dark to light.
        /// </summary>
        public static readonly Color Panel = new Color(0.176f, 0.176f, 0.176f);
        public static readonly Color Strip = new Color(0.147f, 0.147f, 0.147f);
        public static readonly Color Item = new Color(0.265f, 0.265f, 0.265f);
        public static readonly Color Grey = new Color(0.6f, 0.6f, 0.6f);
    }
}
