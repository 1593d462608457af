/*
 * Drives the mod's settings window through its UI controls and checks what reaches Loader.Settings
 * and Settings.xml. Each test builds a fresh ModHost, opens the window with the map toolbar's ME
 * button or Ctrl+M, and acts on controls found by their labels. Saved reads the file back with
 * XmlSerializer and Xml serializes a settings object the same way, so whole settings can be
 * compared as text. Some checks run a frame first, because rows and shown text change only when
 * the window rebuilds.
 */
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using MapEnhancer.Helpers;
using MapEnhancer.UMM;
using UI.Builder;
using UI.Map;
using UI.Windows;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Xunit;
using Settings = MapEnhancer.UMM.Loader.MapEnhancerSettings;

namespace MapEnhancer.Tests;

public class SettingsWindowTests
{
	const string Id = MapEnhancerSettingsWindow.WindowIdentifier;

	/// <summary>
	/// Single throws unless exactly one toolbar button is labelled ME, and Window fails its
	/// assertion unless the window is then registered under the identifier.
	/// </summary>
	static GameObject OpenWithButton()
	{
		MapToolbar.Buttons.Single(b => b.Label == "ME").Click();
		return ModHost.Window(Id);
	}

	/// <summary>
	/// Holds both keys for one frame, then releases them and runs another, so the shortcut is seen
	/// as one press; each call toggles the window.
	/// </summary>
	static void CtrlM()
	{
		Input.SetKey(KeyCode.LeftControl, true);
		Input.SetKey(KeyCode.M, true);
		ModHost.Frames();
		Input.SetKey(KeyCode.M, false);
		Input.SetKey(KeyCode.LeftControl, false);
		ModHost.Frames();
	}

	static string Xml(Settings settings)
	{
		using var writer = new StringWriter();
		new XmlSerializer(typeof(Settings)).Serialize(writer, settings);
		return writer.ToString();
	}

	/// <summary>
	/// Reads the file on every call, so it shows only what has been saved, not what a control has
	/// changed in memory.
	/// </summary>
	static Settings Saved(ModHost host)
	{
		using var reader = new StreamReader(host.SettingsPath);
		return (Settings)new XmlSerializer(typeof(Settings)).Deserialize(reader);
	}

	/// <summary>
	/// A key binding row holds two dropdowns: index 0 picks the modifier and index 1 the key, as
	/// the tests below use them.
	/// </summary>
	static UIControl[] Dropdowns(GameObject window, string field) =>
		UIControl.All(ModHost.Control(window, field).gameObject).Where(c => c.Kind == "Dropdown").ToArray();

	[Fact]
	public void ChangesMadeInTheWindowAreSavedAndShownAgainAfterTheModLoadsAnew()
	{
		string saved;
		using (var host = new ModHost())
		{
			var window = OpenWithButton();
			Assert.True(WindowManager.Shared.IsShown(Id));
			ModHost.Control(window, "Double Click Switches").Click();
			ModHost.Control(window, "Track Line Thickness").Release(3f);
			CtrlM();
			Assert.False(WindowManager.Shared.IsShown(Id));
			// The text is copied here because Dispose deletes the folder.
			saved = File.ReadAllText(host.SettingsPath);
		}

		// The new host writes the saved text as Settings.xml before loading the mod, so the
		// reopened window must show the earlier choices.
		using var again = new ModHost(settingsXml: saved);
		CtrlM();
		Assert.True(WindowManager.Shared.IsShown(Id));
		var reopened = ModHost.Window(Id);
		Assert.Equal("True", ModHost.Control(reopened, "Double Click Switches").Text);
		Assert.Equal("3.00", ModHost.Control(reopened, "Track Line Thickness").Text);
		CtrlM();
		Assert.False(WindowManager.Shared.IsShown(Id));
	}

	[Fact]
	public void EachKindOfControlWritesItsSettingAndSavesIt()
	{
		using var host = new ModHost();
		var window = OpenWithButton();

		ModHost.Control(window, "Anti-Aliasing (MSAA)").SelectIndex(3);
		Assert.Equal(MsaaQuality._8x, Saved(host).MSAA);
		ModHost.Control(window, "Active Map Overlay").SelectIndex(1);
		Assert.Equal(TrackOverlayMode.Grade, Saved(host).Overlay);
		// Picking the Grade overlay also turns on EnableGradeColorOverlay in the saved file.
		Assert.True(Saved(host).EnableGradeColorOverlay);
		ModHost.Control(window, "MoW Track Colour Mode").SelectIndex(1);
		Assert.Equal(MoWTrackColorMode.SeparateMoWTrackColor, Saved(host).MoWTrackColorMode);

		// Dragging changes the setting; only the release saves it.
		var slider = ModHost.Control(window, "Junction Marker Scale");
		// Drag writes Loader.Settings at once, while the file keeps its old value of 1 until
		// Release saves 1.75.
		slider.Drag(1.5f);
		Assert.Equal(1.5f, Loader.Settings.JunctionMarkerScale);
		Assert.Equal(1f, Saved(host).JunctionMarkerScale);
		slider.Release(1.75f);
		Assert.Equal(1.75f, Saved(host).JunctionMarkerScale);

		// The 3.0% button sets GradeMarkerMinIntensity to 3; after a frame the Slope Pointer Scale
		// row shows that text.
		ModHost.Control(window, "3.0%").Click();
		Assert.Equal(3f, Saved(host).GradeMarkerMinIntensity);
		ModHost.Frames();
		Assert.Equal("3.0%", ModHost.Control(window, "Slope Pointer Scale").Text);

		// A picked colour is saved, hex that does not parse is ignored, Reset brings the default back.
		var colour = ModHost.Control(window, "Mainline Track Color");
		colour.PickColor("#102030");
		ColorHelper.TryColorFromHex("#102030", out var picked);
		Assert.Equal(picked, Saved(host).TrackColorMainline);
		// Neither five hex digits nor a non-hex word changes the colour, in memory or on disk.
		colour.PickColor("#10203");
		colour.PickColor("nothex");
		Assert.Equal(picked, Loader.Settings.TrackColorMainline);
		Assert.Equal(picked, Saved(host).TrackColorMainline);
		// Reset is looked up inside the colour row, so it restores only this colour and shows its
		// default as hex.
		ModHost.Control(colour.gameObject, "Reset").Click();
		Assert.Equal(Settings.TrackColorMainlineOrig, Saved(host).TrackColorMainline);
		Assert.Equal(ColorHelper.HexFromColor(Settings.TrackColorMainlineOrig), colour.Text);

		var binding = Dropdowns(window, "Toggle Settings Window");
		binding[0].SelectIndex(1);
		// Finds F5's position in the key list rather than assuming an index.
		binding[1].SelectIndex(binding[1].Options.ToList().IndexOf("F5"));
		Assert.Equal("Shift+F5", Saved(host).mapSettingsToggle.ToString());
	}

	[Fact]
	public void ValuesTheControlsDoNotListAreShownAsTheirFallbackAndKeptUntilPicked()
	{
		using var host = new ModHost(settingsXml: Xml(new Settings { mapToggle = new KeyBinding { keyCode = KeyCode.Numlock, modifiers = 4 } }));
		// This value is not among the dropdown's options.
		Loader.Settings.MSAA = (MsaaQuality)16;
		var window = OpenWithButton();

		var msaa = ModHost.Control(window, "Anti-Aliasing (MSAA)");
		Assert.Equal("4x", msaa.Text);
		// The dropdown shows 4x as its fallback, yet the setting keeps the unlisted value until an
		// option is picked.
		Assert.Equal((MsaaQuality)16, Loader.Settings.MSAA);
		msaa.SelectIndex(3);
		Assert.Equal(MsaaQuality._8x, Saved(host).MSAA);

		var keys = Dropdowns(window, "Toggle Map (Maximize)");
		// The unlisted key Numlock is inserted after None, at index 1, and selected.
		Assert.Equal(new[] { "None", "Numlock", "A" }, keys[1].Options.Take(3).ToArray());
		Assert.Equal(1, keys[1].SelectedIndex);
		keys[0].SelectIndex(2);
		Assert.Equal("Ctrl+Numlock", Saved(host).mapToggle.ToString());
		ModHost.Frames();
		// After the rebuild frame the key dropdown still holds Numlock, so only picking index 2
		// replaces it with A.
		keys = Dropdowns(window, "Toggle Map (Maximize)");
		Assert.Equal("Numlock", keys[1].Text);
		keys[1].SelectIndex(2);
		Assert.Equal("Ctrl+A", Saved(host).mapToggle.ToString());
	}

	[Fact]
	public void ResetButtonsWriteTheDefaultsOfANewSettingsObject()
	{
		using var host = new ModHost();
		var settings = Loader.Settings;
		// Moves every instance field off its default by type, with enums swapped between 0 and 1,
		// so each Reset below has something to undo.
		foreach (var field in typeof(Settings).GetFields().Where(f => !f.IsStatic))
		{
			object value = field.GetValue(settings);
			field.SetValue(settings, value switch
			{
				bool b => !b,
				float f => f + 1f,
				Color => Color.black,
				KeyBinding => new KeyBinding { keyCode = KeyCode.Q, modifiers = 4 },
				_ => System.Enum.ToObject(field.FieldType, (int)value == 1 ? 0 : 1),
			});
		}
		settings.Save(null);
		// Comparing the written object with the file read back checks that every field round-trips
		// before the resets run.
		Assert.Equal(Xml(settings), Xml(Saved(host)));
		var defaults = new Settings();
		var window = OpenWithButton();

		ModHost.Control(window, "Reset Track Colors to Defaults").Click();
		Assert.Equal(defaults.MoWTrackColor, Saved(host).MoWTrackColor);
		Assert.Equal(defaults.TrackColorUnreachable, Saved(host).TrackColorUnreachable);
		ModHost.Control(window, "Reset Grade Colors to Defaults").Click();
		Assert.Equal(defaults.GradeColorAbove3, Saved(host).GradeColorAbove3);
		ModHost.Control(window, "Reset Keybindings to Defaults").Click();
		Assert.Equal(new[] { "Z", "Shift+Z", "Ctrl+Z", "Ctrl+M", "CapsLock" },
			new[] { Saved(host).mapToggle, Saved(host).mapFollow, Saved(host).mapRecenter, Saved(host).mapSettingsToggle, Saved(host).LocomotiveDispatchKey }
				.Select(k => k.ToString()).ToArray());

		// Reset All must leave the file equal, field for field, to a new Settings object.
		ModHost.Control(window, "Reset All Settings to Defaults").Click();
		Assert.Equal(Xml(defaults), Xml(Saved(host)));
	}

	[Fact]
	public void RowsThatDependOnASettingComeAndGoWithTheRebuild()
	{
		using var host = new ModHost();
		var window = OpenWithButton();
		Assert.Null(UIControl.Find(window, "MoW Track Colour"));

		// Toggles and selections change settings at once, but the rows change only on the next
		// frame's rebuild, so Monitor Hotbox is still found before it.
		ModHost.Control(window, "Monitor Operational Alerts").SetToggle(false);
		ModHost.Control(window, "MoW Track Colour Mode").SelectIndex(1);
		Assert.NotNull(UIControl.Find(window, "  • Monitor Hotbox"));
		ModHost.Frames();
		Assert.NotNull(UIControl.Find(window, "MoW Track Colour"));
		Assert.Null(UIControl.Find(window, "  • Monitor Hotbox"));
		Assert.NotNull(UIControl.Find(window, "Show Hotbox Indicators"));

		ModHost.Control(window, "Monitor Operational Alerts").SetToggle(true);
		ModHost.Control(window, "Enable HOPA Map Indicators").SetToggle(false);
		ModHost.Control(window, "MoW Track Colour Mode").SelectIndex(0);
		ModHost.Frames();
		Assert.Null(UIControl.Find(window, "MoW Track Colour"));
		Assert.NotNull(UIControl.Find(window, "  • Monitor Derailment"));
		// With HOPA indicators off, the Alert Indicator Scale row is gone.
		Assert.Null(UIControl.Find(window, "Alert Indicator Scale"));
	}

	[Fact]
	public void WithoutSettingsTheWindowShowsOnlyItsPlaceholderTitle()
	{
		using var host = new ModHost();
		// Reflection sets Loader.Settings to null, so the window builds with no settings object.
		typeof(Loader).GetProperty(nameof(Loader.Settings)).SetValue(null, null);
		var window = OpenWithButton();
		var controls = UIControl.All(window);
		// Assert.Single fails unless the window holds exactly one control.
		Assert.Equal("Title", Assert.Single(controls).Kind);
		Assert.Equal("Settings unavailable", controls[0].Text);
	}
}
