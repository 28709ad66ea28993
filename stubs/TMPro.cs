/*
 * Stand-in for TextMesh Pro (TMPro): text graphics that hold their string, font and layout fields,
 * a font asset that knows which characters it holds, and the chat input field. Nothing is drawn.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }
    public enum FontStyles { Normal = 0, Bold = 1 }

    /// <summary>A font holding the given characters; HasCharacter answers from them.</summary>
    public sealed class TMP_FontAsset : Object
    {
        readonly string characters;
        public TMP_FontAsset(string name, string characters) { this.name = name; this.characters = characters; }
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) => characters.IndexOf(character) >= 0;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public FontStyles fontStyle { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;
    }
    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public string text { get; set; } = "";
        public int characterLimit { get; set; }
        public void ActivateInputField() => Select();
        public void DeactivateInputField() => selected = false;
    }
    public class Selectable : UnityEngine.EventSystems.UIBehaviour
    {
        public bool selected { get; protected set; }
        public void Select() => selected = true;
    }
}
