using System;
using System.IO;
using Example;
using UI.Builder;
using UI.Common;
using UI.Map;
using UI.Windows;
using UnityEngine;
using UnityModManagerNet;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MapEnhancer.Tests;

/// <summary>
/// The host as a test sees it: a fresh engine, the example railroad, and the mod loaded by the
/// loader stand-in from an Info.json in a folder of the test's own, where Settings.xml is kept.
/// </summary>
public sealed class ModHost : IDisposable
{
	public readonly ExampleRailroad Railroad;
	public readonly UnityModManager.ModEntry Mod;
	public readonly string Folder;

	public ModHost(bool activate = true, string settingsXml = null)
	{
		EngineHost.Reset();
		Toast.Presented.Clear();
		Folder = Directory.CreateTempSubdirectory("mapenhancer-").FullName;
		File.Copy(Path.Combine(AppContext.BaseDirectory, "Info.json"), Path.Combine(Folder, "Info.json"));
		if (settingsXml != null) File.WriteAllText(SettingsPath, settingsXml);
		Railroad = ExampleRailroad.Build();
		// The mod's assembly is the one the tests reference; the loader takes it by name.
		_ = typeof(MapEnhancer).Assembly;
		Mod = UnityModManager.LoadMod(Folder);
		if (activate)
		{
			Mod.SetActive(true);
			EngineHost.RunFrame();
		}
	}

	public string SettingsPath => Path.Combine(Folder, "Settings.xml");

	public static void Frames(int count = 1) => EngineHost.RunFrames(count);

	/// <summary>Shows the map and puts the mouse over the given game point on it.</summary>
	public static void MouseOverMap(Vector3 gamePoint)
	{
		var window = MapWindow.instance;
		window.Show();
		var viewport = MapBuilder.Shared.mapCamera.WorldToViewportPoint(global::Helpers.WorldTransformer.GameToWorld(gamePoint));
		var size = ((RectTransform)window.mapDrag.transform).rect.size;
		Input.mousePosition = new Vector3(viewport.x * size.x, viewport.y * size.y, 0);
		window.mapDrag._pointerOver = true;
	}

	public static void Click(int button)
	{
		Input.SetMouseButton(button, true);
		Frames();
		Input.SetMouseButton(button, false);
		Frames();
	}

	public static GameObject Window(string identifier)
	{
		Assert.True(WindowManager.Shared.TryGetWindow(identifier, out var window), identifier);
		return window.gameObject;
	}

	public static UIControl Control(GameObject root, string label)
	{
		var control = UIControl.Find(root, label);
		Assert.True(control != null, $"no control \"{label}\"");
		return control;
	}

	public void Dispose()
	{
		if (Mod.Active) Mod.SetActive(false);
		EngineHost.Reset();
		Input.mousePosition = Vector3.zero;
		Directory.Delete(Folder, true);
	}
}
