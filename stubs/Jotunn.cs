// Stand-in for the host: Jotunn, the modding library, with its GUI factory and its network
// compatibility attribute. Not Jotunn itself.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Utils
{
    /// <summary>
    /// Imitates Jotunn's compatibility attribute and its GUI factory, which builds plain UI game
    /// objects with anchors, size and position set but almost none of the game's styling.
    /// </summary>
    public enum CompatibilityLevel { NotEnforced }

    public enum VersionStrictness { Minor }

    /// <summary>What Jotunn checks of the mod when a player joins; nobody joins the stand-in.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
        }
    }
}

namespace Jotunn.Managers
{
    /// <summary>Builds UI elements the way the game's own look: panels, buttons, fields and texts.</summary>
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();

        /// <summary>While set, the game's own key handling stands down; ZInput still answers.</summary>
        public static bool InputBlocked { get; private set; }

        public Color ValheimOrange { get; } = new Color(1f, 0.631f, 0.235f);
        public Color ValheimBeige { get; } = new Color(1f, 0.886f, 0.667f);
        public Font AveriaSerifBold { get; } = new Font { name = "AveriaSerifLibre-Bold" };

        public static void BlockInput(bool block) => InputBlocked = block;

        /// <summary>
        /// The draggable argument is ignored in this stub, unlike Jotunn, which makes the panel
        /// draggable by the mouse.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f, bool draggable = true)
        {
            GameObject panel = Element("Woodpanel", parent, anchorMin, anchorMax, position, width, height, typeof(Image));
            panel.GetComponent<Image>().sprite = new Sprite { name = "woodpanel" };
            return panel;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f)
        {
            GameObject button = Element(text, parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(Button));
            Label(text, button.transform, ValheimBeige);
            return button;
        }

        /// <summary>
        /// The font size is ignored in this stub, unlike Jotunn, which applies it to the field's
        /// text.
        /// </summary>
        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, InputField.ContentType contentType = InputField.ContentType.Standard,
            string placeholderText = "", int fontSize = 16, float width = 0f, float height = 0f)
        {
            GameObject field = Element("InputField", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(InputField));
            var input = field.GetComponent<InputField>();
            input.contentType = contentType;
            input.placeholder = placeholderText;
            return field;
        }

        /// <summary>
        /// Font, font size, outline and content size fitter are ignored in this stub; only text and
        /// color are set, while Jotunn applies them all.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color,
            bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject obj = Element("Text", parent, anchorMin, anchorMax, position, width, height, typeof(Text));
            var label = obj.GetComponent<Text>();
            label.text = text;
            label.color = color;
            return obj;
        }

        private static GameObject Element(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, params Type[] components)
        {
            var obj = new GameObject(name, typeof(RectTransform));
            obj.transform.SetParent(parent, false);
            var rect = (RectTransform)obj.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = position;
            foreach (Type type in components) obj.AddComponent(type);
            return obj;
        }

        private void Label(string text, Transform parent, Color color)
        {
            var obj = new GameObject("Text", typeof(RectTransform), typeof(Text));
            obj.transform.SetParent(parent, false);
            var rect = (RectTransform)obj.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
            var label = obj.GetComponent<Text>();
            label.text = text;
            label.color = color;
            label.alignment = TextAnchor.MiddleCenter;
        }
    }
}
