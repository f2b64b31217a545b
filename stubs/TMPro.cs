// A stand-in for TextMeshPro's API, written for this game: texts as plain state, nothing drawn.
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;

        /// <summary>The colour's alpha.</summary>
        public float alpha
        {
            get => color.a;
            set { Color c = color; c.a = value; color = c; }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
