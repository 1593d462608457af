using System;

namespace MapEnhancer;

/// <summary>
/// The conditions the rolling stock alerts track, one bit each, so a car can hold several.
/// </summary>
[Flags]
public enum HopaAlertType
{
	None = 0,
	Hotbox = 1 << 0,
	LowOil = 1 << 1,
	Handbrake = 1 << 2,
	AirLeak = 1 << 3,
	Derailment = 1 << 4,
}

/// <summary>
/// In the order of the settings window's overlay dropdown, whose index is cast to this enum.
/// </summary>
public enum TrackOverlayMode
{
	Routes,
	Grade,
	TrackClass,
	Condition,
	Vegetation,
}

/// <summary>
/// In the order of the settings window's MoW colour mode dropdown.
/// </summary>
public enum MoWTrackColorMode
{
	UseIndustryColor,
	SeparateMoWTrackColor,
}
