/*
 * Draws a cursor-following overlay on the map while dispatch mode is held: a reticle plus a text
 * badge that describes what a click would do. Create builds the hierarchy once under the map's
 * drag transform, and LateUpdate then runs Tick every frame. Tick hides everything unless the
 * feature setting, the key, the window and the pointer checks all pass. It then moves the root to
 * the cursor, raycasts the Map layer for a car and tests whether the point resolves to valid
 * track. Those results, combined with the selected locomotive, pick the reticle tint and badge
 * text. Both sprites are generated procedurally and shared through static lazy properties.
 */
using System;
using System.Linq;
using UI.Map;
using UnityEngine;
using UnityEngine.UI;
using Model;
using Track;
using TMPro;
using MapEnhancer.UMM;

namespace MapEnhancer
{
    /// <summary>
    /// MapDispatchPointer — a uGUI overlay that follows the mouse position on the map while dispatch mode is active.
    /// Shows a precision reticle and a context badge describing the hover target.
    ///
    /// Badge adapts to hover target:
    /// - Car: coupling info relative to the selected locomotive
    /// - Valid track: waypoint info for the selected locomotive
    /// - Elsewhere: a hint to aim at track or a car
    /// </summary>
    public class MapDispatchPointer : MonoBehaviour
    {
        /// <summary>
        /// The reticle texture is 64×64 pixels, but the root rect is only DisplaySize square, so
        /// the stretched reticle image shows it at half resolution.
        /// </summary>
        private const int ReticleSize = 64; // full sprite size in pixels
        /// <summary>
        /// This also serves as the centre coordinate in CreateReticleSprite (32 is half of 64), so
        /// changing it moves the drawn shapes off-centre as well as resizing the root.
        /// </summary>
        private const float DisplaySize = 32f; // display size in screen pixels

        // Colors
        private static readonly Color CyanColor = new Color(0.2f, 0.95f, 1f, 1f);
        /// <summary>
        /// Same hue as CyanColor with lower alpha, used for informational states where a click
        /// would not issue a new order.
        /// </summary>
        private static readonly Color CyanDimColor = new Color(0.2f, 0.95f, 1f, 0.65f);
        /// <summary>
        /// Amber marks states where a car or track is under the cursor but no locomotive is
        /// selected yet.
        /// </summary>
        private static readonly Color AmberColor = new Color(1f, 0.75f, 0.2f, 0.95f);
        private static readonly Color GrayColor = new Color(0.8f, 0.8f, 0.8f, 0.6f);

        // Singleton
        public static MapDispatchPointer Instance { get; private set; }

        // Shared sprites
        private static Sprite _reticleSprite;
        /// <summary>
        /// Static, so every instance shares one texture each; they are created on first access and
        /// are not destroyed by this class.
        /// </summary>
        private static Sprite _badgeBgSprite;

        /// <summary>
        /// Lazy creation through ?? builds each sprite only once, the first time BuildUI asks for
        /// it.
        /// </summary>
        private static Sprite ReticleSprite => _reticleSprite ?? (_reticleSprite = CreateReticleSprite());
        private static Sprite BadgeBgSprite => _badgeBgSprite ?? (_badgeBgSprite = CreateBadgeBgSprite());

        // Container (local coords centered at mouse)
        private GameObject _container;
        /// <summary>
        /// RectTransform added to the controller object itself; Tick rewrites its anchoredPosition
        /// every frame to follow the cursor.
        /// </summary>
        private RectTransform _rootRt;

        // Reticle
        private Image _reticleImage;

        // Badge (positioned right of the mouse cursor)
        private Image _badgeBg;
        /// <summary>
        /// Receives rich-text markup, so the size and colour tags in Tick render inline.
        /// </summary>
        private TextMeshProUGUI _badgeText;

        // Cached RectTransform of the map's drag area (used for cursor->screen->local conversion)
        private RectTransform _dragRect;

        /// <summary>
        /// Builds the single overlay under the map drag transform and must run before Tick can show
        /// anything.
        /// </summary>
        public static void Create(Transform mapDragTransform)
        {
            // A second call is a no-op, which keeps exactly one overlay per map.
            if (Instance != null) return;

            var ctrl = new GameObject("MapDispatchPointer_Controller");
            ctrl.transform.SetParent(mapDragTransform, false);
            Instance = ctrl.AddComponent<MapDispatchPointer>();
            // The as cast yields null when the parent is a plain Transform; Tick later falls back
            // to fetching the RectTransform from the map drag.
            Instance._dragRect = mapDragTransform as RectTransform;
            Instance.BuildUI();
        }

        /// <summary>
        /// Static teardown counterpart to Create.
        /// </summary>
        public static void Destroy()
        {
            if (Instance != null)
            {
                // Object.Destroy is deferred to the end of the frame, so Instance is cleared on
                // the next line right away. OnDestroy then sees Instance != this and leaves any
                // newer instance in place.
                UnityEngine.Object.Destroy(Instance.gameObject);
                Instance = null;
            }
        }

        /// <summary>
        /// Covers destruction that bypasses the static Destroy, for example when the parent map
        /// object is torn down.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private void BuildUI()
        {
            // The controller was created without a RectTransform; adding one here swaps out its
            // plain Transform so it can be positioned in UI space.
            _rootRt = gameObject.AddComponent<RectTransform>();
            _rootRt.pivot = new Vector2(0.5f, 0.5f);
            _rootRt.sizeDelta = new Vector2(DisplaySize, DisplaySize);

            // The container stretches over the 32×32 root with zero offsets, so its centre is the
            // cursor point and toggling it hides the whole overlay at once.
            _container = new GameObject("Pointer_Container", typeof(RectTransform));
            _container.transform.SetParent(transform, false);
            var containerRt = (RectTransform)_container.transform;
            containerRt.anchorMin = Vector2.zero;
            containerRt.anchorMax = Vector2.one;
            containerRt.offsetMin = Vector2.zero;
            containerRt.offsetMax = Vector2.zero;
            containerRt.sizeDelta = Vector2.zero;
            containerRt.pivot = new Vector2(0.5f, 0.5f);

            // With raycasts off and interaction disabled, clicks pass through the overlay to the
            // map underneath, where the dispatch orders are handled.
            var cg = _container.AddComponent<CanvasGroup>();
            cg.blocksRaycasts = false;
            cg.interactable = false;

            // ── Reticle ──
            // Children are independent (not auto-laid-out) since _container has no layout component
            // We'll explicitly position Reticle and Badge absolutely within _container
            var reticleGO = new GameObject("Reticle", typeof(RectTransform));
            // Stretched to fill the container, so the 64-pixel reticle is drawn at 32×32 centred
            // on the cursor.
            reticleGO.transform.SetParent(_container.transform, false);
            var retRt = (RectTransform)reticleGO.transform;
            retRt.anchorMin = Vector2.zero;
            retRt.anchorMax = Vector2.one;
            retRt.offsetMin = Vector2.zero;
            retRt.offsetMax = Vector2.zero;
            retRt.sizeDelta = Vector2.zero;
            retRt.pivot = new Vector2(0.5f, 0.5f);
            _reticleImage = reticleGO.AddComponent<Image>();
            _reticleImage.sprite = ReticleSprite;
            _reticleImage.color = CyanColor;
            _reticleImage.raycastTarget = false;

            // ── Badge ──
            // Position badge just right of and below the cursor with pivot at top-left
            var badgeGO = new GameObject("Badge", typeof(RectTransform));
            // The badge has no anchors set, so the defaults apply and its anchoredPosition offset
            // is measured from the container centre, the cursor.
            badgeGO.transform.SetParent(_container.transform, false);
            var badgeRt = (RectTransform)badgeGO.transform;
            badgeRt.pivot = new Vector2(0f, 1f); // top-left corner
            badgeRt.anchoredPosition = new Vector2(18f, -14f); // offset from mouse center; inverted Y for top-left pivot
            
            _badgeBg = badgeGO.AddComponent<Image>();
            _badgeBg.sprite = BadgeBgSprite;
            // Sliced drawing uses the 4-pixel borders of BadgeBgSprite, so the badge can grow with
            // its text without stretching the corners.
            _badgeBg.type = Image.Type.Sliced;
            // The background sprite is pure white; this colour alone gives the dark translucent
            // fill.
            _badgeBg.color = new Color(0.06f, 0.08f, 0.12f, 0.92f);
            _badgeBg.raycastTarget = false;

            // The layout group and the ContentSizeFitter below size the badge to the text's
            // preferred size plus 8px side and 5px vertical padding. Because the pivot is
            // top-left, the badge grows right and down away from the cursor.
            var hlg = badgeGO.AddComponent<HorizontalLayoutGroup>();
            hlg.padding = new RectOffset(8, 8, 5, 5);
            hlg.childControlWidth = true;
            hlg.childControlHeight = true;
            hlg.childForceExpandWidth = false;
            hlg.childForceExpandHeight = false;

            var fitter = badgeGO.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var textGO = new GameObject("Text", typeof(RectTransform));
            textGO.transform.SetParent(badgeGO.transform, false);
            _badgeText = textGO.AddComponent<TextMeshProUGUI>();
            _badgeText.fontSize = 12;
            // A negative spacing pulls the two badge lines (title and smaller hint) closer
            // together.
            _badgeText.lineSpacing = -15;
            _badgeText.alignment = TextAlignmentOptions.Left;
            _badgeText.raycastTarget = false;

            // Borrows the font and material from the locomotive map icon prefab so the badge
            // matches the map's labels. If no prefab or font is found, TextMeshPro's default font
            // stays.
            var badgeInstance = TrainController.Shared != null ? TrainController.Shared.locomotiveMapIconPrefab : null;
            var trainText = badgeInstance != null ? badgeInstance.GetComponentInChildren<TMP_Text>(true) : null;
            if (trainText != null && trainText.font != null)
            {
                _badgeText.font = trainText.font;
                _badgeText.fontSharedMaterial = trainText.fontSharedMaterial;
            }

            // Starts hidden; only Tick shows it once every condition holds.
            _container.SetActive(false);
        }

        private void LateUpdate()
        {
            // Runs the per-frame refresh after all Update calls of the frame.
            Tick();
        }

        /// <summary>
        /// Public per-frame refresh. Every early exit hides the container rather than leaving a
        /// stale badge on screen.
        /// </summary>
        public void Tick()
        {
            var window = MapWindow.instance;
            // Without the map window or its drag component, nothing can be positioned or tested.
            if (window == null || window._window == null || window.mapDrag == null)
            {
                if (_container != null && _container.activeSelf) _container.SetActive(false);
                return;
            }

            var mapDrag = window.mapDrag;

            // Fallback for when Create received a transform that is not a RectTransform.
            if (_dragRect == null)
                _dragRect = mapDrag.GetComponent<RectTransform>();

            // Needs the setting enabled and either the configured dispatch key or Caps Lock held.
            // Missing settings or a missing key binding count as not held.
            bool dispatchEnabled = (Loader.Settings?.EnableLocomotiveDispatch ?? false) &&
                ((Loader.Settings?.LocomotiveDispatchKey?.Held() ?? false) || Input.GetKey(KeyCode.CapsLock));
            bool windowShown = window._window.IsShown;
            // The pointer must be inside the drag area and the game must also report the mouse
            // over this window, so overlapping windows suppress the overlay.
            bool mouseOverMap = mapDrag._pointerOver && UI.GameInput.IsMouseOverGameWindow(window._window);

            if (!dispatchEnabled || !windowShown || !mouseOverMap || _dragRect == null || _rootRt == null || _container == null)
            {
                if (_container != null && _container.activeSelf) _container.SetActive(false);
                return;
            }

            if (!_container.activeSelf) _container.SetActive(true);
            // Re-raised every frame so the overlay keeps drawing above siblings added to the map
            // drag later.
            transform.SetAsLastSibling();

            // Position reticle at cursor position
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    _dragRect, Input.mousePosition, null, out var localPos))
            {
                // The conversion passes a null camera. If it fails, the reticle keeps its previous
                // position for this frame.
                _rootRt.anchoredPosition = localPos;
            }

            // One normalized point drives both the car raycast and the track lookup, so both tests
            // describe the same spot under the cursor.
            var viewport = mapDrag.NormalizedMousePosition();
            var camera = MapBuilder.Shared != null ? MapBuilder.Shared.mapCamera : null;
            Car carUnderMouse = null;
            bool isReachable = false;
            Vector3 gamePointForRing = default;

            if (camera != null)
            {
                var ray = camera.ViewportPointToRay(new Vector3(viewport.x, viewport.y, 0));
                // Only Map-layer colliders count, out to 10000 units along the ray.
                int mapMask = 1 << global::Helpers.Layers.Map;
                if (Physics.Raycast(ray, out var hit, 10000f, mapMask))
                {
                    // A hit counts as a car either through a Car component up the hierarchy or
                    // through a TrainMarkerData icon that refers to a car.
                    carUnderMouse = hit.collider.GetComponentInParent<Car>();
                    if (carUnderMouse == null)
                    {
                        var marker = hit.collider.GetComponentInParent<TrainMarkerData>();
                        if (marker != null)
                            carUnderMouse = marker.Car;
                    }
                }
            }

            // Computed even when a car was hit, but isReachable only decides the result when no
            // car is under the cursor.
            if (window.TryGetGamePointForViewportNormalizedPoint(viewport, ref gamePointForRing))
            {
                // The search radius grows with zoom but never drops below 30. For example,
                // orthographicSize 1000 gives 1000 × 0.05 = 50, while 400 gives 20, which is
                // raised to 30.
                float filterR = camera != null ? Mathf.Max(30f, camera.orthographicSize * 0.05f) : 30f;
                // If MapEnhancer.Instance is null, trackLoc is null and the point counts as not
                // reachable.
                var trackLoc = MapEnhancer.Instance?.LocationFromGamePoint(gamePointForRing, filterR);
                isReachable = trackLoc.HasValue && trackLoc.Value.IsValid;
            }

            // Six badge states follow: car under cursor, then valid track, then anything else,
            // each split on whether a locomotive is selected.
            var selectedLoco = LocomotiveDispatchManager.GetSelectedLocomotive();
            
            // Continuous: reflect what the underlying map system treats as a valid order target
            if (carUnderMouse != null)
            {
                if (selectedLoco != null)
                {
                    // Scans the selected locomotive's coupled consist; a match means the hovered
                    // car already belongs to that train.
                    bool isSameTrain = selectedLoco.EnumerateCoupled().Contains(carUnderMouse);
                    if (isSameTrain)
                    {
                        // Hovering over the selected train itself — informational only
                        if (_reticleImage != null)
                            _reticleImage.color = CyanDimColor;
                        if (_badgeText != null)
                            _badgeText.text = $"<color=#33E5FF><b>{selectedLoco.DisplayName}</b></color>\n<size=10><color=#AAAAAA>{carUnderMouse.DisplayName} (in consist)</color></size>";
                    }
                    else
                    {
                        // Hovering over a different car — pending couple
                        if (_reticleImage != null)
                            _reticleImage.color = CyanColor;
                        // Shown only when the hovered car is outside the selected consist.
                        if (_badgeText != null)
                            _badgeText.text = $"<color=#00F0FF><b>Couple to {carUnderMouse.DisplayName}</b></color>\n<size=10><color=#CCCCCC>Left-click to couple | Right-click to cancel</color></size>";
                    }
                }
                else
                {
                    // Hovering over a train but nothing selected yet
                    if (_reticleImage != null)
                        _reticleImage.color = AmberColor;
                    if (_badgeText != null)
                        _badgeText.text = $"<color=#FFCC00><b>Select Locomotive</b></color>\n<size=10><color=#AAAAAA>Select a train to couple to {carUnderMouse.DisplayName}</color></size>";
                }
            }
            else if (isReachable)
            {
                if (selectedLoco != null)
                {
                    // Train selected, hovering over valid track — pending waypoint
                    if (_reticleImage != null)
                        _reticleImage.color = CyanColor;
                    // Valid track with a locomotive selected is the only state that advertises
                    // setting a waypoint.
                    if (_badgeText != null)
                        _badgeText.text = $"<color=#33E5FF><b>Waypoint: {selectedLoco.DisplayName}</b></color>\n<size=10><color=#CCCCCC>Left-click: set | Right-click: cancel</color></size>";
                }
                else
                {
                    // Hovering valid track but nothing selected yet
                    if (_reticleImage != null)
                        _reticleImage.color = AmberColor;
                    if (_badgeText != null)
                        _badgeText.text = $"<color=#FFCC00><b>No Locomotive Selected</b></color>\n<size=10><color=#AAAAAA>Select a train on the map first</color></size>";
                }
            }
            else
            {
                if (selectedLoco != null)
                {
                    // Train selected, but hovering outside reachability — dimmed waypoint layout
                    if (_reticleImage != null)
                        _reticleImage.color = CyanDimColor;
                    // The title drops its bold tag here and the hint text is dimmer, setting this
                    // state apart from the actionable ones.
                    if (_badgeText != null)
                        _badgeText.text = $"<color=#33E5FF>{selectedLoco.DisplayName}</color>\n<size=10><color=#888888>Aim track/car (Right-click: cancel)</color></size>";
                }
                else
                {
                    // Idle mode layout
                    if (_reticleImage != null)
                        _reticleImage.color = GrayColor;
                    // Neutral grey fallback when there is neither a target nor a selection.
                    if (_badgeText != null)
                        _badgeText.text = $"<color=#AAAAAA><b>Dispatch Mode</b></color>\n<size=10><color=#777777>Aim at track or car</color></size>";
                }
            }
        }

        // ─────────────────────── sprite helpers ───────────────────────

        private static Sprite CreateReticleSprite()
        {
            // Row-major buffer indexed y × 64 + x, as SetPixels32 expects.
            var pixels = new Color32[ReticleSize * ReticleSize];
            // 32 is the centre of the 64-pixel texture in both axes.
            float center = DisplaySize;
            var centerPt = new Vector2(center, center);

            for (int y = 0; y < ReticleSize; y++)
            {
                for (int x = 0; x < ReticleSize; x++)
                {
                    // Distances are measured from pixel centres, the +0.5, so the shapes stay
                    // symmetric about the texture centre.
                    float dist = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), centerPt);
                    float alpha = 0f;

                    // Thin crosshair lines — slightly longer for visibility
                    const float lineStart = 16f, lineEnd = 28f;

                    // Ring of radius 22 with a soft edge. At distance 21, absDist is 1, giving
                    // alpha 1. At 23.5, absDist is 1.5, giving alpha 0.5. At 2 or more pixels from
                    // radius 22, the ring contributes nothing.
                    float absDist = Mathf.Abs(dist - 22f);
                    if (absDist < 2f)
                        alpha = Mathf.Max(alpha, Mathf.Clamp01(2f - absDist));

                    // Centre dot: fully opaque up to radius 2.5, fading to zero at 3.5 (distance 3
                    // gives 0.5).
                    if (dist < 3.5f)
                        alpha = Mathf.Max(alpha, Mathf.Clamp01(3.5f - dist));

                    // Four tick marks about 2.5px wide along the centre row and column, running
                    // from radius 16 to 28. They cross the ring at 22.
                    bool horizLine = Mathf.Abs(y + 0.5f - center) < 1.25f && dist >= lineStart && dist <= lineEnd;
                    bool vertLine = Mathf.Abs(x + 0.5f - center) < 1.25f && dist >= lineStart && dist <= lineEnd;
                    if (horizLine || vertLine)
                        alpha = Mathf.Max(alpha, 1f);

                    // White source — vertex color tints it per state
                    pixels[y * ReticleSize + x] = new Color32(255, 255, 255, (byte)(alpha * 255));
                }
            }

            // No mipmaps, clamped edges, and DontSave keeps the generated asset out of scene
            // saving.
            var tex = new Texture2D(ReticleSize, ReticleSize, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave
            };
            tex.SetPixels32(pixels);
            tex.Apply();

            // Pivot and pixels-per-unit have no effect on the on-screen size, because the
            // stretched RectTransform sets it.
            var sprite = Sprite.Create(tex, new Rect(0, 0, ReticleSize, ReticleSize),
                new Vector2(0.5f, 0.5f), 100f);
            sprite.hideFlags = HideFlags.DontSave;
            return sprite;
        }

        /// <summary>Solid white 16×16 sprite with 4px borders for sliced scaling.</summary>
        private static Sprite CreateBadgeBgSprite()
        {
            const int size = 16;
            var pixels = new Color32[size * size];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color32(255, 255, 255, 255);

            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave
            };
            tex.SetPixels32(pixels);
            tex.Apply();

            // The Vector4 gives 4-pixel borders on all sides, which Image.Type.Sliced uses to keep
            // the corners fixed. With zero extrusion and a FullRect mesh, the sprite stays a full
            // quad.
            var sprite = Sprite.Create(tex, new Rect(0, 0, size, size),
                new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
                new Vector4(4, 4, 4, 4));
            sprite.hideFlags = HideFlags.DontSave;
            return sprite;
        }
    }
}
