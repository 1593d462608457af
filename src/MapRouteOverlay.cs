/*
 * Shows the selected locomotive's Waypoint route on the map. A single controller created by Create
 * runs Update each frame: while the route preview setting is on and the map camera is active, it
 * rebuilds the route every half second from the planner's private route list, read by reflection,
 * sampling each leg along the track graph and trimming it at the train. The points are moved into
 * the overlay canvas's space and handed to a MapRouteLine, while a flag and name label mark the
 * last point. Each frame the line width, stripe scroll and flag scale follow the camera's zoom.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Game.Messages;
using Helpers;
using Model;
using Model.AI;
using Track;
using Track.Search;
using UnityEngine;
using TMPro;
using UI.Map;
using MapEnhancer.UMM;

namespace MapEnhancer;

/// <summary>
/// Draws the selected locomotive's Waypoint AI route on the map, with a flag and the
/// locomotive's name at the destination. The route root is a world-space canvas on the
/// Map layer, rotated 90 degrees about X; line points use (x, z, -y).
/// </summary>
public class MapRouteOverlay : MonoBehaviour
{
    public static readonly Color RouteColor = new(0.2f, 0.9f, 1f, 0.95f);

    private const float RefreshSeconds = 0.5f;   // route recompute cadence
    private const float SampleStep = 8f;          // point spacing along each leg
    private const float LineHeight = 50f;         // lift of the line above the track
    private const float FlagHeight = 70f;
    private const float WidthFraction = 0.02f;    // line width relative to the camera's orthographic size
    private const float FlagFraction = 0.07f;     // flag size relative to the camera's orthographic size
    private const float ScrollSpeed = 1.5f;
    private const float TrimSearchDistance = 400f;
    private const int FlagPixels = 64;

    /// <summary>
    /// Looked up once; if a field is absent the lookup yields null, GamePoints then returns null
    /// and the overlay stays hidden.
    /// </summary>
    private static readonly FieldInfo RouteField =
        typeof(AutoEngineerPlanner).GetField("_route", BindingFlags.NonPublic | BindingFlags.Instance);
    private static readonly FieldInfo StartField =
        typeof(AutoEngineerPlanner).GetField("_startStepIndex", BindingFlags.NonPublic | BindingFlags.Instance);

    private static Sprite _flagSprite;

    private GameObject _root;
    private MapRouteLine _line;
    private RectTransform _flag;
    private TMP_Text _label;
    private float _nextRefresh;
    private bool _visible;
    private bool _hasErrorLogged;

    public static MapRouteOverlay Instance { get; private set; }

    private static Sprite FlagSprite => _flagSprite ?? (_flagSprite = CreateFlag());

    /// <summary>
    /// Keeps a single instance; a call while one exists does nothing.
    /// </summary>
    public static void Create(Transform parent)
    {
        if (Instance != null)
        {
            return;
        }

        var controller = new GameObject("MapRouteOverlay_Controller");
        controller.transform.SetParent(parent, false);
        Instance = controller.AddComponent<MapRouteOverlay>();
    }

    public static void Destroy()
    {
        if (Instance != null)
        {
            if (Instance._root != null)
            {
                UnityEngine.Object.Destroy(Instance._root);
            }

            UnityEngine.Object.Destroy(Instance.gameObject);
            // Cleared at once because Object.Destroy only takes effect later in the frame;
            // OnDestroy clears Instance only if it still points to itself.
            Instance = null;
        }
    }

    private void OnDestroy()
    {
        if (_root != null)
        {
            UnityEngine.Object.Destroy(_root);
            _root = null;
        }

        if (Instance == this)
        {
            Instance = null;
        }
    }

    private void Update()
    {
        MapBuilder builder = MapBuilder.Shared;
        var camera = builder != null ? builder.mapCamera : null;
        // Anything other than an explicit true, including missing settings, hides the overlay.
        if (Loader.Settings?.ShowRoutePreview != true || camera == null || !camera.gameObject.activeInHierarchy)
        {
            Show(false);
            return;
        }

        try
        {
            // Unscaled time keeps the half-second refresh cadence running while the game is paused
            // or time-scaled.
            if (Time.unscaledTime >= _nextRefresh)
            {
                _nextRefresh = Time.unscaledTime + RefreshSeconds;
                Refresh();
            }

            if (!_visible || _root == null || _line == null || _flag == null)
            {
                return;
            }

            Vector3 worldPos = WorldTransformer.GameToWorld(Vector3.zero);
            // Rotating 90 degrees about X maps local (x, y, z) to world (x, -z, y) from the game
            // origin's world position, so points from Local land at their game x and z and at
            // height y + 50.
            _root.transform.SetPositionAndRotation(worldPos, Quaternion.Euler(90, 0, 0));
            var orthoSize = camera.orthographicSize;
            // Sizes tied to orthographic size stay constant on screen: at size 500 the line is 10
            // units wide and the flag scale is 500 × 0.07 / 64, about 0.55, so the 64-unit flag
            // stands about 35 units tall. The scroll offset grows 1.5 stripe periods per second.
            _line.Configure(orthoSize * WidthFraction, Time.unscaledTime * ScrollSpeed);
            _flag.localScale = Vector3.one * (orthoSize * FlagFraction / FlagPixels);
        }
        catch (Exception ex)
        {
            Show(false);
            if (!_hasErrorLogged)
            {
                // The flag is never reset, so only the first failure in the component's life is
                // logged; later ones just hide the overlay.
                _hasErrorLogged = true;
                Loader.Log($"[MapEnhancer] Error rendering route overlay: {ex.Message}");
            }
        }
    }

    private void Show(bool visible)
    {
        // Recorded even before the root exists; SetActive is only called when the state changes.
        _visible = visible;
        if (_root != null && _root.activeSelf != visible)
        {
            _root.SetActive(visible);
        }
    }

    private void Refresh()
    {
        BaseLocomotive locomotive = LocomotiveDispatchManager.GetSelectedLocomotive();
        List<Vector3> points = locomotive != null ? GamePoints(locomotive) : null;
        if (points == null || points.Count < 2)
        {
            Show(false);
            return;
        }

        // Must run before the points are handed over, since the line, flag and label exist only
        // afterwards.
        Build();
        for (var i = 0; i < points.Count; i++)
        {
            // Converted in place; the list from GamePoints is owned here and becomes the line's
            // point list.
            points[i] = Local(points[i], LineHeight);
        }

        if (_line != null)
        {
            _line.SetPoints(points);
        }

        if (_flag != null && points.Count > 0)
        {
            Vector3 destination = points[points.Count - 1];
            // Local -z is world up, so this lifts the flag 20 units above the line's end.
            _flag.localPosition = new Vector3(destination.x, destination.y, destination.z - 20f);
        }

        if (_label != null && locomotive != null)
        {
            _label.text = locomotive.DisplayName;
        }

        Show(true);
    }

    private void Build()
    {
        // Builds the canvas, line, flag and label only once; nothing rebuilds them while _root
        // exists.
        if (_root != null)
        {
            return;
        }

        _root = new GameObject("Map Enhancer Route", typeof(RectTransform));
        _root.layer = Layers.Map;
        _root.transform.SetParent(transform, false);
        var rootCanvas = _root.AddComponent<Canvas>();
        rootCanvas.renderMode = RenderMode.WorldSpace;
        // Render just behind the locomotive icons.
        MapIcon locomotivePrefab = TrainController.Shared != null
            ? TrainController.Shared.locomotiveMapIconPrefab
            : null;
        Canvas iconCanvas = locomotivePrefab != null ? locomotivePrefab.GetComponent<Canvas>() : null;
        if (iconCanvas != null)
        {
            rootCanvas.sortingLayerID = iconCanvas.sortingLayerID;
            // One sorting order below the locomotive icon canvas draws the route under the icons;
            // without the prefab the canvas keeps default sorting.
            rootCanvas.sortingOrder = iconCanvas.sortingOrder - 1;
        }

        var lineObject = new GameObject("Line", typeof(RectTransform))
        {
            layer = Layers.Map,
        };
        lineObject.transform.SetParent(_root.transform, false);
        _line = lineObject.AddComponent<MapRouteLine>();
        _line.color = RouteColor;
        _line.raycastTarget = false;

        var flagObject = new GameObject("Flag", typeof(RectTransform))
        {
            layer = Layers.Map,
        };
        _flag = flagObject.transform as RectTransform;
        _flag.SetParent(_root.transform, false);
        // x = 0.125 of 64 is texel 8, the middle of the pole drawn by CreateFlag, so the pole's
        // foot stands on the destination.
        _flag.pivot = new Vector2(0.125f, 0f);
        _flag.sizeDelta = new Vector2(FlagPixels, FlagPixels);
        var image = flagObject.AddComponent<UnityEngine.UI.Image>();
        image.sprite = FlagSprite;
        image.color = RouteColor;
        image.raycastTarget = false;

        // Locomotive name beside the flag, in the locomotive icon's font.
        var labelObject = new GameObject("Label", typeof(RectTransform))
        {
            layer = Layers.Map,
        };
        RectTransform labelRect = labelObject.transform as RectTransform;
        // As a child of the flag it scales with it; anchored at the flag's top-right with a
        // top-left pivot, the text starts 4 units right of the pennant and hangs downward.
        labelRect.SetParent(_flag, false);
        labelRect.anchorMin = new Vector2(1f, 1f);
        labelRect.anchorMax = new Vector2(1f, 1f);
        labelRect.pivot = new Vector2(0f, 1f);
        labelRect.anchoredPosition = new Vector2(4f, 0f);
        labelRect.sizeDelta = new Vector2(TrimSearchDistance, 40f);
        var text = labelObject.AddComponent<TextMeshProUGUI>();
        TMP_Text labelTemplate = locomotivePrefab != null
            ? locomotivePrefab.GetComponentInChildren<TMP_Text>(true)
            : null;
        // Uses the locomotive icon's font and material when found, otherwise TextMeshPro's default
        // font.
        if (labelTemplate != null && labelTemplate.font != null)
        {
            text.font = labelTemplate.font;
            text.fontSharedMaterial = labelTemplate.fontSharedMaterial;
        }

        text.fontSize = 28f;
        text.fontStyle = FontStyles.Bold;
        text.color = RouteColor;
        text.alignment = TextAlignmentOptions.Left;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.raycastTarget = false;
        _label = text;

    }

    private static Vector3 Local(Vector3 gamePosition, float height)
    {
        // Game height plus the lift becomes negative local z, which the root's rotation turns back
        // into world height.
        return new Vector3(gamePosition.x, gamePosition.z, -(gamePosition.y + height));
    }

    /// <summary>
    /// Model-space route polyline for a locomotive, or null when there is no
    /// active Waypoint AI route.
    /// </summary>
    internal static List<Vector3> GamePoints(BaseLocomotive locomotive)
    {
        if (locomotive == null)
        {
            return null;
        }

        // Orders come from the locomotive's key-value state; only Waypoint mode with a set
        // waypoint yields a route.
        var persistence = new AutoEngineerPersistence(locomotive.KeyValueObject);
        var mode = persistence.Orders.Mode;
        var destination = persistence.Orders.Waypoint;
        if (mode != AutoEngineerMode.Waypoint || !destination.HasValue)
        {
            return null;
        }

        AutoEngineerPlanner planner = locomotive.AutoEngineerPlanner;
        if (planner == null)
        {
            return null;
        }

        var route = RouteField?.GetValue(planner) as List<RouteSearch.Step>;
        if (route == null || route.Count < 2)
        {
            return null;
        }

        var start = 0;
        object startValue = StartField?.GetValue(planner);
        // A missing or non-int start index leaves 0, so the route is drawn from its first step.
        if (startValue is int)
        {
            start = (int)startValue;
        }

        // Clamping to Count − 2 keeps at least one leg: with 5 steps and a stored start of 7, only
        // the leg from step 3 to step 4 is drawn.
        var from = Mathf.Clamp(start, 0, route.Count - 2);

        Graph graph = Graph.Shared;
        if (graph == null)
        {
            return null;
        }

        var points = new List<Vector3>();
        for (var i = from; i < route.Count - 1; i++)
        {
            AppendLeg(graph, route[i], route[i + 1], points);
        }

        // Measured against the locomotive's center, this drops track already behind the train.
        Trim(points, locomotive.GetCenterPosition(graph));
        return points;
    }

    private static void AppendLeg(
        Graph graph, RouteSearch.Step from, RouteSearch.Step to, List<Vector3> points
    )
    {
        // Leg length comes from the destination step's Distance; only the first leg seeds the list
        // with its start position.
        var distance = to.Distance;
        Vector3 target = to.Position;
        if (points.Count == 0)
        {
            points.Add(from.Position);
        }

        // Legs shorter than one unit go straight to the target without sampling.
        if (distance < 1f)
        {
            points.Add(target);
            return;
        }

        // Pick the facing whose walk over the leg distance lands nearest the next step.
        Location? anchor = null;
        var snap = float.MaxValue;
        // A Location has a facing, and walking the wrong way would trace track away from the next
        // step, so both facings are walked and the one landing nearest to.Position wins; if both
        // throw, the leg falls back to a straight segment.
        foreach (Location candidate in new[] { from.Location, from.Location.Flipped() })
        {
            try
            {
                Location moved = graph.LocationByMoving(candidate, distance, false, true);
                var miss = Vector3.Distance(graph.GetPosition(moved), target);
                if (miss < snap)
                {
                    snap = miss;
                    anchor = candidate;
                }
            }
            catch
            {
                // A candidate or overshot location can be invalid; keep the other.
            }
        }

        if (anchor == null)
        {
            points.Add(target);
            return;
        }

        // About one point every 8 units, ending at the full distance: a 20-unit leg gets
        // ceil(20/8) = 3 points at 6.67, 13.33 and 20 units. The leg ends at the walked location,
        // not at to.Position.
        var samples = Mathf.Max(1, Mathf.CeilToInt(distance / SampleStep));
        for (var s = 1; s <= samples; s++)
        {
            try
            {
                Location location = graph.LocationByMoving(
                    anchor.Value, distance * s / samples, false, true);
                points.Add(graph.GetPosition(location));
            }
            catch
            {
                // Skip the occasional invalid location.
            }
        }
    }

    /// <summary>
    /// Finds the point nearest the train in the x-z plane, ignoring height, and drops every point
    /// before it.
    /// </summary>
    private static void Trim(List<Vector3> points, Vector3 trainPos)
    {
        if (points.Count < 2)
        {
            return;
        }

        var nearest = 0;
        var best = float.MaxValue;
        var distance = 0f;
        for (var i = 0; i < points.Count; i++)
        {
            if (i > 0)
            {
                distance += Vector3.Distance(points[i - 1], points[i]);
            }

            var candidate = Vector2.Distance(
                new Vector2(points[i].x, points[i].z), new Vector2(trainPos.x, trainPos.z));
            if (candidate < best)
            {
                best = candidate;
                nearest = i;
            }

            // The search stops once path length reaches 400 units, after checking the point that
            // crossed it, so only the route's start is considered.
            if (distance >= TrimSearchDistance)
            {
                break;
            }
        }

        // Nothing is removed when the nearest point is first or last, so at least two points
        // always remain.
        if (nearest > 0 && nearest < points.Count - 1)
        {
            points.RemoveRange(0, nearest);
        }
    }

    private static Sprite CreateFlag()
    {
        var texture = new Texture2D(FlagPixels, FlagPixels, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.DontSave,
        };
        var pixels = new Color32[FlagPixels * FlagPixels];
        // With lastRow 62 the pennant spans rows 34 to 62, ending one row below the texture's top
        // edge.
        var lastRow = FlagPixels - 2;
        // A pole with a triangular pennant at its top.
        for (var y = 0; y < FlagPixels; y++)
        {
            for (var x = 0; x < FlagPixels; x++)
            {
                // Columns 6 to 10 form the pole over the full height.
                var solid = x >= 6 && x <= 10;
                var pennant = false;
                if (x > 10 && y >= lastRow - 28 && y <= lastRow)
                {
                    var slantY = Mathf.Abs(y - (lastRow - 14));
                    // A right-pointing triangle: at row 48 (slantY 0) it reaches x − 10 ≤ 44.8, so
                    // x up to 54, and narrows to nothing at rows 34 and 62.
                    if (x - 10 <= (14f - slantY) * 3.2f)
                    {
                        pennant = true;
                    }
                }

                pixels[(y * FlagPixels) + x] = solid || pennant
                    ? new Color32(255, 255, 255, 255)
                    : new Color32(0, 0, 0, 0);
            }
        }

        texture.SetPixels32(pixels);
        texture.Apply();
        var sprite = Sprite.Create(
            texture, new Rect(0, 0, FlagPixels, FlagPixels), new Vector2(0.125f, 0f), 100);
        sprite.hideFlags = HideFlags.DontSave;
        return sprite;
    }
}
