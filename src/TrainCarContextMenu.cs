/*
 * Builds and shows the shared context menu for one car, with buttons for inspecting, selecting,
 * following, handbrakes, brake bleeding, consist air hoses and cutting cars off behind a
 * locomotive. Most buttons depend on settings flags. Labels and which buttons appear are decided
 * from state read when Show runs, and the button delegates capture those values, so clicking acts
 * on the state from when the menu was built. Consist actions loop over the car's set.
 * CutBehindLocomotive instead walks couplings outward with GetLocomotiveUnit, secures the cut cars
 * with ApplySmartHandbrakes (sized by CalculateRequiredHandbrakes from average grade), then closes
 * anglecocks and separates the hoses.
 */
using System.Collections.Generic;
using System.Linq;
using MapEnhancer.UMM;
using Model;
using UI;
using UI.ContextMenu;
using UI.Common;

namespace MapEnhancer;

/// <summary>
/// Holds no state of its own; every method reads the game's shared singletons and the car graph at
/// call time.
/// </summary>
public static class TrainCarContextMenu
{
    /// <summary>
    /// Returns silently if the car or the shared menu is missing; otherwise clears the menu,
    /// rebuilds every button for this car and shows it titled with the car's name.
    /// </summary>
    public static void Show(Car car)
    {
        if (car == null)
        {
            return;
        }

        ContextMenu menu = ContextMenu.Shared;
        if (menu == null)
        {
            return;
        }

        // An already visible menu is hidden before its buttons are cleared and replaced for this
        // car.
        if (ContextMenu.IsShown)
        {
            menu.Hide();
        }

        menu.Clear();

        Loader.MapEnhancerSettings settings = Loader.Settings;
        var trainController = TrainController.Shared;
        // Both flags are read once here and captured by the delegates below, so the toggle
        // direction is fixed at build time: if the car was selected then, clicking Deselect sets
        // SelectedCar to null even if the selection changed in the meantime.
        bool isSelected = trainController != null && trainController.SelectedCar == car;
        var cameraSelector = CameraSelector.shared;
        bool isFollowing = cameraSelector != null && cameraSelector.strategyCamera != null && cameraSelector.strategyCamera.FollowCar == car;

        // === Car Actions ===
        if (settings != null && settings.ContextMenuShowInspect)
        {
            // When settings are null, Inspect, Select and Follow are all omitted, whereas the
            // consist and locomotive options below treat missing settings as enabled.
            menu.AddButton(ContextMenuQuadrant.General, "Inspect", SpriteName.Inspect, delegate { UI.CarInspector.CarInspector.Show(car); });
        }

        if (settings != null && settings.ContextMenuShowSelect)
        {
            menu.AddButton(ContextMenuQuadrant.General, isSelected ? "Deselect Car" : "Select Car", SpriteName.Select, delegate
            {
                if (trainController != null)
                {
                    trainController.SelectedCar = isSelected ? null : car;
                }
            });
        }

        if (settings != null && settings.ContextMenuShowFollow)
        {
            menu.AddButton(ContextMenuQuadrant.General, isFollowing ? "Stop Follow" : "Follow Car", SpriteName.Follow, delegate
            {
                // Re-reads CameraSelector.shared at click time rather than the captured local, and
                // does nothing if it no longer exists.
                if (CameraSelector.shared != null)
                {
                    if (isFollowing)
                    {
                        if (CameraSelector.shared.strategyCamera != null)
                        {
                            CameraSelector.shared.strategyCamera.FollowCar = null;
                        }
                    }
                    else
                    {
                        CameraSelector.shared.FollowCar(car);
                    }
                }
            });
        }

        // === Braking ===
        bool handbrakeApplied = car.air != null && car.air.handbrakeApplied;
        // This button is added whatever the settings say; a car with no air component reads as
        // released, so it offers Apply Handbrake.
        menu.AddButton(ContextMenuQuadrant.Brakes, handbrakeApplied ? "Release Handbrake" : "Apply Handbrake", SpriteName.Handbrake, delegate
        {
            CarPropertyChanges.SetHandbrake(car, !handbrakeApplied);
        });

        // A missing set gives a null consist, and a single-car set gives false, so none of the
        // consist buttons appear for a lone car.
        IReadOnlyList<Car> consist = car.set?.Cars;
        bool inConsist = consist != null && consist.Count > 1;

        if (inConsist && consist != null)
        {
            bool enableConsistBrakes = settings == null || settings.ContextMenuEnableConsistBrakes;
            if (enableConsistBrakes)
            {
                bool smartHandbrakesDefault = settings == null || settings.ContextMenuSmartHandbrakesDefault;
                if (smartHandbrakesDefault)
                {
                    // Computed at build time; it decides whether Release All Handbrakes is offered
                    // alongside Smart Handbrakes.
                    bool anyApplied = consist.Any(c => c != null && c.air != null && c.air.handbrakeApplied);
                    menu.AddButton(ContextMenuQuadrant.Brakes, "Smart Handbrakes", SpriteName.Handbrake, delegate
                    {
                        // ApplySmartHandbrakes skips locomotives and tenders, which is why the
                        // toast says the locomotive is excluded.
                        int applied = ApplySmartHandbrakes(consist);
                        if (applied > 0)
                        {
                            Toast.Present($"Applied {applied} smart handbrake{(applied != 1 ? "s" : "")} on consist (locomotive excluded).", ToastPosition.Bottom);
                        }
                        else
                        {
                            Toast.Present("No rolling stock cars to secure in consist.", ToastPosition.Bottom);
                        }
                    });

                    if (anyApplied)
                    {
                        menu.AddButton(ContextMenuQuadrant.Brakes, "Release All Handbrakes", SpriteName.Handbrake, delegate
                        {
                            int released = 0;
                            // Unlike the smart apply, this loop covers the whole consist, so
                            // handbrakes on locomotives and tenders are released too; only cars
                            // that had one applied are counted.
                            foreach (var c in consist)
                            {
                                if (c != null && c.air != null && c.air.handbrakeApplied)
                                {
                                    CarPropertyChanges.SetHandbrake(c, false);
                                    released++;
                                }
                            }
                            Toast.Present($"Released handbrakes on {released} cars.", ToastPosition.Bottom);
                        });
                    }
                }
                else
                {
                    // If even one car is released the button applies all handbrakes; only when
                    // every car with air is applied does it offer release.
                    bool anyReleased = consist.Any(c => c != null && c.air != null && !c.air.handbrakeApplied);
                    string consistHandbrakesAction = anyReleased ? "Apply Consist Handbrakes" : "Release Consist Handbrakes";
                    menu.AddButton(ContextMenuQuadrant.Brakes, consistHandbrakesAction, SpriteName.Handbrake, delegate
                    {
                        bool targetState = anyReleased;
                        int changed = 0;
                        foreach (var c in consist)
                        {
                            if (c != null && c.air != null)
                            {
                                // Every car with an air component is set and counted, including
                                // locomotives and cars already in the target state.
                                CarPropertyChanges.SetHandbrake(c, targetState);
                                changed++;
                            }
                        }
                        Toast.Present(targetState ? $"Applied handbrakes on {changed} cars." : $"Released handbrakes on {changed} cars.", ToastPosition.Bottom);
                    });
                }
            }
        }

        // Shown only for cars that report bleed support, independent of any settings flag.
        if (CarPropertyChanges.SupportsBleed(car))
        {
            menu.AddButton(ContextMenuQuadrant.Brakes, "Bleed Car", SpriteName.Bleed, delegate
            {
                CarPropertyChanges.SetBleed(car);
                Toast.Present("Brake cylinder bled on " + car.DisplayName + ".", ToastPosition.Bottom);
            });
        }

        if (inConsist && consist != null)
        {
            bool enableConsistBrakes = settings == null || settings.ContextMenuEnableConsistBrakes;
            if (enableConsistBrakes)
            {
                // The Bleed Consist button appears only if at least one car can be bled, and its
                // click bleeds and counts just those cars.
                bool anyCanBleed = consist.Any(c => c != null && CarPropertyChanges.SupportsBleed(c));
                if (anyCanBleed)
                {
                    menu.AddButton(ContextMenuQuadrant.Brakes, "Bleed Consist", SpriteName.Bleed, delegate
                    {
                        int bled = 0;
                        foreach (var c in consist)
                        {
                            if (c != null && CarPropertyChanges.SupportsBleed(c))
                            {
                                CarPropertyChanges.SetBleed(c);
                                bled++;
                            }
                        }
                        Toast.Present($"Bled brake cylinders on {bled} cars.", ToastPosition.Bottom);
                    });
                }
            }
        }

        if (inConsist && consist != null)
        {
            bool enableConsistAir = settings == null || settings.ContextMenuEnableConsistAir;
            if (enableConsistAir)
            {
                // Connect and Disconnect are both offered whenever the flag is on; neither checks
                // whether the consist's air is currently connected.
                menu.AddButton(ContextMenuQuadrant.Brakes, "Connect Consist Air", SpriteName.Anglecock, delegate
                {
                    ConnectConsistAir(consist);
                });
            }

            if (enableConsistAir)
            {
                menu.AddButton(ContextMenuQuadrant.Brakes, "Disconnect Consist Air", SpriteName.Anglecock, delegate
                {
                    DisconnectConsistAir(consist);
                });
            }
        }

        // === Locomotive Functions ===
        if (car is BaseLocomotive loco)
        {
            bool enableLocoOps = settings == null || settings.ContextMenuEnableLocoOperations;
            if (enableLocoOps)
            {
                // Offered only for locomotive cars; when settings are null the option is enabled.
                menu.AddButton(ContextMenuQuadrant.General, "Cut Behind Loco", SpriteName.Anglecock, delegate
                {
                    CutBehindLocomotive(loco);
                });
            }
        }

        // Falls back to reporting mark and road number when the display name is empty, e.g. mark
        // "ABC" with road number "123" gives "ABC 123"; Trim drops the space if either part is
        // empty.
        string menuTitle = !string.IsNullOrEmpty(car.DisplayName) ? car.DisplayName : (car.Ident.ReportingMark + " " + car.Ident.RoadNumber).Trim();
        menu.Show(menuTitle);
    }

    /// <summary>
    /// Calculates required hand brake count based on consist length and track grade.
    /// Steeper grades require more brakes to be secured.
    /// </summary>
    public static int CalculateRequiredHandbrakes(IReadOnlyList<Car> consist)
    {
        // A null or empty list needs no brakes.
        if (consist == null || consist.Count == 0)
        {
            return 0;
        }

        // Null entries still count toward the brake total here, though they are left out of the
        // grade average.
        int count = consist.Count;
        double totalGrade = 0;
        int gradeCarCount = 0;

        foreach (var car in consist)
        {
            if (car != null)
            {
                // The absolute grade is used, so uphill and downhill of the same steepness give
                // the same brake count.
                totalGrade += System.Math.Abs(car.Grade);
                gradeCarCount++;
            }
        }

        double avgGrade = gradeCarCount > 0 ? totalGrade / gradeCarCount : 0.0;
        double baseFraction;

        // Piecewise fraction of cars to brake: 10% up to 0.002, rising linearly to 25% at 0.015,
        // then to 50% at 0.03 and capped there.
        if (avgGrade <= 0.002)
        {
            baseFraction = 0.1;
        }
        else if (avgGrade <= 0.015)
        {
            // E.g. 20 cars at an average grade of 0.0085: 0.1 + 0.15 × (0.0065 / 0.013) = 0.175,
            // so Ceiling(3.5) gives 4 brakes.
            baseFraction = 0.1 + 0.15 * ((avgGrade - 0.002) / 0.013);
        }
        else
        {
            baseFraction = 0.25 + 0.25 * System.Math.Min(1.0, (avgGrade - 0.015) / 0.015);
        }

        int calculated = (int)System.Math.Ceiling(count * baseFraction);
        // Clamps the result to at least 2 (or 1 for a single car) and at most the car count, e.g.
        // 5 cars on level track give Ceiling(0.5) = 1, raised to 2.
        return System.Math.Min(System.Math.Max(count == 1 ? 1 : 2, calculated), count);
    }

    public static bool IsLocomotiveOrTender(Car car)
    {
        if (car == null)
        {
            return false;
        }

        if (car is BaseLocomotive)
        {
            return true;
        }

        // Tenders are found by their car-type flag, since they are not BaseLocomotive instances.
        if (car.CarType?.IsTender == true)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Applies handbrakes to the rolling stock of a consist, alternating between both ends.
    /// Any handbrakes already applied on the rolling stock are released first.
    /// </summary>
    public static int ApplySmartHandbrakes(IReadOnlyList<Car> consist)
    {
        if (consist == null || consist.Count == 0)
        {
            return 0;
        }

        // Filter out locomotives and tenders, maintaining relative physical order (ends)
        List<Car> rollingStock = new List<Car>();
        // Keeps non-null cars that have an air component and are not locomotives or tenders,
        // preserving list order so index 0 and the last index are the two ends.
        foreach (var car in consist)
        {
            if (car != null && car.air != null && !IsLocomotiveOrTender(car))
            {
                rollingStock.Add(car);
            }
        }

        if (rollingStock.Count == 0)
        {
            return 0;
        }

        // Only the rolling stock is passed in, so the count and the average grade ignore the
        // locomotive and tender.
        int desiredCount = CalculateRequiredHandbrakes(rollingStock);
        if (desiredCount == 0)
        {
            return 0;
        }

        // First, release any previously applied handbrakes on the rolling stock
        foreach (var car in rollingStock)
        {
            // Clearing existing handbrakes first leaves exactly the chosen end cars braked
            // afterward.
            if (car.air.handbrakeApplied)
            {
                CarPropertyChanges.SetHandbrake(car, false);
            }
        }

        int applied = 0;
        int westIndex = 0;       // One end starts at index 0 (head of list)
        int eastIndex = rollingStock.Count - 1; // Other end starts at tail of list
        bool applyWest = true;   // Alternate between the two ends

        // Alternates ends inward: with 5 cars and 3 brakes wanted, indices 0, 4 and 1 are set; the
        // index check stops the loop once the two ends meet.
        while (applied < desiredCount && westIndex <= eastIndex)
        {
            if (applyWest)
            {
                CarPropertyChanges.SetHandbrake(rollingStock[westIndex], true);
                westIndex++;
            }
            else
            {
                CarPropertyChanges.SetHandbrake(rollingStock[eastIndex], true);
                eastIndex--;
            }
            applied++;
            applyWest = !applyWest;
        }

        // Counts only brakes newly applied by the loop, not the ones released beforehand.
        return applied;
    }

    /// <summary>
    /// Returns the car the cut is made behind, which is the tender for a steam locomotive with a
    /// tender and otherwise the locomotive, plus the cars coupled beyond it, ordered outward.
    /// </summary>
    public static (Car LocoInUnit, List<Car> TrailingCars) GetLocomotiveUnit(BaseLocomotive loco)
    {
        if (loco is SteamLocomotive steamLoco && steamLoco.hasTender && steamLoco.TryGetTender(out Car tender) && tender != null)
        {
            // Stays at B if the tender is not found coupled to the locomotive at either end.
            Car.LogicalEnd tenderTrailingEnd = Car.LogicalEnd.B;
            if (tender.CoupledTo(Car.LogicalEnd.A) == loco)
            {
                tenderTrailingEnd = Car.LogicalEnd.B;
            }
            else if (tender.CoupledTo(Car.LogicalEnd.B) == loco)
            {
                tenderTrailingEnd = Car.LogicalEnd.A;
            }

            List<Car> trailing = new List<Car>();
            Car current = tender.CoupledTo(tenderTrailingEnd);
            while (current != null)
            {
                trailing.Add(current);
                Car.LogicalEnd previousEnd = Car.LogicalEnd.A;
                Car aOfCurrent = current.CoupledTo(Car.LogicalEnd.A);
                // For each car, the end facing the previous car is found and the walk continues
                // out of the opposite end; the first car's previous car is the tender itself.
                if (trailing.Count == 1)
                {
                    previousEnd = ((aOfCurrent == tender) ? Car.LogicalEnd.A : Car.LogicalEnd.B);
                }
                else
                {
                    Car previousCar = trailing[trailing.Count - 2];
                    previousEnd = ((aOfCurrent == previousCar) ? Car.LogicalEnd.A : Car.LogicalEnd.B);
                }
                current = current.CoupledTo((previousEnd == Car.LogicalEnd.A) ? Car.LogicalEnd.B : Car.LogicalEnd.A);
            }

            return (tender, trailing);
        }

        // Find the end of the locomotive that has trailing cars
        Car.LogicalEnd trailingEnd = Car.LogicalEnd.B;
        Car carAtB = loco.CoupledTo(Car.LogicalEnd.B);
        Car carAtA = loco.CoupledTo(Car.LogicalEnd.A);

        // B is preferred when it holds a non-locomotive car, otherwise A; if neither end qualifies
        // B is used anyway, so a locomotive coupled at B would be walked as a trailing car.
        if (carAtB != null && !(carAtB is BaseLocomotive))
        {
            trailingEnd = Car.LogicalEnd.B;
        }
        else if (carAtA != null && !(carAtA is BaseLocomotive))
        {
            trailingEnd = Car.LogicalEnd.A;
        }

        List<Car> trailingCars = new List<Car>();
        Car traversal = loco.CoupledTo(trailingEnd);

        while (traversal != null)
        {
            trailingCars.Add(traversal);
            // Same walk as for the tender: leave each car by the end that does not face the car
            // before it, stopping when nothing is coupled.
            Car prevCar = (trailingCars.Count == 1) ? loco : trailingCars[trailingCars.Count - 2];
            Car.LogicalEnd nextExitEnd = (traversal.CoupledTo(Car.LogicalEnd.A) == prevCar) ? Car.LogicalEnd.B : Car.LogicalEnd.A;
            traversal = traversal.CoupledTo(nextExitEnd);
        }

        return (loco, trailingCars);
    }

    public static void CutBehindLocomotive(BaseLocomotive loco)
    {
        var unit = GetLocomotiveUnit(loco);
        Car locoInUnit = unit.LocoInUnit;
        List<Car> trailingCars = unit.TrailingCars;

        // With nothing behind the unit only a toast is shown and no brakes, anglecocks or hoses
        // change.
        if (trailingCars == null || trailingCars.Count == 0)
        {
            Toast.Present("No trailing cars to cut.", ToastPosition.Bottom);
            return;
        }

        // Apply handbrakes on the trailing cars based on grade
        int applied = ApplySmartHandbrakes(trailingCars);

        // Determine loco end and trailing car end
        Car firstTrailingCar = trailingCars[0];
        // Locates the two facing ends of the joint being cut; B and A are kept as defaults if
        // neither coupling matches.
        Car.LogicalEnd locoEnd = Car.LogicalEnd.B;
        if (locoInUnit.CoupledTo(Car.LogicalEnd.A) == firstTrailingCar)
        {
            locoEnd = Car.LogicalEnd.A;
        }
        else if (locoInUnit.CoupledTo(Car.LogicalEnd.B) == firstTrailingCar)
        {
            locoEnd = Car.LogicalEnd.B;
        }

        Car.LogicalEnd firstCarEnd = Car.LogicalEnd.A;
        if (firstTrailingCar.CoupledTo(Car.LogicalEnd.A) == locoInUnit)
        {
            firstCarEnd = Car.LogicalEnd.A;
        }
        else if (firstTrailingCar.CoupledTo(Car.LogicalEnd.B) == locoInUnit)
        {
            firstCarEnd = Car.LogicalEnd.B;
        }

        // Close anglecocks on both sides (locomotive and trailing car)
        locoInUnit.ApplyEndGearChange(locoEnd, Car.EndGearStateKey.Anglecock1, 0f);
        // Closes the anglecocks on both facing ends of the joint.
        firstTrailingCar.ApplyEndGearChange(firstCarEnd, Car.EndGearStateKey.Anglecock1, 0f);

        // Disconnect air hoses
        Game.State.StateManager.ApplyLocal(new Game.Messages.SetGladhandsConnected(locoInUnit.id, firstTrailingCar.id, value: false));

        // This final Cock change is applied only to the unit's facing end; the trailing car's end
        // is left as it was.
        locoInUnit.ApplyEndGearChange(locoEnd, Car.EndGearStateKey.Cock, 1f);

        Toast.Present($"Detached {trailingCars.Count} car{(trailingCars.Count != 1 ? "s" : "")}; secured with {applied} handbrake{(applied != 1 ? "s" : "")}.", ToastPosition.Bottom);
    }

    public static void ConnectConsistAir(IReadOnlyList<Car> consist)
    {
        // Fewer than two cars means there are no joints, so it returns without a toast.
        if (consist == null || consist.Count < 2)
        {
            return;
        }

        int connections = 0;
        // Pairs are keyed by ordinally sorted ids, so the joint seen from car "x" toward "y" and
        // from "y" toward "x" is the same key and is messaged once.
        HashSet<(string, string)> mappedPairs = new HashSet<(string, string)>();

        for (int i = 0; i < consist.Count; i++)
        {
            Car car = consist[i];
            if (car == null) continue;

            // Both ends of every car are visited, so each interior joint is reached twice;
            // anglecocks are opened on each visit, while the hose message is sent only the first
            // time.
            foreach (Car.LogicalEnd end in new[] { Car.LogicalEnd.A, Car.LogicalEnd.B })
            {
                Car coupled = car.CoupledTo(end);
                if (coupled != null)
                {
                    string idA = car.id;
                    string idB = coupled.id;
                    var pair = string.CompareOrdinal(idA, idB) < 0 ? (idA, idB) : (idB, idA);

                    if (!mappedPairs.Contains(pair))
                    {
                        mappedPairs.Add(pair);
                        // The message uses the ids in the order they were seen; the sorted pair is
                        // used only for deduplication.
                        Game.State.StateManager.ApplyLocal(new Game.Messages.SetGladhandsConnected(idA, idB, value: true));
                        connections++;
                    }

                    // Open anglecocks on both sides
                    car.ApplyEndGearChange(end, Car.EndGearStateKey.Anglecock1, 1f);
                    // Finds which end of the partner faces this car, assuming B when its A end is
                    // not coupled to this car.
                    Car.LogicalEnd otherEnd = (coupled.CoupledTo(Car.LogicalEnd.A) == car) ? Car.LogicalEnd.A : Car.LogicalEnd.B;
                    coupled.ApplyEndGearChange(otherEnd, Car.EndGearStateKey.Anglecock1, 1f);
                }
                else
                {
                    // No coupled partner, ensure anglecock closed
                    car.ApplyEndGearChange(end, Car.EndGearStateKey.Anglecock1, 0f);
                }
            }
        }

        // The count is of distinct joints, e.g. a three-car consist reports 2.
        Toast.Present($"Connected air & opened anglecocks on {connections} consist connections.", ToastPosition.Bottom);
    }

    /// <summary>
    /// Mirrors ConnectConsistAir with a false hose message, and it closes the anglecocks on both
    /// sides of every joint as well as on the open ends.
    /// </summary>
    public static void DisconnectConsistAir(IReadOnlyList<Car> consist)
    {
        if (consist == null || consist.Count < 2)
        {
            return;
        }

        int disconnections = 0;
        HashSet<(string, string)> mappedPairs = new HashSet<(string, string)>();

        for (int i = 0; i < consist.Count; i++)
        {
            Car car = consist[i];
            if (car == null) continue;

            foreach (Car.LogicalEnd end in new[] { Car.LogicalEnd.A, Car.LogicalEnd.B })
            {
                Car coupled = car.CoupledTo(end);
                if (coupled != null)
                {
                    string idA = car.id;
                    string idB = coupled.id;
                    var pair = string.CompareOrdinal(idA, idB) < 0 ? (idA, idB) : (idB, idA);

                    if (!mappedPairs.Contains(pair))
                    {
                        mappedPairs.Add(pair);
                        // Each joint is disconnected once thanks to the shared pair set; later
                        // visits only repeat the anglecock closing.
                        Game.State.StateManager.ApplyLocal(new Game.Messages.SetGladhandsConnected(idA, idB, value: false));
                        disconnections++;
                    }

                    // Close anglecocks on both sides
                    car.ApplyEndGearChange(end, Car.EndGearStateKey.Anglecock1, 0f);
                    Car.LogicalEnd otherEnd = (coupled.CoupledTo(Car.LogicalEnd.A) == car) ? Car.LogicalEnd.A : Car.LogicalEnd.B;
                    coupled.ApplyEndGearChange(otherEnd, Car.EndGearStateKey.Anglecock1, 0f);
                }
                else
                {
                    // No coupled partner, ensure anglecock closed
                    car.ApplyEndGearChange(end, Car.EndGearStateKey.Anglecock1, 0f);
                }
            }
        }

        Toast.Present($"Disconnected air & closed anglecocks on {disconnections} consist connections.", ToastPosition.Bottom);
    }
}
