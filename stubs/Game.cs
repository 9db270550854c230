// Stand-in for the game's own classes (Stick Fight: The Game, its Assembly-CSharp): the fields the plug-in reads,
// and the two options-menu methods whose resolution list the plug-in's transpiler rewrites.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class GameManager : MonoBehaviour
{
    public static GameManager Instance;
    public static bool stillInMenu;
    public TextMeshProUGUI winText;

    private void Awake() => Instance = this;
}

public class ControllerHandler : MonoBehaviour
{
    public static ControllerHandler Instance;
    public Material[] colors;

    private void Awake() => Instance = this;
}

public class Controller : MonoBehaviour
{
    public int playerID;
}

public class SetColorWhenDamaged : MonoBehaviour
{
    public Color startColor;
}

/// <summary>The options menu's resolution control: the monitor's modes, as its choices.</summary>
public class ResolutionSetting : MonoBehaviour
{
    public List<Resolution> choices;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        choices = new List<Resolution>(Screen.resolutions);
        choices.Sort(OptionsHolder.ByPixels);
    }
}

public class OptionsHolder : MonoBehaviour
{
    /// <summary>The index in the resolution list that the player chose.</summary>
    public int resolutionIndex;

    internal static int ByPixels(Resolution a, Resolution b) => (a.width * a.height).CompareTo(b.width * b.height);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetNonStatic()
    {
        var list = new List<Resolution>(Screen.resolutions);
        list.Sort(ByPixels);
        var chosen = list[resolutionIndex];
        Screen.SetResolution(chosen.width, chosen.height, true);
    }
}
