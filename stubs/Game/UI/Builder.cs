// Stand-in for the game's UI panel builder: each Add… call leaves a child object holding a
// UIControl that keeps the control's label, value and callbacks, so a host or test can find a
// control by its label and use it. A panel rebuilds (old controls destroyed, builder run again)
// in the frame after SetNeedsRebuild.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace UI.Builder
{
    public class UIPanel : MonoBehaviour
    {
        Action<UIPanelBuilder> _build;
        bool _dirty;
        public int BuildCount { get; private set; }

        public static UIPanel Create(Transform parent, string name, Action<UIPanelBuilder> build, bool buildNow = true)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var panel = go.AddComponent<UIPanel>();
            panel._build = build;
            if (buildNow) panel.Rebuild();
            return panel;
        }

        public void SetBuilder(Action<UIPanelBuilder> build) => _build = build;
        public void SetNeedsRebuild() => _dirty = true;
        public bool NeedsRebuild => _dirty;

        void LateUpdate() { if (_dirty) Rebuild(); }

        public void Rebuild()
        {
            _dirty = false;
            Clear();
            BuildCount++;
            _build?.Invoke(new UIPanelBuilder(this, (RectTransform)transform, 150f));
        }

        public void Clear()
        {
            for (int i = transform.childCount - 1; i >= 0; i--) Object.Destroy(transform.GetChild(i).gameObject);
        }
    }

    // Prefabs the builder instantiates. The dropdown's template holds Viewport/Content/Item with
    // "Item Checkmark" and "Item Label", as the mod's dropdown extension expects.
    public class UIBuilderAssets
    {
        public TMP_Dropdown dropdownControl;

        static UIBuilderAssets _shared;
        internal static UIBuilderAssets Shared =>
            _shared != null && _shared.dropdownControl != null ? _shared : (_shared = new UIBuilderAssets { dropdownControl = MakeDropdownPrefab() });

        static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        static TMP_Dropdown MakeDropdownPrefab()
        {
            var holder = new GameObject("[UI Builder Assets]");
            holder.SetActive(false);
            var go = Child(holder, "Dropdown");
            go.AddComponent<Image>();
            var caption = Child(go, "Label").AddComponent<TextMeshProUGUI>();
            var template = Child(go, "Template");
            var item = Child(Child(Child(template, "Viewport"), "Content"), "Item");
            Child(item, "Item Checkmark").AddComponent<Image>();
            var itemLabel = Child(item, "Item Label").AddComponent<TextMeshProUGUI>();
            template.SetActive(false);
            var dropdown = go.AddComponent<TMP_Dropdown>();
            dropdown.template = (RectTransform)template.transform;
            dropdown.captionText = caption;
            dropdown.itemText = itemLabel;
            return dropdown;
        }
    }

    public class UISegmentedControlBuilder
    {
        readonly Transform _parent;
        readonly bool _interactable;
        internal UISegmentedControlBuilder(Transform parent, bool interactable) { _parent = parent; _interactable = interactable; }

        public void AddSegment(string title, bool selected, Action action)
        {
            var c = UIPanelBuilder.NewControl(_parent, "Segment", title);
            c.Selected = selected;
            c.Interactable = _interactable;
            c.text = selected ? "selected" : "";
            c.onClick = action;
        }
    }

    public class UIPanelBuilder
    {
        readonly UIPanel _panel;
        readonly RectTransform _container;
        public readonly UIBuilderAssets _assets = UIBuilderAssets.Shared;
        public float FieldLabelWidth { get; set; }

        internal UIPanelBuilder(UIPanel panel, RectTransform container, float fieldLabelWidth)
        {
            _panel = panel;
            _container = container;
            FieldLabelWidth = fieldLabelWidth;
        }

        internal static UIControl NewControl(Transform parent, string kind, string label)
        {
            var go = new GameObject(label != null ? $"{kind} {label}" : kind, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var c = go.AddComponent<UIControl>();
            c.Kind = kind;
            c.Label = label;
            return c;
        }

        UIControl New(string kind, string label) => NewControl(_container, kind, label);
        static RectTransform Rt(Component c) => (RectTransform)c.transform;

        public void SetNeedsRebuild() { if (_panel != null) _panel.SetNeedsRebuild(); }

        public T InstantiateInContainer<T>(T prefab) where T : Component
        {
            var instance = Object.Instantiate(prefab, _container, false);
            if (!instance.gameObject.activeSelf) instance.gameObject.SetActive(true);
            if (instance is TMP_Dropdown dropdown && instance.GetComponent<UIControl>() == null)
            {
                var c = instance.gameObject.AddComponent<UIControl>();
                c.Kind = "Dropdown";
                c.dropdown = dropdown;
            }
            return instance;
        }

        RectTransform Nested(string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(_container, false);
            return (RectTransform)go.transform;
        }

        public RectTransform VScrollView(Action<UIPanelBuilder> build)
        {
            var root = Nested("Scroll View");
            var viewport = new GameObject("Viewport", typeof(RectTransform));
            viewport.transform.SetParent(root, false);
            var content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(viewport.transform, false);
            build?.Invoke(new UIPanelBuilder(_panel, (RectTransform)content.transform, FieldLabelWidth));
            return root;
        }

        public RectTransform HStack(Action<UIPanelBuilder> build)
        {
            var root = Nested("HStack");
            build?.Invoke(new UIPanelBuilder(_panel, root, FieldLabelWidth));
            return root;
        }

        public RectTransform AddTitle(string title, string subtitle)
        {
            var c = New("Title", title);
            c.text = subtitle;
            return Rt(c);
        }

        public RectTransform AddSection(string title) => Rt(New("Section", title));

        public RectTransform AddField(string label, string value)
        {
            var c = New("Field", label);
            c.text = value;
            return Rt(c);
        }

        // The control moves under the field, which forwards Click, SelectIndex, Drag… to it.
        public RectTransform AddField(string label, RectTransform control)
        {
            var c = New("Field", label);
            c.LabelWidth = FieldLabelWidth;
            if (control != null)
            {
                control.SetParent(c.transform, false);
                c.inner = control;
            }
            return Rt(c);
        }

        public RectTransform AddFieldToggle(string label, Func<bool> getter, Action<bool> setter, bool interactable = true)
        {
            var c = New("Toggle", label);
            c.LabelWidth = FieldLabelWidth;
            c.toggleGetter = getter;
            c.toggleSetter = setter;
            c.Interactable = interactable;
            return Rt(c);
        }

        public RectTransform AddDropdown(List<string> options, int selectedIndex, Action<int> onSelect)
        {
            var dropdown = InstantiateInContainer(_assets.dropdownControl);
            dropdown.ClearOptions();
            dropdown.AddOptions(options.Select(o => new TMP_Dropdown.OptionData(o)).ToList());
            dropdown.value = selectedIndex;
            dropdown.onValueChanged.AddListener(i => onSelect?.Invoke(i));
            return Rt(dropdown);
        }

        public RectTransform AddSlider(Func<float> value, Func<string> text, Action<float> onChange, float min = 0f, float max = 1f,
            bool wholeNumbers = false, Action<float> onRelease = null)
        {
            var c = New("Slider", null);
            c.textGetter = text;
            c.Min = min;
            c.Max = max;
            c.snap = v => { v = Mathf.Clamp(v, min, max); return wholeNumbers ? Mathf.Round(v) : v; };
            c.SliderValue = c.snap(value != null ? value() : min);
            c.onDrag = onChange;
            c.onRelease = onRelease;
            return Rt(c);
        }

        public RectTransform AddSliderQuantized(Func<float> value, Func<string> text, Action<float> onChange, float step, float min, float max,
            Action<float> onRelease = null)
        {
            var rt = AddSlider(value, text, onChange, min, max, false, onRelease);
            var c = rt.GetComponent<UIControl>();
            c.snap = v => step > 0f ? Mathf.Clamp(min + Mathf.Round((Mathf.Clamp(v, min, max) - min) / step) * step, min, max) : Mathf.Clamp(v, min, max);
            c.SliderValue = c.snap(c.SliderValue);
            return rt;
        }

        public RectTransform AddSegmentedControlCompact(Action<UISegmentedControlBuilder> build, bool interactable = true)
        {
            var c = New("SegmentedControl", null);
            c.Interactable = interactable;
            build?.Invoke(new UISegmentedControlBuilder(c.transform, interactable));
            c.textGetter = () => UIControl.All(c.gameObject).FirstOrDefault(s => s.Kind == "Segment" && s.Selected)?.Label;
            return Rt(c);
        }

        public RectTransform AddColorDropdown(string hex, Action<string> onPick)
        {
            var c = New("ColorPicker", null);
            c.picker = c.gameObject.AddComponent<DropdownColorPicker>();
            c.picker.Configure(hex, onPick);
            c.textGetter = () => c.picker != null ? c.picker.CurrentHex : null;
            return Rt(c);
        }

        public RectTransform AddButton(string title, Action action)
        {
            var c = New("Button", title);
            c.onClick = action;
            return Rt(c);
        }

        public RectTransform AddButtonCompact(string title, Action action)
        {
            var rt = AddButton(title, action);
            rt.GetComponent<UIControl>().Compact = true;
            return rt;
        }
    }

    public static class UIPanelBuilderTooltipExtensions
    {
        public static RectTransform Tooltip(this RectTransform control, string title, string message)
        {
            var c = control != null ? control.GetComponent<UIControl>() : null;
            if (c != null) { c.TooltipTitle = title; c.TooltipText = message; }
            return control;
        }
    }

    // What a builder call left behind. Host calls act as the player would on the control; a Field
    // passes them on to the first control inside it that can take them.
    public class UIControl : MonoBehaviour
    {
        public string Kind;
        public string Label;
        public string TooltipTitle, TooltipText;
        public bool Interactable = true;
        public bool Compact, Selected;
        public float LabelWidth;
        public float Min, Max, SliderValue;

        internal string text;
        internal Func<string> textGetter;
        internal Action onClick;
        internal Func<bool> toggleGetter;
        internal Action<bool> toggleSetter;
        internal TMP_Dropdown dropdown;
        internal Func<float, float> snap;
        internal Action<float> onDrag, onRelease;
        internal DropdownColorPicker picker;
        internal RectTransform inner;

        public string Text
        {
            get
            {
                if (textGetter != null) return textGetter();
                if (toggleGetter != null) return toggleGetter().ToString();
                if (dropdown != null) return dropdown.value >= 0 && dropdown.value < dropdown.options.Count ? dropdown.options[dropdown.value].text : null;
                if (text != null || inner == null) return text;
                return All(inner.gameObject).FirstOrDefault()?.Text;
            }
        }

        public bool IsOn => Target(c => c.toggleGetter != null, "toggle").toggleGetter();
        public int SelectedIndex => Target(c => c.dropdown != null, "dropdown").dropdown.value;
        public IReadOnlyList<string> Options => Target(c => c.dropdown != null, "dropdown").dropdown.options.Select(o => o.text).ToList();

        UIControl Target(Func<UIControl, bool> can, string what)
        {
            if (can(this)) return this;
            var found = inner != null ? All(inner.gameObject).FirstOrDefault(can) : null;
            return found ?? throw new InvalidOperationException($"{Kind} '{Label}' has no {what}");
        }

        UIControl Usable(Func<UIControl, bool> can, string what)
        {
            var t = Target(can, what);
            if (!t.Interactable || !Interactable) throw new InvalidOperationException($"{t.Kind} '{t.Label ?? Label}' is not interactable");
            return t;
        }

        // A button or segment runs its action; a toggle flips.
        public void Click()
        {
            var t = Usable(c => c.onClick != null || c.toggleSetter != null, "click action");
            if (t.onClick != null) t.onClick();
            else t.SetToggle(!t.toggleGetter());
        }

        // Like a toggle, the setter runs only when the value changes.
        public void SetToggle(bool value)
        {
            var t = Usable(c => c.toggleSetter != null, "toggle");
            if (t.toggleGetter != null && t.toggleGetter() == value) return;
            t.toggleSetter(value);
        }

        // Goes through the dropdown's value, so its onValueChanged listeners run.
        public void SelectIndex(int index) => Usable(c => c.dropdown != null, "dropdown").dropdown.value = index;

        public void Drag(float value)
        {
            var t = Usable(c => c.snap != null, "slider");
            value = t.snap(value);
            if (value == t.SliderValue) return;
            t.SliderValue = value;
            t.onDrag?.Invoke(value);
        }

        public void Release(float value)
        {
            var t = Usable(c => c.snap != null, "slider");
            t.Drag(value);
            t.onRelease?.Invoke(t.SliderValue);
        }

        public void PickColor(string hex) => Usable(c => c.picker != null, "colour picker").picker.Pick(hex);

        public static UIControl Find(GameObject root, string label) => All(root).FirstOrDefault(c => c.Label == label);

        // Active controls under root (root included), depth first in hierarchy order.
        public static List<UIControl> All(GameObject root)
        {
            var list = new List<UIControl>();
            void Walk(Transform t)
            {
                if (!t.gameObject.activeInHierarchy) return;
                var c = t.GetComponent<UIControl>();
                if (c != null && c.enabled) list.Add(c);
                for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i));
            }
            if (root != null) Walk(root.transform);
            return list;
        }
    }
}
