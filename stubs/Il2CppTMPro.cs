// Stand-in for Il2CppTMPro (TextMeshPro as the game's interop assemblies show it). Text is not
// drawn: its bounds are half the font size wide per character and one font size high, centred.
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppTMPro;

public class TMP_Text : Graphic
{
    public string text { get; set; } = "";

    public float fontSize { get; set; } = 24f;

    public bool enableAutoSizing { get; set; }

    public float fontSizeMin { get; set; }

    public float fontSizeMax { get; set; }

    public Bounds textBounds => new Bounds(Vector3.zero, new Vector3(text.Length * fontSize * 0.5f, fontSize, 0f));
}

public class TextMeshProUGUI : TMP_Text { }
