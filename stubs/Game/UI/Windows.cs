// Stand-in for the game's window manager and windows: custom windows are registered by
// identifier; showing one creates (once) a Window object holding a UIPanel that runs the
// window's builder, closing hides it and drops its controls.
using System;
using System.Collections.Generic;
using System.Linq;
using UI.Builder;
using UnityEngine;

namespace UI.Windows
{
    public struct WindowConfig
    {
        public Vector2Int DefaultSize, MinimumSize;
        public Window.Position Position;
        public bool IsResizable;

        public static WindowConfig Resizable(Vector2Int defaultSize, Vector2Int minimumSize, Window.Position position) =>
            new WindowConfig { DefaultSize = defaultSize, MinimumSize = minimumSize, Position = position, IsResizable = true };
    }

    public class CustomWindowDefinition
    {
        public string Identifier;
        public string Title;
        public WindowConfig Config;
        public Action<UIPanelBuilder> BuilderAction;
    }

    public class Window : MonoBehaviour
    {
        public enum Position { Center, Upper }

        public string Identifier, Title;
        public UIPanel Panel;

        public bool IsShown => this != null && gameObject.activeInHierarchy;

        public void Show()
        {
            if (gameObject.activeSelf) return;
            gameObject.SetActive(true);
            if (Panel != null) Panel.Rebuild();
        }

        public void Hide()
        {
            if (!gameObject.activeSelf) return;
            gameObject.SetActive(false);
            if (Panel != null) Panel.Clear();
        }
    }

    public class WindowManager : MonoBehaviour
    {
        static WindowManager _shared;
        public static WindowManager Shared => _shared != null ? _shared : null;

        readonly Dictionary<string, CustomWindowDefinition> _definitions = new Dictionary<string, CustomWindowDefinition>();
        readonly Dictionary<string, Window> _windows = new Dictionary<string, Window>();

        public IReadOnlyList<string> RegisteredIdentifiers => _definitions.Keys.ToList();

        void Awake() => _shared = this;
        void OnDestroy() { if (_shared == this) _shared = null; }

        // Registering an identifier again replaces its definition; an open window rebuilds with it.
        public void RegisterCustomWindow(CustomWindowDefinition definition)
        {
            if (string.IsNullOrEmpty(definition?.Identifier)) throw new ArgumentException("Window definition needs an identifier");
            _definitions[definition.Identifier] = definition;
            if (_windows.TryGetValue(definition.Identifier, out var window) && window != null)
            {
                window.Title = definition.Title;
                window.Panel.SetBuilder(definition.BuilderAction);
                if (window.IsShown) window.Panel.Rebuild();
            }
        }

        public bool TryGetWindow(string identifier, out Window window)
        {
            if (identifier != null && _windows.TryGetValue(identifier, out window) && window != null) return true;
            window = null;
            return false;
        }

        public bool IsShown(string identifier) => TryGetWindow(identifier, out var w) && w.IsShown;

        public void ShowWindow(string identifier)
        {
            if (!TryGetWindow(identifier, out var window))
            {
                if (identifier == null || !_definitions.TryGetValue(identifier, out var def))
                    throw new KeyNotFoundException($"No window registered as '{identifier}'");
                window = CreateWindow(def);
            }
            window.Show();
        }

        public void CloseWindow(string identifier)
        {
            if (TryGetWindow(identifier, out var window)) window.Hide();
        }

        public void ToggleWindow(string identifier)
        {
            if (IsShown(identifier)) CloseWindow(identifier);
            else ShowWindow(identifier);
        }

        Window CreateWindow(CustomWindowDefinition def)
        {
            var go = new GameObject($"Window {def.Identifier}", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            var rt = (RectTransform)go.transform;
            rt.sizeDelta = new Vector2(def.Config.DefaultSize.x, def.Config.DefaultSize.y);
            var window = go.AddComponent<Window>();
            window.Identifier = def.Identifier;
            window.Title = def.Title;
            window.Panel = go.AddComponent<UIPanel>();
            window.Panel.SetBuilder(def.BuilderAction);
            go.SetActive(false);
            _windows[def.Identifier] = window;
            return window;
        }
    }
}
