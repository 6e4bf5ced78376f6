using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace FentaRel.Services.Clash.Core
{
    /// <summary>
    /// The clash engine. Pure geometry in, hits out: no Revit types, no persistence, no UI.
    ///
    /// Parallelised over subjects. Each worker owns a private <see cref="ThreadState"/> holding
    /// its candidate / seen / hit buffers and counters; a run-wide concurrent set of pair keys
    /// makes sure each unordered pair is tested once. Thread states are merged into the result
    /// once per partition under a lock. Deterministic order is kept by a final sort of the hit
    /// list.
    /// </summary>
    public static partial class ClashEngineCore
    {
        /// <summary>
        /// Vertices sampled per mesh for the containment test, spread evenly across the whole
        /// vertex array rather than taken from its front. The stride is deterministic.
        /// </summary>
        private const int ContainmentSamples = 8;

        /// <summary>
        /// Runs the engine. For a self-clash pass both arguments are the same list object.
        /// </summary>
        public static ClashRunResult Run(IReadOnlyList<ClashMesh> sideA, IReadOnlyList<ClashMesh> sideB, ClashOptions options)
        {
            if (sideA == null) throw new ArgumentNullException(nameof(sideA));
            if (sideB == null) throw new ArgumentNullException(nameof(sideB));

            // This run owns its options. Clone first so the Validate() below narrows the run's
            // own copy rather than the caller's record.
            options = (options ?? new ClashOptions()).Clone();

            // Validate runs on the clone, so any narrowing of values stays local to this run.
            options.Validate();

            Stopwatch total = Stopwatch.StartNew();
            ClashRunResult result = new ClashRunResult(options);

            // Admit each side once. A self pass passes the same list object for both, so it is
            // admitted and indexed once.
            List<ClashMesh> subjects = Admit(sideA, "A", result, options.GridCellFt);
            List<ClashMesh> targets = ReferenceEquals(sideA, sideB) ? subjects : Admit(sideB, "B", result, options.GridCellFt);

            result.SubjectCount = subjects.Count;
            result.TargetCount = targets.Count;

            Stopwatch gridClock = Stopwatch.StartNew();
            UniformGridIndex<ClashMesh> targetGrid = BuildGrid(targets, options.GridCellFt);
            gridClock.Stop();
            result.GridBuildMs = gridClock.Elapsed.TotalMilliseconds;

            // Only on a self pass were the subjects indexed. Otherwise no subject grid exists and
            // this stays null.
            result.SubjectIndex = ReferenceEquals(subjects, targets) ? targetGrid : null;
            result.TargetIndex = targetGrid;

            // The broadphase query and the out-of-band check both use this band. For example,
            // clearance 0.1 and hard tolerance 0.02 give a band of 0.1.
            double band = Math.Max(options.ClearanceFt, options.HardToleranceFt);

            // Run-level flags shared with the subject loop.
            RunFlags flags = new RunFlags();
            // Shared by all workers and keyed by the ordinal canonical pair key. A pair reached
            // from both sides, as on a self pass, is narrow-phased only once.
            ConcurrentDictionary<string, byte> tested = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
            object mergeLock = new object();
            Stopwatch narrowClock = Stopwatch.StartNew();

            if (subjects.Count > 0 && targets.Count > 0)
            {
                if (options.Parallel)
                {
                    ParallelOptions pOptions = new ParallelOptions();
                    // A value of 0 or less leaves the ParallelOptions default.
                    if (options.MaxDegreeOfParallelism > 0)
                    {
                        pOptions.MaxDegreeOfParallelism = options.MaxDegreeOfParallelism;
                    }

                    // One thread state per partition, merged once per partition.
                    Parallel.For(0, subjects.Count, pOptions,
                        () => new ThreadState(),
                        (i, state, local) =>
                        {
                            ProcessSubject(i, subjects, targetGrid, options, band, flags, tested, local);
                            return local;
                        },
                        local =>
                        {
                            lock (mergeLock)
                            {
                                Merge(result, local);
                            }
                        });
                }
                else
                {
                    ThreadState local = new ThreadState();
                    for (int i = 0; i < subjects.Count; i++)
                    {
                        ProcessSubject(i, subjects, targetGrid, options, band, flags, tested, local);
                    }
                    // The serial path uses one state for every subject and merges it once.
                    Merge(result, local);
                }
            }

            narrowClock.Stop();
            result.NarrowPhaseMs = narrowClock.Elapsed.TotalMilliseconds;
            // Counts only subjects that ran to the end. Subjects that returned early on
            // cancellation or the ceiling are not counted.
            result.SubjectsProcessed = flags.Processed;
            result.Cancelled = flags.Cancelled;
            result.CandidateCeilingHit = flags.CeilingHit;

            // Deterministic order for every consumer. Parallel.For hands subjects to tasks in
            // whichever order the pool picks, so the hit list would otherwise be interleaved
            // differently on every run. Kind breaks the tie for equal pair keys.
            result.Hits.Sort((x, y) =>
            {
                int byKey = string.CompareOrdinal(x.PairKey, y.PairKey);
                return byKey != 0 ? byKey : x.Kind.CompareTo(y.Kind);
            });

            if (result.Cancelled)
            {
                result.Warnings.Add($"Run cancelled at subject {result.SubjectsProcessed} of {result.SubjectCount}; results are partial");
            }
            if (result.CandidateCeilingHit)
            {
                result.Warnings.Add($"Candidate pair ceiling {options.MaxCandidatePairs} exceeded after {result.SubjectsProcessed} of {result.SubjectCount} subjects; results are partial");
            }
            if (result.SkippedMeshes > 0)
            {
                result.Warnings.Add($"Admission: {result.SkippedMeshes} meshes skipped ({string.Join("; ", result.SkippedMeshNotes)})");
            }
            if (result.PairsFailed > 0)
            {
                // Merge already caps Failures at MaxFailuresRecorded, so this count never exceeds
                // the cap.
                result.Warnings.Add($"Narrow phase: {result.PairsFailed} pairs threw and were not tested ({Math.Min(result.Failures.Count, options.MaxFailuresRecorded)} recorded in Failures)");
            }
            if (result.ContainmentNotClosed > 0)
            {
                result.Warnings.Add($"Containment: {result.ContainmentNotClosed} pairs had one mesh inside the other's bounds with no contact, but the outer mesh is not a closed shell; containment not evaluated");
            }
            if (result.ContainmentUndecided > 0)
            {
                result.Warnings.Add($"Containment: {result.ContainmentUndecided} pairs could not be decided (every sampled inner vertex lies on the outer surface)");
            }
            if (result.ContainmentBoundsOnly > 0)
            {
                result.Warnings.Add($"Containment: {result.ContainmentBoundsOnly} pairs were decided by bounds alone because the outer mesh has more than one solid (ray parity not trusted); their method reads 'containment-bounds' and they may be false positives (a sensor in the void of an L-shaped family)");
            }
            if (result.ProgressFaults > 0)
            {
                result.Warnings.Add($"Progress callback threw {result.ProgressFaults} times; ignored");
            }

            total.Stop();
            result.TotalMs = total.Elapsed.TotalMilliseconds;
            return result;
        }

        /// <summary>
        /// Validates geometry cheaply and up front and records unusable meshes in the
        /// diagnostics. Done serially and before any parallel work so a null element, a
        /// zero-triangle mesh or a too-large grid span degrades gracefully.
        /// </summary>
        private static List<ClashMesh> Admit(IReadOnlyList<ClashMesh> side, string label, ClashRunResult result, double cellFt)
        {
            // Admitted meshes keep input order. The index in each note is the position in the
            // input list, not in the admitted list.
            List<ClashMesh> admitted = new List<ClashMesh>(side.Count);
            for (int i = 0; i < side.Count; i++)
            {
                ClashMesh mesh = side[i];
                if (mesh is null)
                {
                    result.SkippedMeshes++;
                    result.SkippedMeshNotes.Add(label + "[" + i + "]: null");
                    continue;
                }
                // Also rejects a mesh that has triangles but empty bounds.
                if (mesh.TriangleCount == 0 || mesh.Bounds.IsEmpty)
                {
                    result.SkippedMeshes++;
                    result.SkippedMeshNotes.Add(label + "[" + i + "] " + mesh.Key + ": empty (0 triangles)");
                    continue;
                }
                if (!UniformGridIndex<ClashMesh>.Fits(mesh.Bounds, cellFt))
                {
                    result.SkippedMeshes++;
                    // The limit in this message is a literal, not read from the grid.
                    result.SkippedMeshNotes.Add(label + "[" + i + "] " + mesh.Key + ": grid span too large (" + UniformGridIndex<ClashMesh>.CellSpan(mesh.Bounds, cellFt) + " cells at " + cellFt.ToString("0.#") + " ft, limit " + 4000000 + "; bounds " + mesh.Bounds + ")");
                    continue;
                }
                admitted.Add(mesh);
            }
            return admitted;
        }

        private static UniformGridIndex<ClashMesh> BuildGrid(List<ClashMesh> meshes, double cellFt)
        {
            UniformGridIndex<ClashMesh> grid = new UniformGridIndex<ClashMesh>(cellFt);
            for (int i = 0; i < meshes.Count; i++)
            {
                int id = grid.Insert(meshes[i], meshes[i].Bounds);
                // Narrow-phase lookups go through targetGrid[id], so each grid id must equal the
                // mesh's list index. A mismatch would pair subjects with the wrong meshes.
                if (id != i)
                {
                    // Guards the grid's sequential-id assumption.
                    throw new InvalidOperationException("grid index diverged from mesh list at " + i);
                }
            }
            return grid;
        }

        private static void Merge(ClashRunResult r, ThreadState s)
        {
            r.Hits.AddRange(s.Hits);
            r.CandidatePairs += s.CandidatePairs;
            r.PairsTested += s.Tested;
            r.PairsSkippedSelf += s.SkippedSelf;
            r.PairsSkippedHostRelation += s.SkippedHost;
            r.PairsSkippedConnected += s.SkippedConnected;
            r.PairsSkippedDuplicate += s.SkippedDuplicate;
            r.PairsOutOfBand += s.OutOfBand;
            r.PairsFailed += s.Failed;
            r.ContainmentNotClosed += s.ContainmentNotClosed;
            r.ContainmentUndecided += s.ContainmentUndecided;
            r.ContainmentBoundsOnly += s.ContainmentBoundsOnly;
            r.BvhBuilds += s.BvhBuilds;
            r.BvhBuildMs += s.BvhBuildMs;
            r.BvhBytes += s.BvhBytes;
            r.ProgressFaults += s.ProgressFaults;
            for (int i = 0; i < s.Failures.Count; i++)
            {
                // The cap applies across the whole run. Once it is reached, later partitions'
                // messages are dropped, though PairsFailed still counts them.
                if (r.Failures.Count >= r.Options.MaxFailuresRecorded)
                {
                    break;
                }
                r.Failures.Add(s.Failures[i]);
            }
        }

        /// <summary>
        /// Tests a single subject against every candidate the grid returns. Everything this method
        /// touches is either local (<paramref name="local"/>) or concurrent (the tested set).
        /// </summary>
        private static void ProcessSubject(
            int i,
            List<ClashMesh> subjects,
            UniformGridIndex<ClashMesh> targetGrid,
            ClashOptions options,
            double band,
            RunFlags flags,
            ConcurrentDictionary<string, byte> tested,
            ThreadState local)
        {
            CancellationToken token = options.Cancel;
            // Cancellation is checked only when a subject starts. A subject already in progress
            // finishes all its candidates.
            if (token.IsCancellationRequested)
            {
                flags.Cancelled = true;
                return;
            }

            // The ceiling flag stops only subjects that start later. The subject that raised it
            // still tests every candidate.
            if (flags.CeilingHit)
            {
                return;
            }

            ClashMesh subject = subjects[i];
            ClashDedupeRules rules = options.DedupeRules;

            // Broadphase: every target whose bounds lie within the band of the subject's bounds.
            local.Candidates.Clear();
            local.Seen.Clear();
            targetGrid.Query(subject.Bounds, band, local.Candidates, local.Seen);

            // The total includes candidates later skipped as self, host, connected or duplicate,
            // so the ceiling can trip before that many pairs are tested.
            if (Interlocked.Add(ref flags.CandidateTotal, local.Candidates.Count) > options.MaxCandidatePairs)
            {
                flags.CeilingHit = true;
            }

            for (int c = 0; c < local.Candidates.Count; c++)
            {
                ClashMesh target = targetGrid[local.Candidates[c]];
                local.CandidatePairs++;

                // The same object is always skipped. Equal keys on different objects are skipped
                // only under SkipSelf.
                if (ReferenceEquals(subject, target) ||
                    ((rules & ClashDedupeRules.SkipSelf) != 0 &&
                     string.Equals(subject.Key, target.Key, StringComparison.Ordinal)))
                {
                    local.SkippedSelf++;
                    continue;
                }

                if ((rules & ClashDedupeRules.SkipHostRelation) != 0 &&
                    ((subject.HostKey != null && string.Equals(subject.HostKey, target.Key, StringComparison.Ordinal)) ||
                     (target.HostKey != null && string.Equals(target.HostKey, subject.Key, StringComparison.Ordinal))))
                {
                    local.SkippedHost++;
                    continue;
                }

                // Assumes ConnectedKeys is never null on either mesh.
                if ((rules & ClashDedupeRules.SkipConnected) != 0 &&
                    (subject.ConnectedKeys.Contains(target.Key) || target.ConnectedKeys.Contains(subject.Key)))
                {
                    local.SkippedConnected++;
                    continue;
                }

                // The skip rules run before the dedupe, so a skipped pair never enters the tested
                // set.
                string pairKey = ClashHit.MakePairKey(subject.Key, target.Key);

                // Exact O(1) dedupe against the whole run, so each unordered pair is tested once.
                // Distinct from the self rule so neither can masquerade as the other in the
                // counters.
                if (!tested.TryAdd(pairKey, 0))
                {
                    local.SkippedDuplicate++;
                    continue;
                }

                // Grid cells are coarse, so the query can return targets beyond the band. Gap is a
                // lower bound on mesh distance, so a Gap above the band means the pair cannot
                // qualify.
                if (subject.Bounds.Gap(target.Bounds) > band)
                {
                    local.OutOfBand++;
                    continue;
                }

                // Tested is counted before the narrow phase, so a pair that throws counts in both
                // Tested and Failed.
                local.Tested++;
                try
                {
                    ClashHit hit = NarrowPhase(subject, target, options, local);
                    if (hit != null)
                    {
                        local.Hits.Add(hit);
                    }
                }
                catch (Exception ex)
                {
                    local.Failed++;
                    if (local.Failures.Count < options.MaxFailuresRecorded)
                    {
                        local.Failures.Add(pairKey + ": " + ex.GetType().Name + ": " + ex.Message);
                    }
                }
            }

            // In parallel runs, done is the completion count, not i. Progress values rise, but the
            // callback can run concurrently from several threads.
            int done = Interlocked.Increment(ref flags.Processed);
            if (options.Progress != null)
            {
                // A throwing callback must not abort the run.
                try
                {
                    options.Progress(done, subjects.Count);
                }
                catch
                {
                    local.ProgressFaults++;
                }
            }
        }

        /// <summary>
        /// Full-resolution evaluation of one admitted pair. Returns null when the pair does not
        /// qualify under the options' band, so a null return simply contributes no hit.
        ///
        /// SubjectKey / TargetKey of the result keep the caller's orientation; the ordered
        /// pair is canonicalised onto <see cref="ClashHit.PairKey"/>, KeyA / KeyB and MeshA / MeshB.
        /// </summary>
        private static ClashHit NarrowPhase(ClashMesh s, ClashMesh t, ClashOptions options, ThreadState local)
        {
            Stopwatch clock = Stopwatch.StartNew();

            // The built flag is true only for the call that built the BVH, so its cost and size
            // are counted once.
            TriangleBvh bvhS = s.GetBvh(out bool sBuiltS);
            if (sBuiltS)
            {
                local.BvhBuilds++;
                local.BvhBuildMs += s.BvhBuildMs;
                local.BvhBytes += bvhS.ApproxBytes;
            }
            TriangleBvh bvhT = t.GetBvh(out bool sBuiltT);
            if (sBuiltT)
            {
                local.BvhBuilds++;
                local.BvhBuildMs += t.BvhBuildMs;
                local.BvhBytes += bvhT.ApproxBytes;
            }

            ClashHit hit = null;

            IntersectionAccumulator found = new IntersectionAccumulator
            {
                StopAtFirst = !options.EstimatePenetration,
            };
            TriangleBvh.CollectIntersections(bvhS, bvhT, found);

            if (found.Count > 0)
            {
                double penetration = 0.0;
                string method = "none";
                if (options.EstimatePenetration)
                {
                    penetration = EstimatePenetration(s, bvhS, t, bvhT, options, out method);
                }

                hit = NewHit(s, t);
                // With EstimatePenetration off, penetration stays 0 and the method reads "none".
                // Such a hit is Hard only if HardToleranceFt is negative.
                hit.Kind = penetration > options.HardToleranceFt ? ClashHitKind.Hard : ClashHitKind.Touching;
                hit.PenetrationFt = penetration;
                hit.DistanceFt = -penetration;
                hit.DistanceMethod = method;
                hit.Centre = found.Centre;
                hit.IntersectingPairs = found.Count;
                hit.CoplanarPairs = found.CoplanarCount;
                SetTriangles(hit, s, found.FirstA, found.FirstB);
            }
            else
            {
                // No crossings: disjoint, touching, or contained. Containment needs one mesh's
                // bounds to engulf the other's and the outer mesh to be a closed shell
                // (IsClosedHint). When the outer mesh's ray parity is trusted, a sampled inner
                // vertex decides; otherwise containment is decided from the bounds alone and the
                // method reads 'containment-bounds'.
                ClashMesh insideMesh = null;
                ClashMesh outsideMesh = null;
                TriangleBvh outsideBvh = null;
                string containmentMethod;

                // t is tested first, so when both boxes are equal, t is taken as the outer mesh.
                if (t.Bounds.Contains(s.Bounds))
                {
                    if (t.IsClosedHint) { insideMesh = s; outsideMesh = t; outsideBvh = bvhT; }
                    else local.ContainmentNotClosed++;
                }
                else if (s.Bounds.Contains(t.Bounds))
                {
                    if (s.IsClosedHint) { insideMesh = t; outsideMesh = s; outsideBvh = bvhS; }
                    else local.ContainmentNotClosed++;
                }

                bool contained = false;
                containmentMethod = "containment";
                if (insideMesh != null)
                {
                    if (outsideMesh.ParityTrusted)
                    {
                        int inside = InnerVertexInside(insideMesh, outsideBvh, options.SurfaceEpsilonFt);
                        // An undecided pair is counted but not reported as containment.
                        if (inside < 0) local.ContainmentUndecided++;
                        contained = inside > 0;
                    }
                    else
                    {
                        // The outer mesh has more than one solid, so ray parity is not trusted.
                        // Decide from box bounds alone.
                        contained = true;
                        containmentMethod = "containment-bounds";
                        local.ContainmentBoundsOnly++;
                    }
                }

                if (contained)
                {
                    // The depth is the smallest extent of the inner mesh's bounds, not a measured
                    // distance to the outer surface.
                    double depth = insideMesh.Bounds.SmallestExtent;
                    hit = NewHit(s, t);
                    hit.IsContainment = true;
                    hit.Kind = depth > options.HardToleranceFt ? ClashHitKind.Hard : ClashHitKind.Touching;
                    hit.PenetrationFt = depth;
                    hit.DistanceFt = -depth;
                    hit.DistanceMethod = containmentMethod;
                    hit.Centre = insideMesh.Bounds.Centre;
                }
                else if (options.ClearanceFt > 0.0)
                {
                    // The search is limited to ClearanceFt, so Found is false for pairs farther
                    // apart than that.
                    ClosestPairResult cp = TriangleBvh.ClosestPair(bvhS, bvhT, options.ClearanceFt);
                    if (cp.Found)
                    {
                        hit = NewHit(s, t);
                        // Contact within the surface epsilon is reported as Touching with distance
                        // 0, not as a tiny clearance.
                        if (cp.Distance <= options.SurfaceEpsilonFt)
                        {
                            hit.Kind = ClashHitKind.Touching;
                            hit.PenetrationFt = 0.0;
                            hit.DistanceFt = 0.0;
                        }
                        else
                        {
                            hit.Kind = ClashHitKind.Clearance;
                            hit.PenetrationFt = 0.0;
                            hit.DistanceFt = cp.Distance;
                        }
                        hit.DistanceMethod = "closest-pair";
                        hit.Centre = Vec3.Mid(cp.PointA, cp.PointB);
                        SetTriangles(hit, s, cp.TriangleA, cp.TriangleB);
                    }
                }
            }

            clock.Stop();
            if (hit != null)
            {
                hit.NarrowMs = clock.Elapsed.TotalMilliseconds;
            }
            return hit;
        }

        /// <summary>
        /// Builds a hit with the ordered pair canonicalised onto PairKey, KeyA / KeyB and
        /// MeshA / MeshB. SubjectKey / TargetKey record the caller's orientation.
        /// </summary>
        private static ClashHit NewHit(ClashMesh s, ClashMesh t)
        {
            // Equal keys keep s first. This matches MakePairKey, which uses the same ordinal
            // compare with <=.
            bool sFirst = string.CompareOrdinal(s.Key, t.Key) <= 0;
            ClashMesh lo = sFirst ? s : t;
            ClashMesh hi = sFirst ? t : s;
            return new ClashHit
            {
                KeyA = lo.Key,
                KeyB = hi.Key,
                PairKey = lo.Key + "|" + hi.Key,
                MeshA = lo,
                MeshB = hi,
                SubjectKey = s.Key,
                TargetKey = t.Key,
                IsProxy = s.IsProxy || t.IsProxy,
            };
        }

        private static void SetTriangles(ClashHit hit, ClashMesh s, int triS, int triT)
        {
            // Reference equality shows which side s landed on after canonicalising, so the
            // triangle indices follow their meshes.
            if (ReferenceEquals(hit.MeshA, s))
            {
                hit.TriangleA = triS;
                hit.TriangleB = triT;
            }
            else
            {
                hit.TriangleA = triT;
                hit.TriangleB = triS;
            }
        }

        /// <summary>
        /// Estimates how deeply two crossing meshes penetrate each other:
        ///
        /// 1. Vertex depth: a sample of each mesh's vertices lying inside the other (only where
        ///    the other mesh's ray parity is trusted), scored by how far each sits from the other
        ///    mesh's nearest surface, ignoring vertices within
        ///    <see cref="ClashOptions.SurfaceEpsilonFt"/> of it.
        ///
        /// 2. When no vertex qualified and no face plane separates the meshes, the smallest
        ///    extent of the bounds intersection. The method reads "bounds-overlap/multi-solid"
        ///    when neither mesh was sampleable but one of them is a closed shell.
        /// </summary>
        private static double EstimatePenetration(
            ClashMesh s,
            TriangleBvh bvhS,
            ClashMesh t,
            TriangleBvh bvhT,
            ClashOptions options,
            out string method)
        {
            double depth = 0.0;
            bool decided = false;
            bool sampleableHull = false;

            // Each side is sampled against the other's BVH. Depth and decided accumulate across
            // both calls, and the larger depth wins.
            if (t.ParityTrusted)
            {
                // Ray parity needs a trusted hull on the OTHER mesh.
                sampleableHull = true;
                SampleDepth(s, bvhT, options.PenetrationSampleCap, options.SurfaceEpsilonFt, ref depth, ref decided);
            }
            if (s.ParityTrusted)
            {
                sampleableHull = true;
                SampleDepth(t, bvhS, options.PenetrationSampleCap, options.SurfaceEpsilonFt, ref depth, ref decided);
            }

            if (decided)
            {
                method = "vertex-depth";
                return depth;
            }

            if (HasSeparatingFaceProjection(s, t, options.SurfaceEpsilonFt))
            {
                // A face plane separates the meshes by more than the epsilon, so they have no
                // volume overlap.
                method = "separating-plane";
                return 0.0;
            }

            Aabb overlap = Aabb.Intersection(s.Bounds, t.Bounds);
            // True when neither mesh's parity is trusted but at least one is a closed shell.
            bool multiSolid = !sampleableHull && (s.IsClosedHint || t.IsClosedHint);
            method = multiSolid ? "bounds-overlap/multi-solid" : "bounds-overlap";
            if (!overlap.IsEmpty)
            {
                return overlap.SmallestExtent;
            }
            return 0.0;
        }

        /// <summary>
        /// True when a face plane of either mesh separates the two meshes. Both checks share one
        /// triangle budget.
        /// </summary>
        private static bool HasSeparatingFaceProjection(ClashMesh a, ClashMesh b, double epsilon)
        {
            // The budget is passed by ref, so the second check gets only what the first left over.
            int faceBudget = 262144;
            return HasSeparatingFaceProjection(a, a, b, epsilon, ref faceBudget)
                || HasSeparatingFaceProjection(b, a, b, epsilon, ref faceBudget);
        }

        /// <summary>
        /// Vertex index for sample <paramref name="i"/> of several spread evenly over 0..n-1.
        /// </summary>
        internal static int SampleIndex(int i, int samples, int n)
        {
            // For example, n = 100 with 8 samples gives indices 0, 14, 28, 42, 56, 70, 84, 99. The
            // first and last vertices are always included.
            if (samples >= n) return i;
            if (samples <= 1) return 0;
            // The long cast keeps i * (n - 1) from overflowing int on large meshes.
            return (int)((long)i * (n - 1) / (samples - 1));
        }

        private static void SampleDepth(ClashMesh mesh, TriangleBvh other, int cap, double eps, ref double best, ref bool any)
        {
            int n = mesh.VertexCount;
            // A cap of 0 samples nothing, so decided stays false and the caller falls through to
            // the later methods.
            int m = Math.Min(cap, n);
            for (int k = 0; k < m; k++)
            {
                Vec3 v = mesh.GetVertex(SampleIndex(k, m, n));
                // A cheap box reject before the distance and parity queries.
                if (!other.Bounds.ContainsPoint(v))
                {
                    continue;
                }
                double dist = other.DistanceToSurface(v, out int tri, out Vec3 cp);
                if (dist <= eps)
                {
                    // Sitting on the surface is contact at most.
                    continue;
                }
                if (other.ContainsPoint(v))
                {
                    any = true;
                    if (dist > best)
                    {
                        best = dist;
                    }
                }
            }
        }

        /// <summary>1 inside, 0 outside, -1 if every sampled vertex sits on the outer surface.</summary>
        private static int InnerVertexInside(ClashMesh inner, TriangleBvh outer, double eps)
        {
            int n = inner.VertexCount;
            int m = Math.Min(ContainmentSamples, n);
            for (int k = 0; k < m; k++)
            {
                Vec3 v = inner.GetVertex(SampleIndex(k, m, n));
                if (outer.DistanceToSurface(v, out _, out _) <= eps)
                {
                    continue;
                }
                // The first sampled vertex off the surface alone decides the result. Later samples
                // are not consulted.
                return outer.ContainsPoint(v) ? 1 : 0;
            }
            return -1;
        }

        private sealed class RunFlags
        {
            /// <summary>
            /// The flags are volatile so other workers see them on their next subject.
            /// CandidateTotal and Processed change only through Interlocked.
            /// </summary>
            public volatile bool Cancelled;
            public volatile bool CeilingHit;
            public long CandidateTotal;
            public int Processed;
        }

        /// <summary>
        /// All mutable per-worker state. One instance per Parallel.For partition (not per
        /// subject) and never shared while in use; Merge folds each finished partition into the
        /// result once.
        /// </summary>
        private sealed class ThreadState
        {
            public long CandidatePairs;
            public long Tested;
            public long SkippedSelf;
            public long SkippedHost;
            public long SkippedConnected;
            public long SkippedDuplicate;
            public long OutOfBand;
            public long Failed;
            public long ContainmentNotClosed;
            public long ContainmentUndecided;
            public long ContainmentBoundsOnly;
            public int BvhBuilds;
            public double BvhBuildMs;
            public long BvhBytes;
            public int ProgressFaults;
            public readonly List<ClashHit> Hits = new List<ClashHit>();
            public readonly List<int> Candidates = new List<int>();
            public readonly HashSet<int> Seen = new HashSet<int>();
            /// <summary>
            /// Candidates and Seen are cleared per subject and reused. Hits, Failures and the
            /// counters accumulate until Merge.
            /// </summary>
            public readonly List<string> Failures = new List<string>();
        }
    }
}
