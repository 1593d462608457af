/*
 * Renders a polyline as a UI mesh. SetPoints stores the path and Configure sets width and texture
 * scroll, and each marks the vertices dirty so the UI rebuild calls OnPopulateMesh. That method
 * emits two vertices per point, pushed apart along a corner-averaged normal, and joins consecutive
 * pairs with two triangles. The horizontal texture coordinate grows with path length, so a tiling
 * stripe texture shared by every instance repeats along the line and slides as the offset changes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MapEnhancer;

/// <summary>
/// A polyline drawn as a band of constant width with a scrolling striped texture.
/// Points are given in the graphic's own (local) space; width and stripe offset come from Configure.
/// </summary>
public class MapRouteLine : MaskableGraphic
{
    private const int StripeLength = 64;
    private const int StripeHeight = 16;

    // One stripe period spans this many line widths.
    private const float PeriodPerWidth = 2.5f;

    // Upper bound for the miter scale at sharp corners.
    private const float MiterLimit = 3f;

    private static Texture2D _stripes;

    public override Texture mainTexture => Stripes;

    /// <summary>
    /// Built once on first access and shared by every line.
    /// </summary>
    private static Texture2D Stripes => _stripes ?? (_stripes = CreateStripes());

    private List<Vector3> _points = [];
    private float _width = 10f;
    private float _offset;

    public void SetPoints(List<Vector3> points)
    {
        // A null list becomes an empty one, which OnPopulateMesh turns into no geometry, like any
        // list under two points.
        _points = points ?? [];
        SetVerticesDirty();
    }

    /// <summary>Width is the line width in this graphic's local space.</summary>
    public void Configure(float width, float offset)
    {
        _width = width;
        _offset = offset;
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper helper)
    {
        helper.Clear();
        if (_points == null || _points.Count < 2)
        {
            return;
        }

        var halfWidth = _width * 0.5f;
        var period = _width * PeriodPerWidth;
        var distance = 0f;
        var previousNormal = Vector2.up;
        for (var i = 0; i < _points.Count; i++)
        {
            var position = _points[i];
            var flat = Flat(position);
            var previous = i > 0 ? flat - Flat(_points[i - 1]) : Vector2.zero;
            var next = i < _points.Count - 1 ? Flat(_points[i + 1]) - flat : Vector2.zero;
            // At the first and last point one direction is zero, so the tangent is just that
            // single segment's direction.
            var tangent = previous.normalized + next.normalized;
            Vector2 normal;
            var miter = 1f;
            // The directions nearly cancel where the path doubles back; the previous normal is
            // reused instead of normalizing a near-zero vector.
            if (tangent.sqrMagnitude < 1e-4f)
            {
                normal = previousNormal;
            }
            else
            {
                normal = new Vector2(-tangent.y, tangent.x).normalized;
                var segment = (previous.sqrMagnitude > 0f ? previous : next).normalized;
                Vector2 segmentNormal = new(-segment.y, segment.x);
                // The miter keeps both edges parallel to each segment: 1 over the cosine between
                // the averaged and segment normals. A 90-degree corner gives 1/0.707, about 1.41;
                // turns sharper than about 141 degrees would exceed 3 and are capped.
                miter = Mathf.Min(MiterLimit, 1f / Mathf.Max(1e-4f, Mathf.Abs(Vector2.Dot(normal, segmentNormal))));
            }

            previousNormal = normal;
            if (i > 0)
            {
                distance += previous.magnitude;
            }

            // Example: width 10 gives a period of 25, so a point 50 units along with offset 0.4
            // gets u = 1.6; Repeat wrapping tiles the texture, and a growing offset moves the
            // stripes toward the line's end.
            var u = distance / period - _offset;
            Vector3 offset = new Vector3(normal.x, normal.y, 0f) * (halfWidth * miter);
            var side = position + offset;
            var other = position - offset;
            Color32 vertexColor = color;
            helper.AddVert(
                side, vertexColor,
                new Vector4(u, 1f, 0f, 0f));
            helper.AddVert(
                other, vertexColor,
                new Vector4(u, 0f, 0f, 0f));
            if (i > 0)
            {
                // Point i owns vertices 2i and 2i+1, so these two triangles fill the quad back to
                // the previous point's pair.
                var index = i * 2;
                helper.AddTriangle(index - 2, index - 1, index);
                helper.AddTriangle(index - 1, index + 1, index);
            }
        }
    }

    private static Vector2 Flat(Vector3 point) => new(point.x, point.y);

    private static Texture2D CreateStripes()
    {
        Texture2D stripes = new(StripeLength, StripeHeight, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Repeat,
            hideFlags = HideFlags.DontSave,
        };
        var pixels = new Color32[StripeLength * StripeHeight];
        for (var y = 0; y < StripeHeight; y++)
        {
            for (var x = 0; x < StripeLength; x++)
            {
                // Dark edges around a band of slanted light and dark stripes.
                Color32 pixel;
                // Rows 0–2 and 13–15 edge both sides of the band, since v runs 0 to 1 across the
                // width; between them (x + 2y) mod 64 splits each row into 32 light and 32 dark
                // texels, shifted two per row to slant the stripes.
                if (y < 3 || y >= 13)
                {
                    pixel = new Color32(0, 0, 0, 220);
                }
                else if ((x + y * 2) % StripeLength < 32)
                {
                    pixel = new Color32(255, 255, 255, 255);
                }
                else
                {
                    pixel = new Color32(40, 60, 70, 235);
                }

                pixels[(y * StripeLength) + x] = pixel;
            }
        }

        stripes.SetPixels32(pixels);
        stripes.Apply();
        return stripes;
    }
}
