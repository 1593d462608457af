// Stand-in for the game's map: its window and drag area, the map builder with its top-down
// orthographic camera and one clickable marker per car, the map icon and the map toolbar, whose
// buttons are built by UIPanelBuilder and removed by disposing their handle.
using System;
using System.Collections.Generic;
using System.Linq;
using Helpers;
using Model;
using UI.Builder;
using UI.Windows;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UI.Map
{
    public enum MapToolbarSide { Left, Right }

    public static class MapToolbar
    {
        sealed class Entry : IDisposable
        {
            public MapToolbarSide Side;
            public int Order;
            public UIPanel Panel;
            public void Dispose()
            {
                if (Panel != null) Object.Destroy(Panel.gameObject);
                Panel = null;
                Entries.Remove(this);
            }
        }

        static readonly List<Entry> Entries = new List<Entry>();
        static GameObject _root;

        public static IDisposable Add(MapToolbarSide side, int order, Action<UIPanelBuilder> build)
        {
            Entries.RemoveAll(e => e.Panel == null);
            if (_root == null) _root = new GameObject("Map Toolbar", typeof(RectTransform));
            var entry = new Entry { Side = side, Order = order };
            Entries.Add(entry);
            entry.Panel = UIPanel.Create(_root.transform, $"{side} {order}", build);
            return entry;
        }

        // Left side then right, each by order.
        public static IReadOnlyList<UIControl> Buttons =>
            Entries.Where(e => e.Panel != null).OrderBy(e => e.Side).ThenBy(e => e.Order)
                .SelectMany(e => UIControl.All(e.Panel.gameObject)).ToList();
    }

    public class MapIcon : MonoBehaviour { }

    public class TrainMarkerData : MonoBehaviour
    {
        public Car Car;
    }

    public class MapDrag : MonoBehaviour
    {
        // Set as pointer enter/exit would: when the mouse crosses the rect's edge.
        public bool _pointerOver;
        bool _wasInside;

        RectTransform Rt => transform as RectTransform;

        bool MouseInside() => Rt != null && RectTransformUtility.RectangleContainsScreenPoint(Rt, Input.mousePosition, null);

        void OnEnable() { _wasInside = MouseInside(); _pointerOver = _wasInside; }
        void OnDisable() { _pointerOver = false; _wasInside = false; }

        void Update()
        {
            var inside = MouseInside();
            if (inside != _wasInside) _pointerOver = inside;
            _wasInside = inside;
        }

        // 0..1 across the rect, from the mouse position.
        public Vector2 NormalizedMousePosition()
        {
            var rt = Rt;
            if (rt == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, Input.mousePosition, null, out var local)) return Vector2.zero;
            var r = rt.rect;
            return new Vector2(r.width > 0 ? (local.x - r.xMin) / r.width : 0f, r.height > 0 ? (local.y - r.yMin) / r.height : 0f);
        }

        void OnRectTransformDimensionsChange()
        {
            var cam = MapBuilder.Shared != null ? MapBuilder.Shared.mapCamera : null;
            var r = Rt.rect;
            if (cam != null && r.height > 0) cam.aspect = r.width / r.height;
        }
    }

    public class MapWindow : MonoBehaviour
    {
        public static readonly Vector2 DefaultSize = new Vector2(1920, 1080);

        static MapWindow _instance;
        public static MapWindow instance => _instance != null ? _instance : null;

        public Window _window;
        public MapDrag mapDrag;

        // Builds its window (hidden), the drag area filling it, and a map builder if there is none.
        void Awake()
        {
            _instance = this;
            bool created = _window == null;
            if (created)
            {
                var go = new GameObject("Map Window", typeof(RectTransform));
                go.transform.SetParent(transform, false);
                var rt = (RectTransform)go.transform;
                rt.anchorMin = rt.anchorMax = rt.pivot = Vector2.zero;
                rt.sizeDelta = DefaultSize;
                _window = go.AddComponent<Window>();
                _window.Identifier = "map";
                _window.Title = "Map";
            }
            if (MapBuilder.Shared == null) new GameObject("Map Builder").AddComponent<MapBuilder>();
            if (mapDrag == null)
            {
                var go = new GameObject("Map Drag", typeof(RectTransform));
                go.transform.SetParent(_window.transform, false);
                var rt = (RectTransform)go.transform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.pivot = Vector2.zero;
                rt.sizeDelta = Vector2.zero;
                mapDrag = go.AddComponent<MapDrag>();
                var r = rt.rect;
                var cam = MapBuilder.Shared.mapCamera;
                if (cam != null && r.height > 0) cam.aspect = r.width / r.height;
            }
            if (created) _window.gameObject.SetActive(false);
        }

        void OnDestroy() { if (_instance == this) _instance = null; }

        public void Show() => _window.Show();

        // Casts the map camera's ray through the viewport point onto the ground (world y = 0).
        public bool TryGetGamePointForViewportNormalizedPoint(Vector2 viewportNormalizedPoint, ref Vector3 gamePoint)
        {
            var cam = MapBuilder.Shared != null ? MapBuilder.Shared.mapCamera : null;
            if (cam == null) return false;
            var ray = cam.ViewportPointToRay(new Vector3(viewportNormalizedPoint.x, viewportNormalizedPoint.y, 0f));
            if (Mathf.Abs(ray.direction.y) < 1e-6f) return false;
            var t = -ray.origin.y / ray.direction.y;
            if (t < 0f) return false;
            gamePoint = WorldTransformer.WorldToGame(ray.origin + ray.direction * t);
            return true;
        }
    }

    public class MapBuilder : MonoBehaviour
    {
        static MapBuilder _shared;
        public static MapBuilder Shared => _shared != null ? _shared : null;

        public Camera mapCamera;
        public int RefreshSegmentColorsCount { get; private set; }

        readonly Dictionary<Car, TrainMarkerData> _markers = new Dictionary<Car, TrainMarkerData>();
        Transform _markerRoot;

        void Awake()
        {
            _shared = this;
            if (mapCamera == null)
            {
                var go = new GameObject("Map Camera");
                go.transform.SetParent(transform, false);
                go.transform.position = new Vector3(0f, 5000f, 0f);
                go.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
                mapCamera = go.AddComponent<Camera>();
                mapCamera.orthographic = true;
                mapCamera.orthographicSize = 1000f;
                mapCamera.farClipPlane = 10000f;
            }
            _markerRoot = new GameObject("Train Markers").transform;
            _markerRoot.SetParent(transform, false);
        }

        void OnDestroy() { if (_shared == this) _shared = null; }

        public void RefreshSegmentColors() => RefreshSegmentColorsCount++;

        void Update() => UpdateMarkers();

        // One marker per car at the car's world position, with a box the size of the car's own.
        void UpdateMarkers()
        {
            var cars = TrainController.Shared != null ? TrainController.Shared.Cars.Where(c => c != null).ToList() : new List<Car>();
            foreach (var gone in _markers.Keys.Where(c => c == null || !cars.Contains(c)).ToList())
            {
                if (_markers[gone] != null) Destroy(_markers[gone].gameObject);
                _markers.Remove(gone);
            }
            foreach (var car in cars)
            {
                if (!_markers.TryGetValue(car, out var marker) || marker == null)
                {
                    var go = new GameObject($"Marker {car.id}");
                    go.transform.SetParent(_markerRoot, false);
                    go.layer = Layers.Map;
                    marker = go.AddComponent<TrainMarkerData>();
                    marker.Car = car;
                    go.AddComponent<BoxCollider>();
                    _markers[car] = marker;
                }
                marker.transform.position = car.transform.position;
                var carBox = car.GetComponent<BoxCollider>();
                var box = marker.GetComponent<BoxCollider>();
                box.size = carBox != null ? carBox.size : new Vector3(10f, 4f, 10f);
            }
        }
    }
}
