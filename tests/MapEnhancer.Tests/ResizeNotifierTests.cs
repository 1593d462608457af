/*
 * Checks that resizing a RectTransform with a ResizeNotifier attached passes that same
 * RectTransform to the event's handlers and, with debug logging on, writes a line naming the
 * object to the mod's log.
 */
using MapEnhancer.UMM;
using UnityEngine;
using Xunit;

namespace MapEnhancer.Tests;

public class ResizeNotifierTests
{
	[Fact]
	public void ResizingTheRectTransformRaisesTheEventAndLogsWhileDebugging()
	{
		using var host = new ModHost(activate: false);
		Loader.Settings.EnableDebugLogging = true;
		var panel = new GameObject("Panel", typeof(RectTransform));
		var notifier = panel.AddComponent<ResizeNotifier>();
		RectTransform raised = null;
		notifier.RectTransformDimensionsChanged += rt => raised = rt;

		((RectTransform)panel.transform).sizeDelta = new Vector2(300, 200);

		Assert.Same(panel.transform, raised);
		Assert.Contains("RectTransformDimensionsChange fired on Panel", host.Mod.Logger.Lines);
	}
}
