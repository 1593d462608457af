/*
 * Plays a short pulse on the map at a game position: a dot plus two staggered expanding rings that
 * fade out. Show builds a world-space canvas on the Map layer, sorted above the locomotive icon
 * canvas, and calls Animate once straight away. After that, Update calls Animate every frame.
 * Animate places the canvas above the point, scales it with the map camera's zoom and drives the
 * colours from unscaled elapsed time. The pulse destroys itself after Duration or as soon as the
 * map camera is gone. The ring and dot sprites are generated once and shared by every pulse.
 */
using Helpers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UI.Map;
using Track;

namespace MapEnhancer
{
    public class MapDispatchPulse : MonoBehaviour
    {
        /// <summary>
        /// World units that lift the canvas above the game point; CreateSprite also passes this as
        /// pixels-per-unit.
        /// </summary>
        private const float Height = 100f;
        /// <summary>
        /// Timeline: ring i starts at i × 0.4 s and lasts 1 s, so the second ring ends at 1.4 s.
        /// The dot fades out over the last 0.4 s, from 1.2 s to 1.6 s, when the object is
        /// destroyed.
        /// </summary>
        private const float Duration = 1.6f;
        private const float RingDuration = 1f;
        private const float RingDelay = 0.4f;
        private const float DotFade = 0.4f;
        /// <summary>
        /// The canvas scale is orthographicSize × 0.2. For example, at orthographicSize 500 the 1×1
        /// rect spans 100 world units, so the pulse keeps a constant share of the view.
        /// </summary>
        private const float ViewFraction = 0.2f;
        /// <summary>
        /// Fixed dot scale and the starting scale of each ring.
        /// </summary>
        private const float DotSize = 0.25f;
        private const int SpriteSize = 128;
        /// <summary>
        /// Ring sprite inner radius is 64 − 8 = 56 pixels, leaving an 8-pixel band.
        /// </summary>
        private const float RingWidth = 8f;

        private static Sprite _ringSprite;
        private static Sprite _dotSprite;

        private Vector3 _gamePosition;
        private Color _color;
        /// <summary>
        /// Empty default so the ring loop in Animate never sees a null array.
        /// </summary>
        private Image[] _rings = new Image[0];
        private Image _dot;
        /// <summary>
        /// Unscaled time keeps the animation running when the game's time scale is changed or
        /// paused.
        /// </summary>
        private float _start;

        private static Sprite RingSprite => _ringSprite ?? (_ringSprite = CreateSprite(SpriteSize / 2 - RingWidth));
        private static Sprite DotSprite => _dotSprite ?? (_dotSprite = CreateSprite(0));

        public static void Show(Vector3 gamePosition, Color color)
        {
            var mapBuilder = MapBuilder.Shared;
            if (mapBuilder == null || mapBuilder.mapCamera == null) return;

            var go = new GameObject("Map Dispatch Pulse", typeof(RectTransform)) { layer = Layers.Map };
            var rect = (RectTransform)go.transform;
            rect.pivot = new Vector2(0.5f, 0.5f);
            // A 1×1 rect; the child images stretch to it, so their visible size comes entirely
            // from the localScale values set in Animate.
            rect.sizeDelta = Vector2.one;

            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            var iconPrefab = TrainController.Shared != null ? TrainController.Shared.locomotiveMapIconPrefab : null;
            var sourceCanvas = iconPrefab != null ? iconPrefab.GetComponent<Canvas>() : null;
            if (sourceCanvas != null)
            {
                canvas.sortingLayerID = sourceCanvas.sortingLayerID;
                // Same sorting layer as the locomotive icon canvas, four orders higher, so the
                // pulse draws over those icons.
                canvas.sortingOrder = sourceCanvas.sortingOrder + 4;
            }

            var pulse = go.AddComponent<MapDispatchPulse>();
            pulse._gamePosition = gamePosition;
            pulse._color = color;
            pulse._rings = new[]
            {
                pulse.AddImage(RingSprite),
                pulse.AddImage(RingSprite)
            };
            pulse._dot = pulse.AddImage(DotSprite);
            pulse._start = Time.unscaledTime;
            // The first Animate call places and colours the visuals immediately instead of leaving
            // them clear until the next Update.
            pulse.Animate();
        }

        private Image AddImage(Sprite sprite)
        {
            var go = new GameObject("Pulse Visual", typeof(RectTransform)) { layer = Layers.Map };
            var rect = (RectTransform)go.transform;
            rect.SetParent(transform, false);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.sizeDelta = Vector2.zero;
            var image = go.AddComponent<Image>();
            image.sprite = sprite;
            // Invisible until Animate assigns a colour, so nothing flashes before the first frame.
            image.color = Color.clear;
            image.raycastTarget = false;
            return image;
        }

        private void Update() => Animate();

        private void Animate()
        {
            float elapsed = Time.unscaledTime - _start;
            var mapBuilder = MapBuilder.Shared;
            if (elapsed >= Duration || mapBuilder == null || mapBuilder.mapCamera == null)
            {
                // The pulse owns its own lifetime; callers only call Show and never clean up.
                Destroy(gameObject);
                return;
            }

            var pos = WorldTransformer.GameToWorld(_gamePosition) + Vector3.up * Height;
            // Recomputed every frame from the stored game position. The 90° X rotation lays the
            // canvas flat in the horizontal plane.
            transform.SetPositionAndRotation(pos, Quaternion.Euler(90, 0, 0));
            // Size pulses proportional to current map zoom so they stay readable.
            var orthoSize = mapBuilder.mapCamera.orthographicSize;
            transform.localScale = Vector3.one * (orthoSize * ViewFraction);
            for (int i = 0; i < _rings.Length; i++)
            {
                // Each ring has its own normalized progress. For example, at elapsed 0.6 s, ring 0
                // has t = 0.6 and ring 1 has t = 0.2. Outside 0 to 1 a ring is hidden.
                float t = (elapsed - i * RingDelay) / RingDuration;
                var ring = _rings[i];
                if (ring == null) continue;
                if (t < 0 || t > 1)
                {
                    ring.color = Color.clear;
                    continue;
                }
                // Quadratic ease-out that expands fast, then slows: t = 0.5 gives 0.75.
                float eased = 1 - (1 - t) * (1 - t);
                // Rings grow from the dot's 0.25 scale to the full rect while their alpha falls
                // linearly to zero.
                ring.rectTransform.localScale = Vector3.one * Mathf.Lerp(DotSize, 1, eased);
                ring.color = new Color(_color.r, _color.g, _color.b, 1 - t);
            }

            if (_dot != null)
            {
                _dot.rectTransform.localScale = Vector3.one * DotSize;
                // Holds at 1 until 1.2 s, then fades. For example, elapsed 1.4 s gives (1.6 − 1.4)
                // / 0.4 = 0.5.
                float dotT = Mathf.Clamp01((Duration - elapsed) / DotFade);
                _dot.color = new Color(_color.r, _color.g, _color.b, dotT);
            }
        }

        /// <summary>
        /// With an inner radius of 0 this draws a solid disc; a positive value cuts a hole for a
        /// ring. Both edges blend over about one pixel.
        /// </summary>
        private static Sprite CreateSprite(float innerRadius)
        {
            var pixels = new Color32[SpriteSize * SpriteSize];
            float radius = SpriteSize / 2f;
            var center = new Vector2(radius, radius);

            for (int y = 0; y < SpriteSize; y++)
            {
                for (int x = 0; x < SpriteSize; x++)
                {
                    float distance = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), center);
                    // Outer edge: opaque inside radius − 1, transparent beyond radius 64.
                    float outer = Mathf.Clamp01(radius - distance);
                    float inner = innerRadius > 0 ? Mathf.Clamp01(distance - innerRadius) : 1f;
                    float alpha = outer * inner;
                    pixels[y * SpriteSize + x] = new Color32(255, 255, 255, (byte)(alpha * 255));
                }
            }

            var tex = new Texture2D(SpriteSize, SpriteSize, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave
            };
            tex.SetPixels32(pixels);
            tex.Apply();

            var sprite = Sprite.Create(tex, new Rect(0, 0, SpriteSize, SpriteSize),
                new Vector2(0.5f, 0.5f), Height);
            sprite.hideFlags = HideFlags.DontSave;
            return sprite;
        }
    }
}
