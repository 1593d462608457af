// Stand-in for the engine's UI toolkit: events, the UI behaviour base, graphics that fill a VertexHelper
// in OnPopulateMesh when marked dirty (rebuilt at the end of EngineHost.RunFrame), images (simple and
// sliced), outlines, and the layout components as plain settings (no layout pass is run).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract class UnityEventBase
    {
        public abstract int ListenerCount { get; }
        public abstract void RemoveAllListeners();
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void RemoveListener(UnityAction call) => _calls.Remove(call);
        public override void RemoveAllListeners() => _calls.Clear();
        public override int ListenerCount => _calls.Count;
        public void Invoke() { foreach (var c in _calls.ToArray()) c(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _calls.Remove(call);
        public override void RemoveAllListeners() => _calls.Clear();
        public override int ListenerCount => _calls.Count;
        public void Invoke(T0 arg0) { foreach (var c in _calls.ToArray()) c(arg0); }
    }

}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnRectTransformDimensionsChange() { }
        public virtual bool IsActive() => isActiveAndEnabled;
        public bool IsDestroyed() => destroyed;
    }
}

namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position, normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0, uv1, uv2, uv3;
        public static UIVertex simpleVert => new UIVertex
        {
            position = Vector3.zero, normal = Vector3.back, tangent = new Vector4(1, 0, 0, -1), color = new Color32(255, 255, 255, 255)
        };
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    public class VertexHelper : IDisposable
    {
        public List<UIVertex> Vertices { get; } = new List<UIVertex>();
        public List<int> Indices { get; } = new List<int>();
        public int currentVertCount => Vertices.Count;
        public int currentIndexCount => Indices.Count;

        public void Clear() { Vertices.Clear(); Indices.Clear(); }
        public void AddVert(UIVertex v) => Vertices.Add(v);
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            var v = UIVertex.simpleVert;
            v.position = position; v.color = color; v.uv0 = uv0;
            Vertices.Add(v);
        }
        public void AddTriangle(int idx0, int idx1, int idx2) { Indices.Add(idx0); Indices.Add(idx1); Indices.Add(idx2); }
        public void Dispose() { }
    }

    public interface IMeshModifier { void ModifyMesh(VertexHelper vh); }

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private Material m_Material;
        [SerializeField] private bool m_RaycastTarget = true;
        private static Material _defaultMaterial;

        // The mesh from the last rebuild (the frame after the graphic was marked dirty).
        [field: NonSerialized] public VertexHelper PopulatedMesh { get; private set; }

        public virtual Color color { get => m_Color; set { if (m_Color.Equals(value)) return; m_Color = value; SetVerticesDirty(); } }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public virtual Texture mainTexture => Texture2D.whiteTexture;
        /// <summary>
        /// Unity takes this material from Canvas.GetDefaultCanvasMaterial(). This stub instead
        /// creates one empty Material with only a name, caches it, and shares it across all
        /// graphics.
        /// </summary>
        public static Material defaultGraphicMaterial => _defaultMaterial ?? (_defaultMaterial = new Material { name = "Default UI Material" });
        public virtual Material defaultMaterial => defaultGraphicMaterial;
        public virtual Material material { get => m_Material != null ? m_Material : defaultMaterial; set { m_Material = value; SetMaterialDirty(); } }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>(true);

        public virtual void SetAllDirty() { SetLayoutDirty(); SetVerticesDirty(); SetMaterialDirty(); }
        /// <summary>
        /// Unity returns early when the graphic is not IsActive(). This stub skips only a destroyed
        /// graphic, so a disabled or inactive graphic is still queued for a rebuild.
        /// </summary>
        public virtual void SetVerticesDirty() { if (!destroyed) EngineHost.MarkDirty(this); }
        /// <summary>
        /// Unity queues material and layout rebuilds here. In this stub both methods do nothing, so
        /// SetAllDirty only results in the vertex rebuild.
        /// </summary>
        public virtual void SetMaterialDirty() { }
        public virtual void SetLayoutDirty() { }

        protected override void OnEnable() => SetAllDirty();
        protected override void OnRectTransformDimensionsChange() => SetVerticesDirty();

        /// <summary>
        /// Unity snaps this rect to pixels when the canvas is pixel perfect. This stub always
        /// returns the RectTransform's rect unchanged.
        /// </summary>
        public Rect GetPixelAdjustedRect() => rectTransform != null ? rectTransform.rect : default;

        internal void Rebuild()
        {
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            // Unity calls ModifyMesh on every IMeshModifier and leaves the enabled check to each
            // effect. This stub skips any modifier whose Behaviour is not active and enabled.
            foreach (var m in GetComponents<IMeshModifier>())
                if (!(m is Behaviour b) || b.isActiveAndEnabled) m.ModifyMesh(vh);
            PopulatedMesh = vh;
        }

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = GetPixelAdjustedRect();
            AddQuad(vh, r.min, r.max, color, Vector2.zero, Vector2.one);
        }

        protected static void AddQuad(VertexHelper vh, Vector2 min, Vector2 max, Color32 c, Vector2 uvMin, Vector2 uvMax)
        {
            var start = vh.currentVertCount;
            vh.AddVert(new Vector3(min.x, min.y), c, new Vector4(uvMin.x, uvMin.y));
            vh.AddVert(new Vector3(min.x, max.y), c, new Vector4(uvMin.x, uvMax.y));
            vh.AddVert(new Vector3(max.x, max.y), c, new Vector4(uvMax.x, uvMax.y));
            vh.AddVert(new Vector3(max.x, min.y), c, new Vector4(uvMax.x, uvMin.y));
            vh.AddTriangle(start, start + 1, start + 2);
            vh.AddTriangle(start + 2, start + 3, start);
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private Type m_Type;
        public Sprite sprite { get => m_Sprite; set { if (ReferenceEquals(m_Sprite, value)) return; m_Sprite = value; SetAllDirty(); } }
        public Type type { get => m_Type; set { m_Type = value; SetVerticesDirty(); } }
        /// <summary>
        /// Unlike Unity, setting fillCenter or pixelsPerUnitMultiplier here does not mark the
        /// vertices dirty, so the change appears only after some other call triggers a rebuild.
        /// </summary>
        public bool fillCenter { get; set; } = true;
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public override Texture mainTexture => m_Sprite != null ? m_Sprite.texture : base.mainTexture;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            if (m_Sprite == null) { base.OnPopulateMesh(vh); return; }
            vh.Clear();
            var r = GetPixelAdjustedRect();
            var sr = m_Sprite.rect;
            float tw = m_Sprite.texture.width, th = m_Sprite.texture.height;
            var border = m_Sprite.border;
            // Tiled and Filled images, and Sliced images without a border, are drawn here as one
            // stretched quad. Unity builds dedicated tiled and filled meshes for those types.
            if (m_Type != Type.Sliced || border == Vector4.zero)
            {
                AddQuad(vh, r.min, r.max, color, new Vector2(sr.xMin / tw, sr.yMin / th), new Vector2(sr.xMax / tw, sr.yMax / th));
                return;
            }
            // Nine-slice: corners keep their size (scaled down if the rect is too small), edges and centre stretch.
            var b = border / (m_Sprite.pixelsPerUnit / 100f * pixelsPerUnitMultiplier);
            var sx = b.x + b.z > r.width && b.x + b.z > 0 ? r.width / (b.x + b.z) : 1f;
            var sy = b.y + b.w > r.height && b.y + b.w > 0 ? r.height / (b.y + b.w) : 1f;
            float[] xs = { r.xMin, r.xMin + b.x * sx, r.xMax - b.z * sx, r.xMax };
            float[] ys = { r.yMin, r.yMin + b.y * sy, r.yMax - b.w * sy, r.yMax };
            float[] us = { sr.xMin / tw, (sr.xMin + border.x) / tw, (sr.xMax - border.z) / tw, sr.xMax / tw };
            float[] vs = { sr.yMin / th, (sr.yMin + border.y) / th, (sr.yMax - border.w) / th, sr.yMax / th };
            for (var i = 0; i < 3; i++)
                for (var j = 0; j < 3; j++)
                {
                    if (!fillCenter && i == 1 && j == 1) continue;
                    // Cells with zero or negative width or height are dropped here. Unity adds all
                    // nine sliced cells (except a skipped centre) without checking their size.
                    if (xs[i + 1] - xs[i] <= 0f || ys[j + 1] - ys[j] <= 0f) continue;
                    AddQuad(vh, new Vector2(xs[i], ys[j]), new Vector2(xs[i + 1], ys[j + 1]), color, new Vector2(us[i], vs[j]), new Vector2(us[i + 1], vs[j + 1]));
                }
        }
    }

    public abstract class BaseMeshEffect : UIBehaviour, IMeshModifier
    {
        public Graphic graphic => GetComponent<Graphic>();
        protected override void OnEnable() => graphic?.SetVerticesDirty();
        protected override void OnDisable() { if (graphic != null && !graphic.destroyed) graphic.SetVerticesDirty(); }
        public abstract void ModifyMesh(VertexHelper vh);
    }

    public class Shadow : BaseMeshEffect
    {
        [SerializeField] private Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        [SerializeField] private Vector2 m_EffectDistance = new Vector2(1f, -1f);
        public Color effectColor { get => m_EffectColor; set { m_EffectColor = value; graphic?.SetVerticesDirty(); } }
        /// <summary>
        /// Unity clamps each component of the distance to plus or minus 600. This stub stores any
        /// value. Setting useGraphicAlpha here also does not mark the graphic dirty, unlike Unity.
        /// </summary>
        public Vector2 effectDistance { get => m_EffectDistance; set { m_EffectDistance = value; graphic?.SetVerticesDirty(); } }
        public bool useGraphicAlpha { get; set; } = true;

        public override void ModifyMesh(VertexHelper vh) => ApplyCopies(vh, new[] { m_EffectDistance });

        // Puts a tinted copy of the mesh at each offset, under the original.
        protected void ApplyCopies(VertexHelper vh, Vector2[] offsets)
        {
            if (!IsActive()) return;
            var verts = vh.Vertices.ToList();
            var indices = vh.Indices.ToList();
            vh.Clear();
            foreach (var o in offsets)
            {
                var start = vh.currentVertCount;
                foreach (var v in verts)
                {
                    var c = v;
                    c.position += new Vector3(o.x, o.y);
                    Color32 tint = m_EffectColor;
                    if (useGraphicAlpha) tint.a = (byte)(tint.a * v.color.a / 255);
                    c.color = tint;
                    vh.AddVert(c);
                }
                foreach (var i in indices) vh.Indices.Add(start + i);
            }
            var top = vh.currentVertCount;
            vh.Vertices.AddRange(verts);
            foreach (var i in indices) vh.Indices.Add(top + i);
        }
    }

    public class Outline : Shadow
    {
        public override void ModifyMesh(VertexHelper vh)
        {
            var d = effectDistance;
            ApplyCopies(vh, new[] { new Vector2(d.x, d.y), new Vector2(d.x, -d.y), new Vector2(-d.x, d.y), new Vector2(-d.x, -d.y) });
        }
    }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
        public int layoutPriority { get; set; } = 1;
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        [SerializeField] private RectOffset m_Padding = new RectOffset();
        public RectOffset padding { get => m_Padding; set => m_Padding = value; }
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childScaleWidth { get; set; }
        public bool childScaleHeight { get; set; }
        public bool reverseArrangement { get; set; }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }
}
