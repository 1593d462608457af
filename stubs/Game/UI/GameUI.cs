// Stand-in for small pieces of the game's UI: the mouse-over-window test, the brake display's
// handbrake colour, the dropdown colour picker, the camera selector with its strategy camera
// that follows a car, and the car inspector.
using System;
using Model;
using UnityEngine;

namespace UI
{
    public static class GameInput
    {
        // The window is shown and the mouse is inside its rect.
        public static bool IsMouseOverGameWindow(Windows.Window window)
        {
            if (window == null || !window.IsShown) return false;
            var rt = window.transform as RectTransform;
            return rt == null || RectTransformUtility.RectangleContainsScreenPoint(rt, Input.mousePosition, null);
        }
    }

    public class TrainBrakeDisplay : MonoBehaviour
    {
        public Color handbrakeAppliedColor = new Color(0.95f, 0.45f, 0.1f);
    }

    public class DropdownColorPicker : MonoBehaviour
    {
        Action<string> _onPick;
        public string CurrentHex { get; private set; }

        public void Configure(string hex, Action<string> onPick)
        {
            CurrentHex = hex;
            _onPick = onPick;
        }

        // What choosing a colour in the dropdown does.
        public void Pick(string hex)
        {
            CurrentHex = hex;
            _onPick?.Invoke(hex);
        }
    }

    public class StrategyCameraController : MonoBehaviour
    {
        Car _followCar;
        public Car FollowCar { get => _followCar != null ? _followCar : null; set => _followCar = value; }

        void LateUpdate()
        {
            var car = FollowCar;
            if (car != null) transform.position = car.transform.position + new Vector3(0f, 30f, -30f);
        }
    }

    public class CameraSelector : MonoBehaviour
    {
        public static CameraSelector shared;
        public StrategyCameraController strategyCamera;

        void Awake()
        {
            shared = this;
            var go = new GameObject("Strategy Camera");
            go.transform.SetParent(transform, false);
            strategyCamera = go.AddComponent<StrategyCameraController>();
        }

        void OnDestroy() { if (shared == this) shared = null; }

        public void FollowCar(Car car) => strategyCamera.FollowCar = car;
    }
}

namespace UI.CarInspector
{
    public static class CarInspector
    {
        static Car _lastShown;
        public static Car LastShown => _lastShown != null ? _lastShown : null;
        public static int ShowCount { get; private set; }

        public static void Show(Car car)
        {
            _lastShown = car;
            ShowCount++;
        }
    }
}
