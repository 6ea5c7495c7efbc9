// Stand-in for the host: Unity's events, its UI (buttons, texts, images, input fields) and
// TextMesh Pro's text. Not Unity itself; nothing is drawn, the host reads what they hold.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        internal abstract UnityEventBase Copy();
    }

    public class UnityEvent : UnityEventBase
    {
        private List<UnityAction> m_listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => m_listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction call in m_listeners.ToList()) call();
        }

        internal override UnityEventBase Copy()
        {
            var copy = (UnityEvent)MemberwiseClone();
            copy.m_listeners = m_listeners.ToList();
            return copy;
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private List<UnityAction<T0>> m_listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => m_listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in m_listeners.ToList()) call(arg0);
        }

        internal override UnityEventBase Copy()
        {
            var copy = (UnityEvent<T0>)MemberwiseClone();
            copy.m_listeners = m_listeners.ToList();
            return copy;
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Text : MonoBehaviour
    {
        public string text { get; set; } = "";
        public Color color { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public class Image : MonoBehaviour
    {
        public Sprite sprite { get; set; }
    }

    public class InputField : MonoBehaviour
    {
        public enum ContentType { Standard, IntegerNumber }

        public class SubmitEvent : UnityEvent<string>
        {
        }

        private string m_text = "";
        private bool m_selectAll;

        public string text
        {
            get => m_text;
            set => m_text = Apply(value ?? "");
        }

        public int characterLimit { get; set; }

        public ContentType contentType { get; set; }

        public bool isFocused { get; private set; }

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        /// <summary>What the field shows while empty.</summary>
        public string placeholder { get; set; } = "";

        /// <summary>Takes the focus; as in Unity, what it holds is selected, so typing replaces it.</summary>
        public void ActivateInputField()
        {
            // Focus is taken at once in this stub, whereas Unity's ActivateInputField only takes
            // effect at the next frame's update, so isFocused stays false until then.
            isFocused = true;
            m_selectAll = true;
        }

        /// <summary>Gives the focus up, which ends the edit.</summary>
        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(m_text);
        }

        /// <summary>Keys typed while focused, with the limit and the content type applied.</summary>
        public void Type(string typed)
        {
            if (!isFocused) return;
            text = (m_selectAll ? "" : m_text) + typed;
            m_selectAll = false;
        }

        private string Apply(string value)
        {
            if (contentType == ContentType.IntegerNumber)
                value = new string(value.Where((c, i) => char.IsDigit(c) || (c == '-' && i == 0)).ToArray());
            return characterLimit > 0 && value.Length > characterLimit ? value.Substring(0, characterLimit) : value;
        }
    }
}

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}
