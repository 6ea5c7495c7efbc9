// Stand-in for the host: Unity's transforms and UI rect transforms, with Unity's plain geometry
// and no rotation. The root of every rect is the screen. Not Unity itself.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's transforms: world position comes from the parent chain's scale and offset,
    /// and a rect transform's local position is derived from its anchors within the parent's rect.
    /// </summary>
    public class Transform : Component
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        private Vector3 m_localPosition;

        public Transform parent => m_parent;

        public int childCount => m_children.Count;

        public Vector3 localScale { get; set; } = Vector3.one;

        public virtual Vector3 localPosition
        {
            get => m_localPosition;
            set => m_localPosition = value;
        }

        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.position + Vector3.Scale(m_parent.lossyScale, localPosition);
            set
            {
                if (m_parent == null)
                {
                    localPosition = value;
                    return;
                }
                Vector3 offset = value - m_parent.position;
                Vector3 scale = m_parent.lossyScale;
                localPosition = new Vector3(offset.x / scale.x, offset.y / scale.y, offset.z / scale.z);
            }
        }

        public Transform GetChild(int index) => m_children[index];

        public int GetSiblingIndex() => m_parent == null ? GameObject.Roots.IndexOf(gameObject) : m_parent.m_children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            // A root is left where it is in this stub, unlike Unity, which reorders root objects
            // in the scene.
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(System.Math.Min(index, m_parent.m_children.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>The direct child with that name, or null.</summary>
        public Transform Find(string name) => m_children.Find(c => c.gameObject.name == name);

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 world = position;
            if (m_parent != null) m_parent.m_children.Remove(this);
            else GameObject.Roots.Remove(gameObject);
            m_parent = newParent;
            if (newParent != null) newParent.m_children.Add(this);
            else if (!gameObject.m_destroyed) GameObject.Roots.Add(gameObject);
            if (worldPositionStays) position = world;
            gameObject.WakeUp();
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }
        private float m_z;

        /// <summary>The parent's rect in the parent's own space; the screen for a root.</summary>
        private Rect ParentRect =>
            m_parent is RectTransform rect ? rect.rect :
            m_parent == null ? new Rect(0f, 0f, Screen.width, Screen.height) : new Rect(0f, 0f, 0f, 0f);

        private Vector2 AnchorLow => ParentRect.min + Vector2.Scale(anchorMin, ParentRect.size);

        private Vector2 AnchorSpan => Vector2.Scale(anchorMax - anchorMin, ParentRect.size);

        private Vector2 Size => AnchorSpan + sizeDelta;

        public Rect rect => new Rect(-pivot.x * Size.x, -pivot.y * Size.y, Size.x, Size.y);

        public override Vector3 localPosition
        {
            get
            {
                Vector2 at = AnchorLow + Vector2.Scale(AnchorSpan, pivot) + anchoredPosition;
                return new Vector3(at.x, at.y, m_z);
            }
            set
            {
                anchoredPosition = (Vector2)value - (AnchorLow + Vector2.Scale(AnchorSpan, pivot));
                m_z = value.z;
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        /// <summary>Bottom left, top left, top right, bottom right, on the screen.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            Vector3 at = position;
            Vector3 scale = lossyScale;
            corners[0] = at + Vector3.Scale(scale, new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = at + Vector3.Scale(scale, new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = at + Vector3.Scale(scale, new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = at + Vector3.Scale(scale, new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            return screenPoint.x >= corners[0].x && screenPoint.x <= corners[2].x &&
                   screenPoint.y >= corners[0].y && screenPoint.y <= corners[2].y;
        }
    }
}
