// Stand-in for the Unity engine's UI (RectTransform, Canvas, UnityEngine.UI, UnityEngine.EventSystems)
// and for TextMeshPro (TMPro). Layout is plain rectangle arithmetic in screen pixels; nothing is drawn.
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.UI;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta;
        public Vector2 anchoredPosition;

        /// The lower left corner relative to the lower left anchor.
        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                Vector2 move = value - offsetMin;
                sizeDelta = sizeDelta - move;
                anchoredPosition = anchoredPosition + Vector2.Scale(move, Vector2.one - pivot);
            }
        }

        /// The upper right corner relative to the upper right anchor.
        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 move = value - offsetMax;
                sizeDelta = sizeDelta + move;
                anchoredPosition = anchoredPosition + Vector2.Scale(move, pivot);
            }
        }

        /// Bottom-left, top-left, top-right, bottom-right, in screen pixels.
        public void GetWorldCorners(Vector3[] corners)
        {
            ScreenRect(this, out Vector2 min, out Vector2 size);
            corners[0] = new Vector3(min.x, min.y, 0f);
            corners[1] = new Vector3(min.x, min.y + size.y, 0f);
            corners[2] = new Vector3(min.x + size.x, min.y + size.y, 0f);
            corners[3] = new Vector3(min.x + size.x, min.y, 0f);
        }

        // A canvas (or anything that is not a RectTransform) covers the screen; a RectTransform
        // sits in its parent's rectangle by its anchors, in units of its canvas's scale factor.
        static void ScreenRect(Transform t, out Vector2 min, out Vector2 size)
        {
            RectTransform rt = t as RectTransform;
            if (rt == null || rt.GetComponent<Canvas>() != null || t.parent == null)
            {
                min = Vector2.zero;
                size = new Vector2(Screen.width, Screen.height);
                return;
            }
            ScreenRect(t.parent, out Vector2 pmin, out Vector2 psize);
            Canvas canvas = rt.GetComponentInParent<Canvas>();
            float scale = canvas != null ? canvas.scaleFactor : 1f;
            Vector2 amin = pmin + Vector2.Scale(rt.anchorMin, psize);
            Vector2 amax = pmin + Vector2.Scale(rt.anchorMax, psize);
            size = amax - amin + rt.sizeDelta * scale;
            Vector2 pivotAt = amin + Vector2.Scale(amax - amin, rt.pivot) + rt.anchoredPosition * scale;
            min = pivotAt - Vector2.Scale(size, rt.pivot);
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public Camera worldCamera;
        float ownScale = 1f;

        /// With a CanvasScaler that scales with the screen size, the screen against its reference
        /// resolution, width and height weighed by matchWidthOrHeight (in log2 space).
        public float scaleFactor
        {
            get
            {
                CanvasScaler scaler = GetComponent<CanvasScaler>();
                if (scaler == null || scaler.uiScaleMode != CanvasScaler.ScaleMode.ScaleWithScreenSize) return ownScale;
                float w = (float)System.Math.Log2(Screen.width / scaler.referenceResolution.x);
                float h = (float)System.Math.Log2(Screen.height / scaler.referenceResolution.y);
                return (float)System.Math.Pow(2, w + (h - w) * scaler.matchWidthOrHeight);
            }
            set { ownScale = value; }
        }
    }

    public static class RectTransformUtility
    {
        /// Overlay canvases are in screen pixels already.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) { return new Vector2(worldPoint.x, worldPoint.y); }
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public float matchWidthOrHeight;
    }

    public class GraphicRaycaster : Behaviour { }

    public class Image : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public enum InputButton { Left, Right }
        public InputButton button;
        public Vector2 delta;
    }

    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { TopLeft }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow }
    public enum FontStyles { Normal }

    /// Text whose preferred size follows its text: the longest line (rich-text tags not counted)
    /// at half the font size per character, and 1.2 font sizes per line.
    public class TMP_Text : MonoBehaviour
    {
        public float fontSize = 17f;
        public string text = "";
        public TextAlignmentOptions alignment;
        public bool richText = true;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;
        public Color color = Color.white;
        public bool raycastTarget = true;
        public FontStyles fontStyle;

        public RectTransform rectTransform { get { return transform as RectTransform; } }

        public void ForceMeshUpdate() { }

        public Vector2 GetPreferredValues(string value)
        {
            string[] lines = Regex.Replace(value, "<[^>]*>", "").Split('\n');
            return new Vector2(lines.Max(l => l.Length) * fontSize * 0.5f, lines.Length * fontSize * 1.2f);
        }
    }
}
