/*
 * Stand-in for TextMesh Pro (the game's TMProOld): text components that keep what they are given,
 * and font assets that know which characters they hold. Nothing is drawn.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace TMProOld
{
    public enum TextAlignmentOptions { TopLeft, Left, Center, Right }

    public class TMP_FontAsset : Object
    {
        /// <summary>The characters the font can draw; null when it has no character table.</summary>
        public HashSet<char> characters;
        public Material material;

        /// <summary>False when a character is missing; missing lists them, or is null without a table.</summary>
        public bool HasCharacters(string text, out List<char> missingCharacters)
        {
            if (characters == null) { missingCharacters = null; return false; }
            missingCharacters = text.Where(c => !characters.Contains(c)).Distinct().ToList();
            return missingCharacters.Count == 0;
        }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public float characterSpacing { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>Text in the world, drawn by the MeshRenderer it brings along.</summary>
    public class TextMeshPro : TMP_Text
    {
        private void Awake()
        {
            if (GetComponent<MeshRenderer>() == null) gameObject.AddComponent<MeshRenderer>();
        }
    }
}
