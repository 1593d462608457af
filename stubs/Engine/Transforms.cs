// Stand-in for the engine's Transform and RectTransform: the hierarchy (parents, children, sibling order,
// Find by path), local and world position, rotation and scale, and rect layout from anchors, pivot and
// sizeDelta, sending OnRectTransformDimensionsChange when a rect's size changes.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 localPos;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        public virtual Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? _localRotation : parentT.rotation * _localRotation;
            set => _localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 lossyScale => parentT == null ? _localScale : Vector3.Scale(parentT.lossyScale, _localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition + _localRotation * Vector3.Scale(_localScale, p);
            return parentT == null ? local : parentT.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var inParent = parentT == null ? p : parentT.InverseTransformPoint(p);
            var v = Quaternion.Inverse(_localRotation) * (inParent - localPosition);
            return new Vector3(Div(v.x, _localScale.x), Div(v.y, _localScale.y), Div(v.z, _localScale.z));
        }
        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (destroyed) return;
            for (var t = p; t != null; t = t.parentT)
                if (t == this) { Debug.LogError("Can't make a transform a child of itself or its children."); return; }
            var wasActive = gameObject.activeInHierarchy;
            var oldSize = this is RectTransform r ? r.rect.size : Vector2.zero;
            SetParentSilently(p, worldPositionStays);
            if (gameObject.activeInHierarchy != wasActive) Activation.Changed(gameObject, !wasActive);
            (this as RectTransform)?.AfterResize(oldSize);
        }

        internal void SetParentSilently(Transform p, bool worldPositionStays)
        {
            if (p is object && p.destroyed) p = null;
            Vector3 pos = position, scale = lossyScale;
            var rot = rotation;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            rotation = rot;
            var ps = p == null ? Vector3.one : p.lossyScale;
            _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            position = pos;
        }

        /// <summary>
        /// A transform without a parent reports index 0 and SetSiblingIndex leaves it unchanged,
        /// unlike Unity, where root transforms hold and change an order among the scene's roots.
        /// </summary>
        public int GetSiblingIndex() => parentT?.children.IndexOf(this) ?? 0;
        public void SetSiblingIndex(int index)
        {
            if (parentT == null) return;
            var list = parentT.children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        internal virtual void CopyLocalTo(Transform dst)
        {
            dst.localPos = localPos;
            dst._localRotation = _localRotation;
            dst._localScale = _localScale;
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f), _anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 _anchoredPosition, _sizeDelta = new Vector2(100f, 100f), _pivot = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get => _anchorMin; set => Resize(() => _anchorMin = value); }
        public Vector2 anchorMax { get => _anchorMax; set => Resize(() => _anchorMax = value); }
        public Vector2 sizeDelta { get => _sizeDelta; set => Resize(() => _sizeDelta = value); }
        public Vector2 pivot { get => _pivot; set => _pivot = value; }
        public Vector2 anchoredPosition { get => _anchoredPosition; set => _anchoredPosition = value; }

        public Vector2 offsetMin
        {
            get => _anchoredPosition - Vector2.Scale(_sizeDelta, _pivot);
            set => Resize(() =>
            {
                var d = value - offsetMin;
                _sizeDelta -= d;
                _anchoredPosition += Vector2.Scale(d, Vector2.one - _pivot);
            });
        }
        public Vector2 offsetMax
        {
            get => _anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - _pivot);
            set => Resize(() =>
            {
                var d = value - offsetMax;
                _sizeDelta += d;
                _anchoredPosition += Vector2.Scale(d, _pivot);
            });
        }

        private Vector2 ParentSize => parentT is RectTransform p ? p.rect.size : Vector2.zero;

        public Rect rect
        {
            get
            {
                var size = _sizeDelta + Vector2.Scale(ParentSize, _anchorMax - _anchorMin);
                return new Rect(-Vector2.Scale(_pivot, size), size);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var i = (int)axis;
            Resize(() => { var d = _sizeDelta; d[i] = size - ParentSize[i] * (_anchorMax[i] - _anchorMin[i]); _sizeDelta = d; });
        }

        // The pivot's place in the parent's rect, from the anchors.
        private Vector2 AnchorReference()
        {
            if (!(parentT is RectTransform p)) return Vector2.zero;
            var r = p.rect;
            var a = _anchorMin + Vector2.Scale(_anchorMax - _anchorMin, _pivot);
            return r.position + Vector2.Scale(r.size, a);
        }

        public override Vector3 localPosition
        {
            get { var p = AnchorReference() + _anchoredPosition; return new Vector3(p.x, p.y, localPos.z); }
            set { localPos.z = value.z; _anchoredPosition = (Vector2)value - AnchorReference(); }
        }

        private void Resize(System.Action change)
        {
            var old = rect.size;
            change();
            AfterResize(old);
        }

        internal void AfterResize(Vector2 oldSize)
        {
            var now = rect.size;
            if (destroyed || oldSize == now) return;
            if (gameObject != null && gameObject.activeInHierarchy)
                foreach (var c in gameObject.components.ToArray())
                    if (c is MonoBehaviour && !c.destroyed) Messages.Send(c, "OnRectTransformDimensionsChange");
            foreach (var child in children.ToArray())
                if (child is RectTransform rc) rc.AfterResize(rc._sizeDelta + Vector2.Scale(oldSize, rc._anchorMax - rc._anchorMin));
        }

        internal override void CopyLocalTo(Transform dst)
        {
            base.CopyLocalTo(dst);
            if (!(dst is RectTransform r)) return;
            r._anchorMin = _anchorMin; r._anchorMax = _anchorMax; r._anchoredPosition = _anchoredPosition;
            r._sizeDelta = _sizeDelta; r._pivot = _pivot;
        }
    }

    public static class RectTransformUtility
    {
        // The point relative to the rect's world position; the camera is not needed by the stand-in's flat UI.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            // Only the rect's world position is subtracted, so the rect's rotation and scale are
            // ignored and false comes only from a null rect, unlike Unity, which projects the
            // point through the camera onto the rect's plane and converts it into local space.
            localPoint = screenPoint - (Vector2)rect.position;
            return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam = null) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local) && rect.rect.Contains(local);
    }
}
