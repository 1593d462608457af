/*
 * Classifies each track segment in the shared track graph as confirmed mainline or not, and caches
 * one result object behind a lock. The result is rebuilt lazily after Invalidate. ExecuteDetection
 * runs fixed steps: timetable routing between consecutive stations, ingestion of the MapEnhancer
 * segment lists and the yard-flag bit, CTC span collection, and exclusion filtering, which also
 * promotes surviving CTC candidates. A fallback runs only when nothing was confirmed. Every
 * confirmation goes through AddConfirmedMainline, which also records provenance; leftover segments
 * are then labelled through GetTrackCategory. The public lookups read the cached result, and the
 * first CurrentResult read starts a pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using Track;
using Track.Search;
using Track.Signals;
using Model.Ops;
using Model.Ops.Timetable;
using MapEnhancer.UMM;

namespace MapEnhancer
{
    /// <summary>
    /// Mainline classification ("National Mainline") detection engine for railroad maps.
    /// 
    /// Detection follows a multi-tier strategy:
    /// Tier 1: Timetable Corridor Extraction — locates the "Main" branch timetable, maps stations
    ///         to PassengerStop track locations, and routes between consecutive stations.
    /// Tier 2: CTCBlock / Track.TrackSpan Analysis — collects segments covered by the spans of
    ///         signalled CTC blocks.
    /// Tier 3: Hard Exclusions — filters out MOW yard, native yard, interchange and industrial
    ///         tracks, and suppresses sidings diverging from the confirmed mainline.
    /// Tier 4: Custom Fallback — if no mainline was confirmed, routes along the largest timetable
    ///         branch or traverses long normal-priority through chains (excluding yards/industries).
    /// </summary>
    public static class MainlineDetectionEngine
    {
        /// <summary>
        /// Each pass assigns a new object here instead of clearing the old one, so a caller still
        /// holding the previous result is unaffected by later passes.
        /// </summary>
        private static MainlineDetectionResult _currentResult = new MainlineDetectionResult();
        private static readonly object _lock = new object();
        /// <summary>
        /// Stays true after any pass, even an aborted or failed one, until Invalidate clears it;
        /// only then does CurrentResult run detection again.
        /// </summary>
        private static bool _isInitialized = false;
        /// <summary>
        /// True only while ExecuteDetection is running. It guards against a nested pass on the same
        /// thread, which the reentrant lock alone would let through.
        /// </summary>
        private static bool _isExecuting = false;

        /// <summary>
        /// Returns the cached detection result, triggering a detection pass if not initialized yet.
        /// </summary>
        public static MainlineDetectionResult CurrentResult
        {
            get
            {
                // The pass runs inside this lock, so the first reader after startup or Invalidate
                // does all the work synchronously while readers on other threads wait.
                lock (_lock)
                {
                    // During a pass on this same thread the lock is reentrant, so this check is
                    // what hands back the partly filled result instead of nesting another pass.
                    if (!_isInitialized && !_isExecuting)
                    {
                        ExecuteDetection();
                    }
                    return _currentResult;
                }
            }
        }

        /// <summary>
        /// Returns true if the detection result has been computed.
        /// </summary>
        public static bool IsInitialized => _isInitialized;

        /// <summary>
        /// Marks the detection result as invalid so it will be recomputed on next lookup.
        /// </summary>
        public static void Invalidate()
        {
            lock (_lock)
            {
                // Only the flag is cleared; the old object remains in place until the next
                // CurrentResult read, including the ones inside IsMainline and the classification
                // getters, rebuilds it.
                _isInitialized = false;
            }
        }

        /// <summary>
        /// Returns true if the specified track segment ID is confirmed as mainline.
        /// </summary>
        public static bool IsMainline(string segmentId)
        {
            // Null or empty ids return before CurrentResult is touched, so they never trigger a
            // detection pass.
            if (string.IsNullOrEmpty(segmentId)) return false;
            return CurrentResult.ConfirmedMainlineSegmentIds.Contains(segmentId);
        }

        /// <summary>
        /// Returns true if the specified track segment object is confirmed as mainline.
        /// </summary>
        public static bool IsMainline(TrackSegment segment)
        {
            if (segment == null || string.IsNullOrEmpty(segment.id)) return false;
            return CurrentResult.ConfirmedMainlineSegmentIds.Contains(segment.id);
        }

        /// <summary>
        /// Returns true if the specified junction node ID is confirmed as a mainline switch.
        /// </summary>
        public static bool IsMainlineSwitch(string nodeId)
        {
            if (string.IsNullOrEmpty(nodeId)) return false;
            // AddConfirmedMainline puts both end nodes of every confirmed segment into this set.
            // True here therefore means the node touches a confirmed segment, not that it is a
            // junction.
            return CurrentResult.ConfirmedMainlineSwitchIds.Contains(nodeId);
        }

        /// <summary>
        /// Gets the source strategy that classified this segment.
        /// </summary>
        public static MainlineClassificationSource GetClassificationSource(string segmentId)
        {
            if (string.IsNullOrEmpty(segmentId)) return MainlineClassificationSource.None;
            // Provenance holds the last record written for the id: a mainline record from
            // AddConfirmedMainline, an exclusion or siding record from Tier 3, or the non-mainline
            // record added at the end of ExecuteDetection.
            if (CurrentResult.Provenance.TryGetValue(segmentId, out var record))
            {
                return record.Source;
            }
            return MainlineClassificationSource.None;
        }

        /// <summary>
        /// Gets the reason string for the segment classification.
        /// </summary>
        public static string GetClassificationReason(string segmentId)
        {
            // The two fallback strings differ, so callers can tell an empty id apart from an id
            // with no provenance record.
            if (string.IsNullOrEmpty(segmentId)) return "Unknown segment";
            if (CurrentResult.Provenance.TryGetValue(segmentId, out var record))
            {
                return record.Reason;
            }
            return "Unclassified";
        }

        /// <summary>
        /// Executes the mainline detection pass.
        /// </summary>
        public static MainlineDetectionResult ExecuteDetection()
        {
            lock (_lock)
            {
                // Only a nested call from the same thread can reach this while a pass runs; it
                // receives the result being built instead of restarting.
                if (_isExecuting) return _currentResult;
                _isExecuting = true;
                var newResult = new MainlineDetectionResult();
                // The new, still empty result is published at once. Anything reading
                // _currentResult directly during the pass, such as GetTrackCategory, sees
                // in-progress data instead of the previous pass.
                _currentResult = newResult;

                try
                {
                    Graph graph = Graph.Shared;
                    if (graph == null)
                    {
                        // Returning from inside try still runs the finally block, so this aborted
                        // pass is marked initialized and is not retried until Invalidate.
                        newResult.DiagnosticSummary = "Graph.Shared is null; detection aborted.";
                        _currentResult = newResult;
                        _isInitialized = true;
                        return newResult;
                    }

                    // Tier 1 runs before the user lists are ingested. It reads none of those
                    // result sets, and Tier 3 later applies the list exclusions from the
                    // MapEnhancer lists directly.
                    ExecuteTier1TimetableCorridor(graph, newResult);

                    // Step 1: Ingest static user-defined lists from MapEnhancer builders
                    if (MapEnhancer._mowYardSegments != null)
                    {
                        newResult.MowYardSegmentIds.UnionWith(MapEnhancer._mowYardSegments);
                    }
                    if (MapEnhancer._interchangeSegments != null)
                    {
                        newResult.InterchangeSegmentIds.UnionWith(MapEnhancer._interchangeSegments);
                    }
                    if (MapEnhancer._passengerStopSegments != null)
                    {
                        newResult.PassengerStopSegmentIds.UnionWith(MapEnhancer._passengerStopSegments);
                    }
                    if (graph.Segments != null)
                    {
                        foreach (var seg in graph.Segments)
                        {
                            // Bit 4 of flags (mask 16) is the bit treated throughout this file as
                            // the native yard flag; Tier 3, Tier 4 and GetTrackCategory test the
                            // same mask.
                            if (seg != null && ((int)seg.flags & (1 << 4)) != 0)
                            {
                                newResult.YardSwitchingSegmentIds.Add(seg.id);
                            }
                        }
                    }

                    // Step 2: Run remaining classification tiers
                    ExecuteTier2CtcCandidates(graph, newResult);
                    // Must follow Tier 2: Tier 2 only fills the candidate set, and this step is
                    // the one that turns surviving candidates into confirmed segments.
                    ExecuteTier3ExclusionFiltering(graph, newResult);

                    // Step 3: Fallback Tier if primary analysis failed
                    if (newResult.ConfirmedMainlineSegmentIds.Count == 0)
                    {
                        // Skipped as soon as a single segment is confirmed. Tier 4's route filter
                        // reads the interchange and passenger-stop result sets, so the ingestion
                        // above has to run first.
                        ExecuteTier4CustomMapFallback(graph, newResult);
                    }

                    // Step 4: Record every remaining segment as non-mainline
                    if (graph.Segments != null)
                    {
                        foreach (var seg in graph.Segments)
                        {
                            // Every non-confirmed segment is added here, whatever exclusion
                            // category it also belongs to.
                            if (seg != null && !newResult.ConfirmedMainlineSegmentIds.Contains(seg.id))
                            {
                                newResult.UnclassifiedSegmentIds.Add(seg.id);
                                // Tier 3 has already written exclusion and siding records for some
                                // ids; this check keeps those reasons instead of overwriting them
                                // with the generic one.
                                if (!newResult.Provenance.ContainsKey(seg.id))
                                {
                                    // Because the segment is not confirmed, the mainline branch
                                    // cannot match. The category comes from the first match among
                                    // passenger stop, MOW, interchange, industrial and yard flag,
                                    // read against this pass's result.
                                    var category = GetTrackCategory(seg.id, newResult, seg);
                                    newResult.Provenance[seg.id] = new MainlineSegmentRecord(seg.id, category, MainlineClassificationSource.None, "Non-mainline route / siding / facility track");
                                }
                            }
                        }
                    }

                    // Step 5: Assemble summary
                    var summaryBuilder = new StringBuilder();
                    summaryBuilder.Append("Mainline Detection complete. ");
                    summaryBuilder.Append($"Confirmed: {newResult.ConfirmedMainlineSegmentIds.Count} segments, {newResult.ConfirmedMainlineSwitchIds.Count} switches. ");
                    // The pair figure reads successes over attempts, for example 3/4 when one of
                    // four consecutive station pairs found no route.
                    summaryBuilder.Append($"Timetable: {newResult.TimetableSegmentsFound} segments ({newResult.TimetableStationPairSuccessCount}/{newResult.TimetableStationPairCount} station pairs). ");
                    // CTC confirmed counts only candidates promoted in Tier 3, not segments
                    // already confirmed by the timetable. The Industry figure also includes
                    // interchange exclusions.
                    summaryBuilder.Append($"CTC: {newResult.CtcConfirmedFound} confirmed, {newResult.ExcludedMowYardSegmentIds.Count} MOW excluded, {newResult.ExcludedIndustrySegmentIds.Count} Industry excluded. ");
                    if (newResult.UsedCustomMapFallback)
                    {
                        summaryBuilder.Append($"Fallback: {newResult.FallbackSegmentsFound} segments. ");
                    }
                    newResult.DiagnosticSummary = summaryBuilder.ToString();

                    Loader.Log($"[ME][MainlineEngine] {newResult.DiagnosticSummary}");
                }
                catch (Exception ex)
                {
                    // Sets filled before the exception are kept; this partial result is still
                    // published below and marked initialized.
                    Loader.Log($"[ME][MainlineEngine] Error executing mainline detection: {ex}");
                    newResult.DiagnosticSummary = "Error during detection: " + ex.Message;
                }
                finally
                {
                    // Resetting here means an exception cannot leave _isExecuting set, which would
                    // make every later call return the stale result without running.
                    _isExecuting = false;
                    _isInitialized = true;
                }

                _currentResult = newResult;
                return newResult;
            }
        }

        #region Tier 1: Timetable Corridor Extraction

        /// <summary>
        /// Confirms the route between each pair of consecutive resolved stations on the chosen
        /// branch. Nothing is confirmed when the controller, a suitable branch, or two resolvable
        /// stations are missing.
        /// </summary>
        private static void ExecuteTier1TimetableCorridor(Graph graph, MainlineDetectionResult result)
        {
            var tc = TimetableController.Shared;
            if (tc == null || tc.branches == null || tc.branches.Count == 0)
            {
                Loader.LogDebug("[ME][MainlineEngine] Tier 1: TimetableController or branches unavailable.");
                return;
            }

            // Find the "Main" branch
            var mainBranch = tc.branches.FirstOrDefault(b => string.Equals(b?.name, "Main", StringComparison.OrdinalIgnoreCase));
            if (mainBranch == null)
            {
                // Second chance: the first branch whose name contains "main" in any case. A list
                // holding "North" and "Mainline East", with no exact "Main", picks "Mainline
                // East".
                mainBranch = tc.branches.FirstOrDefault(b => b?.name != null && b.name.IndexOf("main", StringComparison.OrdinalIgnoreCase) >= 0);
            }

            if (mainBranch == null || mainBranch.stations == null || mainBranch.stations.Count < 2)
            {
                Loader.LogDebug("[ME][MainlineEngine] Tier 1: No 'Main' timetable branch with >= 2 stations found.");
                return;
            }

            // Resolve track locations of stations
            var stationLocations = new List<(TimetableStation Station, Location Loc)>();
            // Stations that cannot be resolved are dropped, so each pair below joins the nearest
            // resolvable neighbours while keeping timetable order.
            foreach (var station in mainBranch.stations)
            {
                if (station == null) continue;
                if (TryResolveStationLocation(station, out Location loc))
                {
                    stationLocations.Add((station, loc));
                }
            }

            if (stationLocations.Count < 2)
            {
                Loader.LogDebug($"[ME][MainlineEngine] Tier 1: Only {stationLocations.Count} stations resolved to track locations; minimum 2 required.");
                return;
            }

            // Attempts equal resolved stations minus one: five stations with one unresolved give
            // four locations and three pairs.
            result.TimetableStationPairCount = stationLocations.Count - 1;

            // Route search between consecutive stations
            var costs = new HeuristicCosts
            {
                DivergingRoute = 50,
                ThrowSwitch = 0,
                ThrowSwitchCTCLocked = 0,
                CarBlockingRoute = 0
            };

            // Only DivergingRoute gets a nonzero cost. The search therefore weighs diverging moves
            // and ignores switch throwing, CTC locks and blocking cars; Tier 2 uses the same
            // settings.
            for (int i = 0; i < stationLocations.Count - 1; i++)
            {
                var startStation = stationLocations[i];
                var endStation = stationLocations[i + 1];

                var foundSegments = FindCorridorRoute(graph, startStation.Loc, endStation.Loc, costs);
                // FindCorridorRoute returns an empty list on failure. A failed pair is logged and
                // skipped without stopping later pairs, leaving a gap between those two stations.
                if (foundSegments == null || foundSegments.Count == 0)
                {
                    Loader.LogDebug($"[ME][MainlineEngine] Tier 1: Route search failed between {startStation.Station.DisplayName} and {endStation.Station.DisplayName}.");
                    continue;
                }

                result.TimetableStationPairSuccessCount++;
                string rationale = $"Timetable Branch '{mainBranch.name}' between {startStation.Station.DisplayName} and {endStation.Station.DisplayName}";

                foreach (var seg in foundSegments)
                {
                    if (seg == null || string.IsNullOrEmpty(seg.id)) continue;
                    AddConfirmedMainline(result, seg, MainlineClassificationSource.TimetableCorridor, rationale);
                    // Incremented per segment per pair, so a segment returned by two adjacent
                    // routes counts twice here while the confirmed set holds it once.
                    result.TimetableSegmentsFound++;
                }
            }

            Loader.LogDebug($"[ME][MainlineEngine] Tier 1 Timetable: Resolved {result.TimetableSegmentsFound} segments across {result.TimetableStationPairSuccessCount}/{result.TimetableStationPairCount} station pairs.");
        }

        /// <summary>
        /// Looks for the stop three ways: the direct reference, then the timetable controller by
        /// code, then the stop id. It returns the lower bound of the first span whose lower
        /// location has a segment; upper bounds are never read.
        /// </summary>
        private static bool TryResolveStationLocation(TimetableStation station, out Location location)
        {
            location = default;
            if (station == null) return false;

            PassengerStop stop = station.passengerStop;
            if (stop == null && !string.IsNullOrEmpty(station.code) && TimetableController.Shared != null)
            {
                TimetableController.Shared.TryGetPassengerStop(station.code, out stop);
            }
            if (stop == null && !string.IsNullOrEmpty(station.passengerStopId))
            {
                stop = PassengerStop.GetPassengerStopForId(station.passengerStopId);
            }

            if (stop != null && stop.Spans != null)
            {
                foreach (var span in stop.Spans)
                {
                    if (span == null) continue;
                    if (span.lower.HasValue && span.lower.Value.segment != null)
                    {
                        location = span.lower.Value;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Runs up to three searches: start to end, flipped start to end, then end to start. The
        /// first non-empty step list becomes the segment list; an empty list, never null, means all
        /// three failed.
        /// </summary>
        private static List<TrackSegment> FindCorridorRoute(IGraphView graph, Location start, Location end, HeuristicCosts costs)
        {
            var traversed = new List<TrackSegment>();
            var steps = RouteSearch.FindRoute(graph, start, end, costs, false, 0f, 0f, 20000);

            // If forward search fails, try reverse
            if (steps == null || steps.Count == 0)
            {
                if (start.segment != null)
                {
                    steps = RouteSearch.FindRoute(graph, start.Flipped(), end, costs, false, 0f, 0f, 20000);
                }
            }
            if (steps == null || steps.Count == 0)
            {
                if (end.segment != null)
                {
                    steps = RouteSearch.FindRoute(graph, end, start, costs, false, 0f, 0f, 20000);
                }
            }

            if (steps == null || steps.Count == 0)
            {
                return traversed;
            }

            // Each step contributes its own location's segment. Between two steps that both have
            // nodes, the segment joining those nodes is added, so track between consecutive nodes
            // is collected even when no step location lies on it.
            for (int i = 0; i < steps.Count; i++)
            {
                if (steps[i].Location.segment != null)
                {
                    traversed.Add(steps[i].Location.segment);
                }

                if (i < steps.Count - 1)
                {
                    if (steps[i].Node != null && steps[i + 1].Node != null)
                    {
                        var seg = graph.SegmentCommonToNodes(steps[i].Node, steps[i + 1].Node);
                        if (seg != null)
                        {
                            traversed.Add(seg);
                        }
                    }
                    else if (steps[i].Location.segment != null)
                    {
                        // Without both nodes, this step's own segment stands in, or the next
                        // step's when this one has none; the duplicates this creates are removed
                        // by Distinct below.
                        traversed.Add(steps[i].Location.segment);
                    }
                    else if (steps[i + 1].Location.segment != null)
                    {
                        traversed.Add(steps[i + 1].Location.segment);
                    }
                }
            }

            // Distinct uses the segments' default equality, so each segment object appears once in
            // the returned list.
            return traversed.Distinct().ToList();
        }

        #endregion

        #region Tier 2: CTCBlock Span Analysis

        private static void ExecuteTier2CtcCandidates(Graph graph, MainlineDetectionResult result)
        {
            // Passing true includes CTC blocks on inactive GameObjects, so blocks disabled in the
            // scene still contribute candidates.
            var blocks = UnityEngine.Object.FindObjectsOfType<CTCBlock>(true);
            if (blocks == null || blocks.Length == 0)
            {
                Loader.LogDebug("[ME][MainlineEngine] Tier 2: No CTCBlock instances found in scene.");
                return;
            }

            result.CtcBlocksScanned = blocks.Length;

            // Constrain route search to avoid side switch stubs (establish path exactly between endpoints)
            var costs = new HeuristicCosts
            {
                DivergingRoute = 50,
                ThrowSwitch = 0,
                ThrowSwitchCTCLocked = 0,
                CarBlockingRoute = 0
            };

            foreach (var block in blocks)
            {
                if (block == null || block.Spans == null) continue;

                foreach (var span in block.Spans)
                {
                    if (span == null) continue;

                    try
                    {
                        bool connectedExactly = false;
                        // The routed path between the span's two bounds is preferred. When a bound
                        // or its segment is missing, or no route is found, the span's cached
                        // segment list, refreshed first, is used instead.
                        if (graph != null && span.lower.HasValue && span.upper.HasValue &&
                            span.lower.Value.segment != null && span.upper.Value.segment != null)
                        {
                            var found = FindCorridorRoute(graph, span.lower.Value, span.upper.Value, costs);
                            if (found != null && found.Count > 0)
                            {
                                foreach (var seg in found)
                                {
                                    if (seg != null && !string.IsNullOrEmpty(seg.id))
                                    {
                                        result.CtcCandidateSegmentIds.Add(seg.id);
                                    }
                                }
                                connectedExactly = true;
                            }
                        }

                        if (!connectedExactly)
                        {
                            span.UpdateCachedPointsIfNeeded(true);
                            if (span._cachedSegments != null)
                            {
                                foreach (var seg in span._cachedSegments)
                                {
                                    if (seg != null && !string.IsNullOrEmpty(seg.id))
                                    {
                                        result.CtcCandidateSegmentIds.Add(seg.id);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing span is logged and skipped. Segments it already added stay in
                        // the candidate set, and the remaining spans and blocks are still
                        // processed.
                        Loader.LogDebug($"[ME][MainlineEngine] Tier 2 span update error for block {block.id}: {ex.Message}");
                    }
                }
            }

            result.CtcCandidatesFound = result.CtcCandidateSegmentIds.Count;
            Loader.LogDebug($"[ME][MainlineEngine] Tier 2 CTC: Scanned {result.CtcBlocksScanned} blocks, identified {result.CtcCandidatesFound} candidate segments.");
        }

        #endregion

        #region Tier 3: Exclusions Filtering

        /// <summary>
        /// Runs two passes. The first strips excluded segments from the timetable-confirmed set.
        /// The second walks CTC candidates not yet confirmed, excludes listed or yard-flagged ones,
        /// suppresses ones diverging from confirmed track, and confirms the rest.
        /// </summary>
        private static void ExecuteTier3ExclusionFiltering(Graph graph, MainlineDetectionResult result)
        {
            var mowYard = MapEnhancer._mowYardSegments;
            var interchange = MapEnhancer._interchangeSegments;
            var industrial = MapEnhancer._industrialSegments;

            // Ids to drop are gathered here and removed after the loop, because the standard
            // collections throw when changed during enumeration.
            var toRemove = new List<string>();

            foreach (var segId in result.ConfirmedMainlineSegmentIds)
            {
                var seg = graph.GetSegment(segId);
                // Checks run in order and the first match wins: MOW list, yard bit, interchange
                // list, then industrial. The record written replaces the mainline provenance set
                // by Tier 1.
                bool exclude = false;

                // Check defined user lists
                if (mowYard != null && mowYard.Contains(segId))
                {
                    exclude = true;
                    result.ExcludedMowYardSegmentIds.Add(segId);
                    result.Provenance[segId] = new MainlineSegmentRecord(segId, TrackFunctionalCategory.MOWYardTrack, MainlineClassificationSource.None, "Excluded MOW Yard track");
                }
                else if (seg != null && ((int)seg.flags & (1 << 4)) != 0) // YardSwitch flag
                {
                    exclude = true;
                    result.ExcludedMowYardSegmentIds.Add(segId);
                    result.Provenance[segId] = new MainlineSegmentRecord(segId, TrackFunctionalCategory.YardSwitchingTrack, MainlineClassificationSource.None, "Excluded native Yard flag track");
                }
                else if (interchange != null && interchange.Contains(segId))
                {
                    exclude = true;
                    result.ExcludedIndustrySegmentIds.Add(segId);
                    result.Provenance[segId] = new MainlineSegmentRecord(segId, TrackFunctionalCategory.Interchange, MainlineClassificationSource.None, "Excluded Interchange track");
                }
                else if (industrial != null && industrial.Contains(segId))
                {
                    // Passenger stop tracks stay on the mainline even when marked industrial
                    if (MapEnhancer._passengerStopSegments == null || !MapEnhancer._passengerStopSegments.Contains(segId))
                    {
                        exclude = true;
                        result.ExcludedIndustrySegmentIds.Add(segId);
                        result.Provenance[segId] = new MainlineSegmentRecord(segId, TrackFunctionalCategory.Industry, MainlineClassificationSource.None, "Excluded industrial track");
                    }
                }

                if (exclude)
                {
                    toRemove.Add(segId);
                }
            }

            foreach (var segId in toRemove)
            {
                result.ConfirmedMainlineSegmentIds.Remove(segId);
            }

            // Process any remaining CTC block candidates that were NOT confirmed by Tier 1
            foreach (var segId in result.CtcCandidateSegmentIds)
            {
                // Segments already confirmed keep their timetable provenance and are not
                // re-checked or counted as CTC confirmations.
                if (result.ConfirmedMainlineSegmentIds.Contains(segId)) continue;

                // Unlike the first pass, this pass tests the yard bit last and gives industrial
                // segments no passenger-stop exception. An industrial passenger-stop track reached
                // only through CTC is therefore excluded.
                var seg = graph.GetSegment(segId);

                // Exclude MOW Yard and Industry
                if (mowYard != null && mowYard.Contains(segId))
                {
                    result.ExcludedMowYardSegmentIds.Add(segId);
                    result.Provenance[segId] = new MainlineSegmentRecord(segId, TrackFunctionalCategory.MOWYardTrack, MainlineClassificationSource.None, "Excluded MOW Yard track in CTC span");
                    continue;
                }
                if (interchange != null && interchange.Contains(segId))
                {
                    result.ExcludedIndustrySegmentIds.Add(segId);
                    result.Provenance[segId] = new MainlineSegmentRecord(segId, TrackFunctionalCategory.Interchange, MainlineClassificationSource.None, "Excluded Interchange track in CTC span");
                    continue;
                }
                if (industrial != null && industrial.Contains(segId))
                {
                    result.ExcludedIndustrySegmentIds.Add(segId);
                    result.Provenance[segId] = new MainlineSegmentRecord(segId, TrackFunctionalCategory.Industry, MainlineClassificationSource.None, "Excluded Industry siding in CTC span");
                    continue;
                }
                if (seg != null && ((int)seg.flags & (1 << 4)) != 0)
                {
                    result.ExcludedMowYardSegmentIds.Add(segId);
                    result.Provenance[segId] = new MainlineSegmentRecord(segId, TrackFunctionalCategory.YardSwitchingTrack, MainlineClassificationSource.None, "Excluded native Yard flag track in CTC span");
                    continue;
                }

                // Siding suppression: check if this segment meets a confirmed mainline segment at a junction
                // and ranks below it.
                bool isSidingSpur = false;
                // Both end nodes are checked. A node with only one connected segment is the end of
                // the track and cannot supply a parent.
                if (seg != null)
                {
                    foreach (var node in new[] { seg.a, seg.b })
                    {
                        if (node == null) continue;
                        var connected = graph.SegmentsConnectedTo(node);
                        if (connected == null || connected.Count <= 1) continue;

                        TrackSegment parent = null;
                        foreach (var c in connected)
                        {
                            // Only the first confirmed neighbour at a node serves as parent.
                            // Candidates accepted earlier in this loop are already confirmed, so
                            // the outcome can depend on the order candidates are visited.
                            if (c != null && c.id != seg.id && result.ConfirmedMainlineSegmentIds.Contains(c.id))
                            {
                                parent = c;
                                break;
                            }
                        }

                        if (parent != null)
                        {
                            // The candidate diverges if it has negative or lower priority, or a lower speed limit.
                            if ((seg.priority < 0) || (parent.priority >= 0 && seg.priority < parent.priority) || (seg.speedLimit < parent.speedLimit))
                            {
                                isSidingSpur = true;
                                break;
                            }
                        }
                    }
                }

                if (isSidingSpur)
                {
                    // A suppressed spur is never confirmed. Its diverging-siding reason survives
                    // the final labelling because that step skips ids that already have a record.
                    result.UnclassifiedSegmentIds.Add(segId);
                    result.Provenance[segId] = new MainlineSegmentRecord(segId, TrackFunctionalCategory.Unclassified, MainlineClassificationSource.None, "Diverging siding / switch turnout from confirmed mainline");
                }
                else if (seg != null)
                {
                    // Otherwise, accept because it is part of a recognized signaled CTC block span
                    AddConfirmedMainline(result, seg, MainlineClassificationSource.CTCBlock, "Signaled CTC corridor span");
                    // Counts only candidates promoted in this pass. A candidate id not found in
                    // the graph gets neither confirmation nor a record here.
                    result.CtcConfirmedFound++;
                }
            }

            Loader.LogDebug($"[ME][MainlineEngine] Tier 3 Exclusion Filtering complete. Confirmed: {result.ConfirmedMainlineSegmentIds.Count}, MOW Excluded: {result.ExcludedMowYardSegmentIds.Count}, Industry Excluded: {result.ExcludedIndustrySegmentIds.Count}");
        }

        #endregion

        #region Tier 4: Custom Map Fallback

        /// <summary>
        /// First routes along the timetable branch with the most stations and stops if that
        /// confirmed anything. Otherwise it greedily grows chains of eligible segments across the
        /// graph and confirms every chain of five or more.
        /// </summary>
        private static void ExecuteTier4CustomMapFallback(Graph graph, MainlineDetectionResult result)
        {
            Loader.LogDebug("[ME][MainlineEngine] Tier 4: Initiating custom-map fallback traversal.");
            result.UsedCustomMapFallback = true;

            var mowYard = MapEnhancer._mowYardSegments;
            var industrial = MapEnhancer._industrialSegments;

            // First attempt: custom timetable stations if present
            var tc = TimetableController.Shared;
            if (tc != null && tc.branches != null)
            {
                // OrderByDescending is stable, so among branches with equally many stations the
                // earliest in the list wins. Unlike Tier 1, the branch name plays no part.
                var bestBranch = tc.branches
                    .Where(b => b != null && b.stations != null && b.stations.Count >= 2)
                    .OrderByDescending(b => b.stations.Count)
                    .FirstOrDefault();

                if (bestBranch != null)
                {
                    var locs = new List<(TimetableStation S, Location L)>();
                    foreach (var st in bestBranch.stations)
                    {
                        if (st != null && TryResolveStationLocation(st, out Location loc))
                        {
                            locs.Add((st, loc));
                        }
                    }

                    if (locs.Count >= 2)
                    {
                        // Uses the AutoEngineer cost preset instead of the hand-set costs of Tiers
                        // 1 and 2.
                        var costs = HeuristicCosts.AutoEngineer;
                        for (int i = 0; i < locs.Count - 1; i++)
                        {
                            var route = FindCorridorRoute(graph, locs[i].L, locs[i + 1].L, costs);
                            if (route != null && route.Count > 0)
                            {
                                string reason = $"Custom map timetable branch '{bestBranch.name}'";
                                foreach (var seg in route)
                                {
                                    // Tier 3's exclusions hold here too: MOW list, yard flag, interchange,
                                    // and industrial unless a passenger stop.
                                    if (seg != null && !(mowYard != null && mowYard.Contains(seg.id)) && ((int)seg.flags & (1 << 4)) == 0
                                        && !result.InterchangeSegmentIds.Contains(seg.id)
                                        && !(industrial != null && industrial.Contains(seg.id) && !result.PassengerStopSegmentIds.Contains(seg.id)))
                                    {
                                        // The interchange and passenger-stop tests read result
                                        // sets filled from the MapEnhancer lists in
                                        // ExecuteDetection before this tier runs.
                                        AddConfirmedMainline(result, seg, MainlineClassificationSource.VerifiedFallback, reason);
                                        result.FallbackSegmentsFound++;
                                    }
                                }
                            }
                        }

                        // Chain traversal runs only when no route produced an eligible segment.
                        if (result.FallbackSegmentsFound > 0)
                        {
                            Loader.LogDebug($"[ME][MainlineEngine] Tier 4: Recovered {result.FallbackSegmentsFound} segments via custom timetable branch '{bestBranch.name}'.");
                            return;
                        }
                    }
                }
            }

            // Second attempt: pure tangent chain traversal on custom maps
            var visited = new HashSet<string>(StringComparer.Ordinal);
            var chains = new List<List<TrackSegment>>();

            if (graph.Segments != null)
            {
                foreach (var seg in graph.Segments)
                {
                    // Any unvisited segment passing the same filters as ExpandTangentChain seeds a
                    // chain. Segments of a chain later dropped as too short remain visited, so
                    // they can neither seed nor join another chain.
                    if (seg == null || visited.Contains(seg.id)) continue;
                    if (seg.priority < 0) continue;
                    if (((int)seg.flags & (1 << 4)) != 0) continue;
                    if (mowYard != null && mowYard.Contains(seg.id)) continue;
                    if (industrial != null && industrial.Contains(seg.id)) continue;

                    var chain = new List<TrackSegment> { seg };
                    visited.Add(seg.id);

                    // Traverse B-side
                    ExpandTangentChain(graph, seg, seg.b, chain, visited, mowYard, industrial);
                    // Traverse A-side
                    ExpandTangentChain(graph, seg, seg.a, chain, visited, mowYard, industrial);

                    // A seed plus its two greedy extensions must reach five segments; shorter
                    // chains are discarded.
                    if (chain.Count >= 5)
                    {
                        chains.Add(chain);
                    }
                }
            }

            foreach (var chain in chains)
            {
                // Every segment of every kept chain is confirmed with the same reason and counted.
                foreach (var seg in chain)
                {
                    if (seg == null) continue;
                    AddConfirmedMainline(result, seg, MainlineClassificationSource.VerifiedFallback, "Custom map verified normal-priority through corridor");
                    result.FallbackSegmentsFound++;
                }
            }

            Loader.LogDebug($"[ME][MainlineEngine] Tier 4: Fallback completed. Identified {result.FallbackSegmentsFound} segments across {chains.Count} through-chains.");
        }

        /// <summary>
        /// Extends the chain greedily from fromNode by appending one eligible neighbour and
        /// recursing from that segment's far end. Recursion happens once per added segment and
        /// stops at a dead end or when no unvisited eligible neighbour remains.
        /// </summary>
        private static void ExpandTangentChain(Graph graph, TrackSegment prevSeg, TrackNode fromNode, List<TrackSegment> chain, HashSet<string> visited, HashSet<string> mowYard, HashSet<string> industrial)
        {
            if (fromNode == null) return;
            var connected = graph.SegmentsConnectedTo(fromNode);
            if (connected == null || connected.Count <= 1) return; // dead end

            TrackSegment best = null;
            // Starting at -1 lets any remaining candidate win, since negative priorities are
            // filtered out below.
            int bestPriority = -1;
            int bestSpeed = -1;

            foreach (var seg in connected)
            {
                if (seg == null || seg.id == prevSeg.id) continue;
                // Visited ids stop the walk from looping around cycles and from reusing segments
                // already taken by any chain.
                if (visited.Contains(seg.id)) continue;
                if (seg.priority < 0) continue;
                if (((int)seg.flags & (1 << 4)) != 0) continue;
                if (mowYard != null && mowYard.Contains(seg.id)) continue;
                if (industrial != null && industrial.Contains(seg.id)) continue;

                // Higher priority wins and speed only breaks ties. Given (priority 0, speed 25)
                // and (priority 0, speed 40), the 40 is taken, while (priority 1, speed 10) would
                // beat both.
                if (seg.priority > bestPriority || (seg.priority == bestPriority && seg.speedLimit > bestSpeed))
                {
                    bestPriority = seg.priority;
                    bestSpeed = seg.speedLimit;
                    best = seg;
                }
            }

            if (best != null)
            {
                chain.Add(best);
                visited.Add(best.id);
                // The far end is whichever node is not fromNode, compared by reference, so the
                // walk keeps moving away from the node it arrived at.
                var nextNode = (best.a == fromNode) ? best.b : best.a;
                ExpandTangentChain(graph, best, nextNode, chain, visited, mowYard, industrial);
            }
        }

        #endregion

        /// <summary>
        /// Adds the segment id, puts both end node ids into the switch set, and writes a Mainline
        /// provenance record; a null segment or empty id is ignored.
        /// </summary>
        private static void AddConfirmedMainline(MainlineDetectionResult result, TrackSegment seg, MainlineClassificationSource source, string reason)
        {
            if (seg == null || string.IsNullOrEmpty(seg.id)) return;

            result.ConfirmedMainlineSegmentIds.Add(seg.id);

            // Include adjacent nodes as optional switch predictions
            if (seg.a != null && !string.IsNullOrEmpty(seg.a.id)) result.ConfirmedMainlineSwitchIds.Add(seg.a.id);
            if (seg.b != null && !string.IsNullOrEmpty(seg.b.id)) result.ConfirmedMainlineSwitchIds.Add(seg.b.id);

            // Only upgrade provenance if source is stronger
            if (!result.Provenance.TryGetValue(seg.id, out var existing) || source < existing.Source)
            {
                // A smaller source enum value counts as stronger, so an existing record is
                // replaced only when the new source compares lower.
                result.Provenance[seg.id] = new MainlineSegmentRecord(seg.id, TrackFunctionalCategory.Mainline, source, reason);
            }
        }

        /// <summary>
        /// Gets the classified functional category for a track segment object.
        /// </summary>
        public static TrackFunctionalCategory GetTrackCategory(TrackSegment segment)
        {
            if (segment == null || string.IsNullOrEmpty(segment.id)) return TrackFunctionalCategory.Unclassified;
            // Reads _currentResult directly instead of CurrentResult. It never starts a detection
            // pass, and before the first pass it sees an empty result.
            return GetTrackCategory(segment.id, _currentResult, segment);
        }

        /// <summary>
        /// Gets the classified functional category for a track segment ID.
        /// </summary>
        public static TrackFunctionalCategory GetTrackCategory(string segmentId, TrackSegment segment = null)
        {
            return GetTrackCategory(segmentId, _currentResult, segment);
        }

        /// <summary>
        /// Gets the classified functional category for a track segment ID given a result reference.
        /// </summary>
        public static TrackFunctionalCategory GetTrackCategory(string segmentId, MainlineDetectionResult result, TrackSegment segment = null)
        {
            // First match wins: passenger stop, confirmed mainline, MOW yard, interchange,
            // industrial, yard flag, then Unclassified. A passenger-stop track on the mainline
            // therefore reports PassengerStop.
            if (string.IsNullOrEmpty(segmentId))
            {
                return TrackFunctionalCategory.Unclassified;
            }

            // 1. User-defined map point builders are considered absolute ground truth
            if (result != null && result.PassengerStopSegmentIds != null && result.PassengerStopSegmentIds.Contains(segmentId))
            {
                return TrackFunctionalCategory.PassengerStop;
            }
            // Each category checks the result's set first and then the live MapEnhancer list, so
            // list edits made after the pass change the answer even without Invalidate.
            if (MapEnhancer._passengerStopSegments != null && MapEnhancer._passengerStopSegments.Contains(segmentId))
            {
                return TrackFunctionalCategory.PassengerStop;
            }

            if (result != null && result.ConfirmedMainlineSegmentIds != null && result.ConfirmedMainlineSegmentIds.Contains(segmentId))
            {
                return TrackFunctionalCategory.Mainline;
            }

            if (result != null && result.MowYardSegmentIds != null && result.MowYardSegmentIds.Contains(segmentId))
            {
                return TrackFunctionalCategory.MOWYardTrack;
            }
            if (MapEnhancer._mowYardSegments != null && MapEnhancer._mowYardSegments.Contains(segmentId))
            {
                return TrackFunctionalCategory.MOWYardTrack;
            }

            if (result != null && result.InterchangeSegmentIds != null && result.InterchangeSegmentIds.Contains(segmentId))
            {
                return TrackFunctionalCategory.Interchange;
            }
            if (MapEnhancer._interchangeSegments != null && MapEnhancer._interchangeSegments.Contains(segmentId))
            {
                return TrackFunctionalCategory.Interchange;
            }
            // Industry has no set on the result and is read only from the live list.
            if (MapEnhancer._industrialSegments != null && MapEnhancer._industrialSegments.Contains(segmentId))
            {
                return TrackFunctionalCategory.Industry;
            }

            // 2. Check native Yard flag
            if (result != null && result.YardSwitchingSegmentIds != null && result.YardSwitchingSegmentIds.Contains(segmentId))
            {
                return TrackFunctionalCategory.YardSwitchingTrack;
            }
            if (segment != null && ((int)segment.flags & (1 << 4)) != 0)
            {
                return TrackFunctionalCategory.YardSwitchingTrack;
            }
            // When neither the result nor a passed-in segment settled the yard bit, the id is
            // looked up in the shared graph. This covers a null result or an id absent from the
            // result's yard set.
            var graphShared = Track.Graph.Shared;
            if (graphShared != null)
            {
                var seg = segment ?? graphShared.GetSegment(segmentId);
                if (seg != null && ((int)seg.flags & (1 << 4)) != 0)
                {
                    return TrackFunctionalCategory.YardSwitchingTrack;
                }
            }

            return TrackFunctionalCategory.Unclassified;
        }
    }
}
