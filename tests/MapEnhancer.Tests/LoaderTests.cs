/*
 * Tests the loader's lifecycle. Turning the mod on creates the "[MapEnhancer]" object, the Alerts
 * and ME toolbar buttons and two registered windows, and turning it off removes them. Replacing
 * the map's managers brings all of these back with a single alert collector, and LogDebug writes
 * only while debug logging is on.
 */
using System.Linq;
using MapEnhancer.UMM;
using UI.Map;
using UI.Windows;
using UnityEngine;
using Xunit;

namespace MapEnhancer.Tests;

public class LoaderTests
{
	[Fact]
	public void TurningTheModOnPutsUpItsButtonsAndWindowsAndOffTakesThemDown()
	{
		using var host = new ModHost();
		Assert.Equal("[MapEnhancer]", Object.FindObjectOfType<MapEnhancer>().gameObject.name);
		Assert.Equal(new[] { "Alerts", "ME" }, MapToolbar.Buttons.Select(b => b.Label).OrderBy(l => l).ToArray());
		Assert.Contains(MapEnhancerSettingsWindow.WindowIdentifier, WindowManager.Shared.RegisteredIdentifiers);
		Assert.Contains("modder.mapenhancer.rollingstockalerts", WindowManager.Shared.RegisteredIdentifiers);

		host.Mod.SetActive(false);
		ModHost.Frames();
		Assert.Empty(MapToolbar.Buttons);
		Assert.Null(MapEnhancer.Instance);
		Assert.Null(Object.FindObjectOfType<MapEnhancer>());
	}

	[Fact]
	public void AReplacedMapGetsTheWindowsButtonsPointerAndOverlayAgain()
	{
		using var host = new ModHost();
		// Only the window manager and map window are recreated below, not the map builder. Two
		// frames later the mod must have set itself up again on the new objects.
		Object.Destroy(WindowManager.Shared.gameObject);
		Object.Destroy(MapWindow.instance.gameObject);
		Object.Destroy(MapBuilder.Shared.gameObject);
		ModHost.Frames();
		new GameObject("Windows").AddComponent<WindowManager>();
		new GameObject("Map").AddComponent<MapWindow>();
		ModHost.Frames(2);

		Assert.Contains(MapEnhancerSettingsWindow.WindowIdentifier, WindowManager.Shared.RegisteredIdentifiers);
		Assert.Contains("modder.mapenhancer.rollingstockalerts", WindowManager.Shared.RegisteredIdentifiers);
		Assert.Equal(new[] { "Alerts", "ME" }, MapToolbar.Buttons.Select(b => b.Label).OrderBy(l => l).ToArray());
		Assert.NotNull(MapDispatchPointer.Instance);
		Assert.NotNull(MapRouteOverlay.Instance);
		// Setting up again must not leave a second alert collector behind.
		Assert.Single(Object.FindObjectsOfType<HopaAlertCollector>());
	}

	[Fact]
	public void DebugLinesAreLoggedOnlyWhileDebugLoggingIsOn()
	{
		// The mod is not activated, so logging is checked apart from the rest of the mod's setup.
		using var host = new ModHost(activate: false);
		Loader.LogDebug("quiet");
		Loader.Settings.EnableDebugLogging = true;
		Loader.LogDebug("loud");
		Assert.DoesNotContain("quiet", host.Mod.Logger.Lines);
		Assert.Contains("loud", host.Mod.Logger.Lines);
	}
}
