// Stand-in for the game's radial context menu (buttons by quadrant, kept until Clear) and its
// toast messages (kept in the order presented).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UI.ContextMenu
{
    public enum ContextMenuQuadrant { General, Brakes }

    public enum SpriteName { Inspect, Select, Follow, Handbrake, Bleed, Anglecock }

    public class ContextMenuButton
    {
        public ContextMenuQuadrant Quadrant;
        public string Title;
        public SpriteName Sprite;
        public Action Action;

        public void Deconstruct(out ContextMenuQuadrant quadrant, out string title, out Action action)
        {
            quadrant = Quadrant; title = Title; action = Action;
        }
    }

    public class ContextMenu : MonoBehaviour
    {
        static ContextMenu _shared;
        public static ContextMenu Shared => _shared != null ? _shared : null;
        public static bool IsShown { get; private set; }

        public string Title { get; private set; }
        public readonly List<ContextMenuButton> Buttons = new List<ContextMenuButton>();

        void Awake() => _shared = this;
        void OnDestroy() { if (_shared == this) { _shared = null; IsShown = false; } }

        public void AddButton(ContextMenuQuadrant quadrant, string title, SpriteName sprite, Action action) =>
            Buttons.Add(new ContextMenuButton { Quadrant = quadrant, Title = title, Sprite = sprite, Action = action });

        public void Clear() => Buttons.Clear();

        public void Show(string title)
        {
            Title = title;
            IsShown = true;
        }

        public void Hide() => IsShown = false;

        // What choosing a button does: the menu closes, then the action runs.
        public void Click(string title)
        {
            var button = Buttons.FirstOrDefault(b => b.Title == title) ?? throw new InvalidOperationException($"No context menu button '{title}'");
            Hide();
            button.Action?.Invoke();
        }
    }
}

namespace UI.Common
{
    public enum ToastPosition { Bottom }

    public static class Toast
    {
        public static readonly List<string> Presented = new List<string>();
        public static ToastPosition LastPosition { get; private set; }

        public static void Present(string message, ToastPosition position = ToastPosition.Bottom)
        {
            Presented.Add(message);
            LastPosition = position;
        }
    }
}
