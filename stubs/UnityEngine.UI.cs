// Stand-in for UnityEngine.UI and UnityEngine.Events (the engine's UI and event modules, which
// can't be had here). A grid lays out its active children from its top-left corner when
// LayoutRebuilder rebuilds it; a CanvasScaler's scaleFactor is its canvas's scale in every mode.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();

        public void AddListener(UnityAction call) => _calls.Add(call);

        public void Invoke()
        {
            foreach (var call in _calls.ToArray()) call();
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = new Color(1f, 1f, 1f);

        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Selectable : Behaviour
    {
        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class GraphicRaycaster : Behaviour { }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }

        public ScaleMode uiScaleMode { get; set; }

        public Vector2 referenceResolution { get; set; }

        public ScreenMatchMode screenMatchMode { get; set; }

        public float matchWidthOrHeight { get; set; }

        /// <summary>
        /// This value alone sets the canvas's scale here, whatever uiScaleMode, referenceResolution
        /// and matchWidthOrHeight say. Unity uses it only in ConstantPixelSize mode and otherwise
        /// computes the scale from the screen.
        /// </summary>
        public float scaleFactor { get; set; } = 1f;
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            foreach (var grid in layoutRoot.GetComponentsInChildren<GridLayoutGroup>(true)) grid.Arrange();
        }
    }

    public class GridLayoutGroup : Behaviour
    {
        /// <summary>
        /// Unity's FixedColumnCount constraint is missing here.
        /// </summary>
        public enum Constraint { Flexible, FixedRowCount }

        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);

        public Vector2 spacing { get; set; }

        public Constraint constraint { get; set; }

        public int constraintCount { get; set; } = 2;

        // Row by row from the top-left corner; children take the cell size.
        internal void Arrange()
        {
            var rt = (RectTransform)transform;
            var r = rt.rect;
            var cells = new List<RectTransform>();
            for (int i = 0; i < rt.childCount; i++)
                if (rt.GetChild(i).gameObject.activeSelf) cells.Add((RectTransform)rt.GetChild(i));
            float w = cellSize.x + spacing.x, h = cellSize.y + spacing.y;
            int columns = Math.Max(1, constraint == Constraint.FixedRowCount
                ? (cells.Count + constraintCount - 1) / constraintCount
                : (int)((r.width + spacing.x) / w));
            for (int i = 0; i < cells.Count; i++)
            {
                cells[i].sizeDelta = cellSize;
                cells[i].localPosition = new Vector3(r.xMin + i % columns * w + cellSize.x / 2f, r.yMax - i / columns * h - cellSize.y / 2f, 0f);
            }
        }
    }

    public class HorizontalLayoutGroup : Behaviour { }

    public class VerticalLayoutGroup : Behaviour { }
}
