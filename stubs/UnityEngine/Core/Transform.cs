// Stand-in for UnityEngine's Transform and RectTransform (Unity engine): real hierarchy and transform math, no rendering.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Vector3 lp;
        internal Quaternion lr = Quaternion.identity;
        internal Vector3 ls = Vector3.one;
        internal Vector3? eulerHint;
        internal Transform par;
        internal List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set { lr = value.normalized; eulerHint = null; } }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 localEulerAngles { get => eulerHint ?? lr.eulerAngles; set { lr = Quaternion.Euler(value); eulerHint = value; } }
        public Vector3 position
        {
            get => par == null ? lp : par.TransformPoint(lp);
            set => lp = par == null ? value : par.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => par == null ? lr : par.rotation * lr;
            set => localRotation = par == null ? value : Quaternion.Inverse(par.rotation) * value;
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        /// <summary>
        /// Multiplies scales axis by axis and ignores rotation, whereas Unity's lossyScale comes
        /// from the world matrix, so the two differ under a rotated parent with non-uniform scale;
        /// SetParent reuses this value to keep world scale.
        /// </summary>
        public Vector3 lossyScale => par == null ? ls : Vector3.Scale(par.lossyScale, ls);

        public Vector3 TransformPoint(Vector3 p) { var v = lp + lr * Vector3.Scale(ls, p); return par == null ? v : par.TransformPoint(v); }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var v = Quaternion.Inverse(lr) * ((par == null ? p : par.InverseTransformPoint(p)) - lp);
            return new Vector3(Div(v.x, ls.x), Div(v.y, ls.y), Div(v.z, ls.z));
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Transform parent { get => par; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays) => SetParent(p, worldPositionStays, true);
        internal void SetParent(Transform p, bool worldPositionStays, bool notify)
        {
            if (p == par) return;
            for (var t = p; t != null; t = t.par) if (t == this) { Debug.LogError("Cannot parent a transform to itself or its children."); return; }
            bool was = go.activeInHierarchy;
            var wp = position; var wr = rotation; var wsc = lossyScale;
            par?.children.Remove(this);
            par = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                if (p != null) { var s = p.lossyScale; ls = new Vector3(Div(wsc.x, s.x), Div(wsc.y, s.y), Div(wsc.z, s.z)); } else ls = wsc;
            }
            if (!notify) return;
            bool now = go.activeInHierarchy;
            if (!was && now) Engine.Activate(go); else if (was && !now) Engine.Deactivate(go);
        }

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (var c in t.children) if (c.go.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        // Sibling order among a parent's children (the project orders no root objects).
        public int GetSiblingIndex() => par == null ? 0 : par.children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            // A root transform keeps no order here, so the call does nothing, while Unity reorders
            // root objects within the scene.
            if (par == null) return;
            var s = par.children;
            s.Remove(this);
            s.Insert(index < 0 ? 0 : index > s.Count ? s.Count : index, this);
        }

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        internal Transform CloneFor(GameObject owner)
        {
            var t = (Transform)MemberwiseClone();
            t.NewId();
            t.go = owner; t.par = null; t.children = new List<Transform>();
            return t;
        }
        internal RectTransform ToRect()
        {
            var r = new RectTransform { lp = lp, lr = lr, ls = ls, eulerHint = eulerHint, par = par, go = go };
            if (par != null) par.children[par.children.IndexOf(this)] = r;
            r.children = children;
            foreach (var c in children) c.par = r;
            go.components[go.components.IndexOf(this)] = r;
            go.tr = r;
            destroyed = true;
            return r;
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }
        Vector2 _anchorMin = new Vector2(0.5f, 0.5f), _anchorMax = new Vector2(0.5f, 0.5f), _pivot = new Vector2(0.5f, 0.5f), _sizeDelta = new Vector2(100f, 100f);

        public Vector2 anchorMin { get => _anchorMin; set => _anchorMin = value; }
        public Vector2 anchorMax { get => _anchorMax; set => _anchorMax = value; }
        public Vector2 pivot { get => _pivot; set => _pivot = value; }
        public Vector2 sizeDelta { get => _sizeDelta; set => _sizeDelta = value; }
        Vector2 ParentSize => par is RectTransform p ? p.rect.size : new Vector2(Screen.width, Screen.height);
        public Rect rect
        {
            get
            {
                var ps = ParentSize;
                var size = _sizeDelta + Vector2.Scale(ps, _anchorMax - _anchorMin);
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var ps = ParentSize;
            int i = (int)axis;
            var s = _sizeDelta;
            if (i == 0) s.x = size - ps.x * (_anchorMax.x - _anchorMin.x); else s.y = size - ps.y * (_anchorMax.y - _anchorMin.y);
            _sizeDelta = s;
        }
    }
}
