using System.Linq;
using Game.Messages;
using Game.State;
using MapEnhancer.UMM;
using Model;
using Model.AI;
using UI.Map;
using UnityEngine;

namespace MapEnhancer;

/// <summary>
/// Sends the selected locomotive's waypoint orders from clicks on the map while dispatch mode is
/// held, and marks each order with a pulse where it was given.
/// </summary>
public static class LocomotiveDispatchManager
{
	private static readonly Color DispatchColor = new(0.2f, 0.95f, 1f, 1f);
	private static readonly Color CancelColor = new(1f, 0.75f, 0.2f, 1f);

	/// <summary>
	/// The selected car when it is a locomotive, else null.
	/// </summary>
	public static BaseLocomotive GetSelectedLocomotive()
	{
		var trainController = TrainController.Shared;
		return trainController != null ? trainController.SelectedCar as BaseLocomotive : null;
	}

	/// <summary>
	/// The same test MapDispatchPointer shows its reticle by: the setting on, the dispatch key or
	/// Caps Lock held, and the mouse over the shown map.
	/// </summary>
	internal static bool IsDispatchHeld()
	{
		var window = MapWindow.instance;
		if (window == null || window._window == null || window.mapDrag == null)
		{
			return false;
		}

		bool held = (Loader.Settings?.EnableLocomotiveDispatch ?? false) &&
			((Loader.Settings?.LocomotiveDispatchKey?.Held() ?? false) || Input.GetKey(KeyCode.CapsLock));
		return held && window._window.IsShown && window.mapDrag._pointerOver && UI.GameInput.IsMouseOverGameWindow(window._window);
	}

	/// <summary>
	/// Takes this frame's clicks while dispatch is held; returns false when it is not held, so the
	/// clicks go elsewhere.
	/// </summary>
	internal static bool HandleInput()
	{
		if (!IsDispatchHeld())
		{
			return false;
		}

		if (Input.GetMouseButtonDown(0))
		{
			Dispatch();
		}
		else if (Input.GetMouseButtonDown(1))
		{
			Cancel();
		}

		return true;
	}

	private static void Dispatch()
	{
		var locomotive = GetSelectedLocomotive();
		var window = MapWindow.instance;
		if (locomotive == null)
		{
			return;
		}

		var gamePoint = default(Vector3);
		bool onMap = window.TryGetGamePointForViewportNormalizedPoint(window.mapDrag.NormalizedMousePosition(), ref gamePoint);
		OrderWaypoint waypoint;
		var car = MapEnhancer.CarUnderMouse();
		if (car != null)
		{
			// A car of the locomotive's own consist is no couple target.
			if (locomotive.EnumerateCoupled().Contains(car))
			{
				return;
			}

			waypoint = new OrderWaypoint(car.Location, car.id);
			if (!onMap)
			{
				gamePoint = car.GetCenterPosition(Track.Graph.Shared);
			}
		}
		else
		{
			var camera = MapBuilder.Shared != null ? MapBuilder.Shared.mapCamera : null;
			float radius = camera != null ? Mathf.Max(30f, camera.orthographicSize * 0.05f) : 30f;
			var location = onMap ? MapEnhancer.Instance?.LocationFromGamePoint(gamePoint, radius) : null;
			if (!location.HasValue || !location.Value.IsValid)
			{
				return;
			}

			waypoint = new OrderWaypoint(location.Value);
		}

		if (Loader.Settings != null && Loader.Settings.AutoReleaseHandbrakesOnDispatch)
		{
			foreach (var coupled in locomotive.EnumerateCoupled())
			{
				if (coupled.air != null && coupled.air.handbrakeApplied)
				{
					CarPropertyChanges.SetHandbrake(coupled, false);
				}
			}
		}

		StateManager.ApplyLocal(new AutoEngineerCommand(locomotive.id, AutoEngineerMode.Waypoint, true, 45, waypoint));
		MapDispatchPulse.Show(gamePoint, DispatchColor);
	}

	private static void Cancel()
	{
		var locomotive = GetSelectedLocomotive();
		var window = MapWindow.instance;
		if (locomotive == null)
		{
			return;
		}

		var orders = new AutoEngineerPersistence(locomotive.KeyValueObject).Orders;
		StateManager.ApplyLocal(new AutoEngineerCommand(locomotive.id, orders.Mode, orders.Forward, orders.MaxSpeedMph, null));
		var gamePoint = default(Vector3);
		if (window.TryGetGamePointForViewportNormalizedPoint(window.mapDrag.NormalizedMousePosition(), ref gamePoint))
		{
			MapDispatchPulse.Show(gamePoint, CancelColor);
		}
	}
}
