/*
 * After the game and the mod's first frames, opens the rolling stock alerts window from the map
 * toolbar, expands its groups, lists its titles, sections, fields and buttons, then prints any
 * exceptions the engine caught before turning the mod off.
 */
using System;
using System.Linq;
using Example;
using UI.Builder;
using UI.Map;
using UI.Windows;
using UnityEngine;
using UnityModManagerNet;

// Plays the game (a small railroad) and the mod loader, runs a few seconds of frames, and prints
// what the mod put up.
ExampleRailroad.Build();
var mod = UnityModManager.LoadMod(AppContext.BaseDirectory);
mod.SetActive(true);
// At the default step of 1/60 s, 180 frames are three seconds of game time.
EngineHost.RunFrames(180);

Console.WriteLine("Toolbar buttons:");
foreach (var button in MapToolbar.Buttons)
	Console.WriteLine($"  {button.Label}");
Console.WriteLine("Registered windows:");
foreach (var identifier in WindowManager.Shared.RegisteredIdentifiers)
	Console.WriteLine($"  {identifier}");

MapToolbar.Buttons.First(b => b.Label == "Alerts").Click();
EngineHost.RunFrame();
WindowManager.Shared.TryGetWindow("modder.mapenhancer.rollingstockalerts", out var window);
UIControl.Find(window.gameObject, "Expand All Groups").Click();
EngineHost.RunFrames(2);
Console.WriteLine($"Alerts window \"{window.Title}\":");
foreach (var control in UIControl.All(window.gameObject).Where(c => c.Kind is "Field" or "Button" or "Title" or "Section"))
	Console.WriteLine($"  [{control.Kind}] {control.Label}{(string.IsNullOrEmpty(control.Text) ? "" : ": " + control.Text.Replace("\n", " | "))}");
foreach (var error in EngineHost.Errors)
	Console.WriteLine($"Engine error: {error.Message}");
mod.SetActive(false);
