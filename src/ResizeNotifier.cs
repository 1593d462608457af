using System;
using MapEnhancer.UMM;
using UnityEngine;

namespace MapEnhancer;

/// <summary>
/// Notifies when the RectTransform of the game object that has this component attached changes its dimensions.
/// </summary>
public class ResizeNotifier : MonoBehaviour
{
    private RectTransform _rectTransform;
    public event Action<RectTransform> RectTransformDimensionsChanged;

    private void Awake()
    {
        // Cached once. If there is no RectTransform, handlers receive null.
        _rectTransform = GetComponent<RectTransform>();
    }

    /// <summary>
    /// Unity calls this when the RectTransform's size changes.
    /// </summary>
    private void OnRectTransformDimensionsChange()
    {
        Loader.LogDebug($"RectTransformDimensionsChange fired on {name}");
        RectTransformDimensionsChanged?.Invoke(_rectTransform);
    }
}
