// Stand-in for the game's train controller (the cars in the world, the selection, coupling) and
// its helpers for layers and the game-to-world coordinate offset.
using System.Collections.Generic;
using System.Linq;
using Model;
using Track;
using UnityEngine;

namespace Helpers
{
    public static class Layers
    {
        public const int Map = 8;
    }

    public static class WorldTransformer
    {
        // World position = game position + Offset.
        public static Vector3 Offset = Vector3.zero;
        public static Vector3 GameToWorld(Vector3 gamePosition) => gamePosition + Offset;
        public static Vector3 WorldToGame(Vector3 worldPosition) => worldPosition - Offset;
    }
}

public class TrainController : MonoBehaviour
{
    static TrainController _shared;
    public static TrainController Shared { get => _shared != null ? _shared : null; set => _shared = value; }

    public UI.Map.MapIcon locomotiveMapIconPrefab;
    readonly List<Car> _cars = new List<Car>();
    Car _selectedCar;

    public IReadOnlyCollection<Car> Cars => _cars.Where(c => c != null).ToList();
    public Car SelectedCar { get => _selectedCar != null ? _selectedCar : null; set => _selectedCar = value; }
    public BaseLocomotive SelectedLocomotive => SelectedCar as BaseLocomotive;

    void Awake() { if (Shared == null) Shared = this; }
    void OnDestroy() { if (_shared == this) _shared = null; }

    // Creates the car on its own object at `location` (its A end) and registers it.
    public T AddCar<T>(string id, string reportingMark, string roadNumber, Location location, string displayName = null) where T : Car
    {
        var car = new GameObject(id).AddComponent<T>();
        car.id = id;
        car.Ident = new CarIdent(reportingMark, roadNumber);
        if (displayName != null) car.DisplayName = displayName;
        car.Location = location;
        _cars.Add(car);
        return car;
    }

    // Couples the two ends with hoses joined and anglecocks open; both cars' sets become one.
    public void Couple(Car a, Car.LogicalEnd endA, Car b, Car.LogicalEnd endB)
    {
        if (a.CoupledTo(endA) != null) a.ApplyEndGearChange(endA, Car.EndGearStateKey.Cock, 1f);
        if (b.CoupledTo(endB) != null) b.ApplyEndGearChange(endB, Car.EndGearStateKey.Cock, 1f);
        a.SetCoupled(endA, b);
        b.SetCoupled(endB, a);
        a.ApplyEndGearChange(endA, Car.EndGearStateKey.Anglecock1, 1f);
        b.ApplyEndGearChange(endB, Car.EndGearStateKey.Anglecock1, 1f);
        a.SetGladhands(endA, true);
        b.SetGladhands(endB, true);
        CarSet.Form(a, endA == Car.LogicalEnd.A ? Car.LogicalEnd.B : Car.LogicalEnd.A);
    }

    internal Car CarForId(string id) => id == null ? null : _cars.FirstOrDefault(c => c != null && c.id == id);
    internal void Remove(Car car) { _cars.Remove(car); if (_selectedCar == car) _selectedCar = null; }
}
