// Stand-in for TextMesh Pro (TMPro): texts that keep what they show, and an input field.
namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Left }

    public class TMP_FontAsset : UnityEngine.Object { }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public UnityEngine.Material fontSharedMaterial;
        public float fontSize = 18f;
        public TextAlignmentOptions alignment;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : UnityEngine.UI.InputField
    {
        public TMP_Text textComponent;
    }
}
