/*
 * Chooses extra hanger stations along a straight run so that gaps between neighbouring hangers,
 * and between a run end and its nearest hanger, stay within the spacing, and reports each stretch
 * it could not close. Fill checks the input and hands it to a Filler. Its Run first settles
 * Required ends through Elbow. It then turns Free and Anchored ends into virtual stations beyond
 * the run and passes every over-long interval between sorted stations to Gap. Gap walks forward
 * over candidate spots, and Spread picks the final stations between two anchors with a fewest-hops
 * layer search (Layers, Place) aimed at positions from Targets. Candidates come from Spots and are
 * screened by Works; each pick goes through Take into both the result and the shared sorted _taken
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services.Hangers
{
    internal static class HangerAlternateSpacing
    {
        /// <summary>
        /// Minimum distance Clear keeps between a candidate and any taken station, and the inset
        /// from each anchor when gathering spots.
        /// </summary>
        internal const double Separation = 0.0101;
        /// <summary>
        /// Tolerance for range and interval-edge comparisons, so a value within 1e-5 of a bound
        /// counts as on it.
        /// </summary>
        private const double Eps = 1e-5;

        /// <summary>
        /// Gap lies between two hangers. Start or End is a free run end too far from its first or
        /// last hanger. StartElbow or EndElbow is a Required end whose window got no hanger.
        /// Nothing means no hanger could be placed at all.
        /// </summary>
        internal enum ShortKind
        {
            Gap,
            Start,
            End,
            StartElbow,
            EndElbow,
            Nothing,
        }

        /// <summary>
        /// One over-long stretch from From to To; Actual is its measured length and Rule the limit
        /// it was held against (the span, an end rule's High, or an elbow rule's Target).
        /// </summary>
        internal sealed class Short
        {
            internal ShortKind Kind;
            internal double From, To, Actual;
            internal double Rule;
            // The allowed spots inside the stretch that keep clear of the hangers placed.
            internal List<double> Places = new List<double>();
        }

        /// <summary>
        /// Added and Shorts are filled during the run and sorted only in Finish: Added ascending,
        /// Shorts by From.
        /// </summary>
        internal sealed class Result
        {
            internal readonly List<double> Added = new();
            internal readonly List<Short> Shorts = new();
        }

        /// <summary>
        /// Span is the largest allowed distance between hangers and Fixed the stations already
        /// present. Extra candidates count only inside a place, and Step is the grid pitch that
        /// seeds candidates within each place. Even switches Targets to equal division, and a null
        /// Start or End falls back to a Free rule.
        /// </summary>
        internal sealed class Input
        {
            internal double Length, Span;
            internal bool Even;
            internal IEnumerable<double> Fixed;
            internal double Step = 1.0 / 4.0;

            internal HangerWholeRunLayout.EndRule Start;
            internal HangerWholeRunLayout.EndRule End;
            internal IList<HangerWholeRunLayout.Interval> Places;
            internal IEnumerable<double> Extra;
        }

        /// <summary>
        /// Throws on null arguments, on a non-finite or non-positive length, and on a span of 0.01
        /// or less; workable has the final say on a station and is asked at most once per station
        /// rounded to six decimals.
        /// </summary>
        internal static Result Fill(Input input, Func<double, bool> workable)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (workable == null) throw new ArgumentNullException(nameof(workable));
            if (!Finite(input.Length) || input.Length <= 0
                || !Finite(input.Span) || input.Span <= 0.01)
                throw new InvalidOperationException(
                    "Alternate spacing needs a run with a measurable length and a positive hanger spacing.");
            return new Filler(input, workable).Run();
        }

        private static bool Finite(double x) => !double.IsNaN(x) && !double.IsInfinity(x);

        /// <summary>
        /// Holds the state of one Fill call: _taken and _known grow as stations are chosen, and
        /// Fill builds a fresh instance each time.
        /// </summary>
        private sealed class Filler
        {
            private readonly Input _in;
            private readonly Func<double, bool> _workable;
            private readonly double _length, _span, _step;
            private readonly List<HangerWholeRunLayout.Interval> _places;
            private readonly List<double> _extra;
            /// <summary>
            /// Memo of workable results keyed by the station times 1e6 rounded to a long, so
            /// stations within about 5e-7 of each other share one answer.
            /// </summary>
            private readonly Dictionary<long, bool> _known = new();
            /// <summary>
            /// Sorted stations holding a hanger: the finite Fixed values at first, then every
            /// station Take adds.
            /// </summary>
            private readonly List<double> _taken = new();
            private readonly Result _result = new();

            internal Filler(Input input, Func<double, bool> workable)
            {
                _in = input;
                _workable = workable;
                _length = input.Length;
                _span = input.Span;
                // A step that is not finite or is under 0.01 falls back to a quarter.
                _step = Finite(input.Step) && input.Step >= 0.01 ? input.Step : 1.0 / 4.0;
                // Keeps finite intervals (High may sit below Low by up to Eps), sorted by Low;
                // with none, Inside rejects every station and nothing can be added.
                _places = (input.Places ?? new List<HangerWholeRunLayout.Interval>())
                    .Where(v => Finite(v.Low) && Finite(v.High) && v.High >= v.Low - Eps)
                    .OrderBy(v => v.Low).ToList();
                // Extra candidates are deduplicated by exact value and sorted; duplicate Fixed
                // values are kept.
                _extra = (input.Extra ?? Enumerable.Empty<double>()).Where(Finite).Distinct()
                    .OrderBy(x => x).ToList();
                foreach (double f in input.Fixed ?? Enumerable.Empty<double>())
                    if (Finite(f)) _taken.Add(f);
                _taken.Sort();
            }

            internal Result Run()
            {
                // A missing end rule is treated as Free, with the end hanger allowed up to half a
                // span from the run end.
                HangerWholeRunLayout.EndRule start = _in.Start
                    ?? new HangerWholeRunLayout.EndRule
                    {
                        Kind = HangerWholeRunLayout.EndKind.Free,
                        Low = 0.5, High = _span * 0.5
                    };
                HangerWholeRunLayout.EndRule end = _in.End
                    ?? new HangerWholeRunLayout.EndRule
                    {
                        Kind = HangerWholeRunLayout.EndKind.Free,
                        Low = 0.5, High = _span * 0.5
                    };

                // Required ends go first so their elbow hangers are already in _taken and act as
                // fixtures for the gap pass; an unplaceable elbow ends the run.
                if (start.Kind == HangerWholeRunLayout.EndKind.Required)
                    Elbow(start, true);
                if (end.Kind == HangerWholeRunLayout.EndKind.Required)
                    Elbow(end, false);
                if (_result.Shorts.Any(s => s.Kind == ShortKind.Nothing))
                    return Finish();

                // Each end becomes a virtual station. For a Free start it is one span before the
                // latest allowed first hanger: span 10 and High 5 give -5, so a hanger within a
                // span of it lies at or before 5. Math.Min keeps it at or before 0, an Anchored
                // start uses its support Beyond the end, and a Required end adds none.
                double stop = double.NaN, after = double.NaN;
                bool stopFree = false, afterFree = false;
                if (start.Kind == HangerWholeRunLayout.EndKind.Free)
                {
                    stop = Math.Min(0, start.High - _span);
                    stopFree = true;
                }
                else if (start.Kind == HangerWholeRunLayout.EndKind.Anchored)
                    stop = -Math.Max(0, start.Beyond);

                // Mirrored at the far end: length 40, span 10 and High 5 give 45.
                if (end.Kind == HangerWholeRunLayout.EndKind.Free)
                {
                    after = Math.Max(_length, _length - end.High + _span);
                    afterFree = true;
                }
                else if (end.Kind == HangerWholeRunLayout.EndKind.Anchored)
                    after = _length + Math.Max(0, end.Beyond);

                List<(double Station, bool Free)> fixtures =
                    new List<(double Station, bool Free)>();
                if (!double.IsNaN(stop)) fixtures.Add((stop, stopFree));
                foreach (double station in _taken) fixtures.Add((station, false));
                if (!double.IsNaN(after)) fixtures.Add((after, afterFree));

                // No end anchor and no station at all: the whole run is reported as Nothing.
                if (fixtures.Count == 0)
                {
                    Nothing();
                    return Finish();
                }
                fixtures.Sort((a, b) => a.Station.CompareTo(b.Station));
                // A single fixture bounds no interval, so nothing is filled.
                if (fixtures.Count == 1) return Finish();
                // No hangers and two free ends form one gap with atLeastOne set, so even a run
                // shorter than the span gets a hanger.
                if (_taken.Count == 0 && stopFree && afterFree)
                {
                    Gap(stop, true, after, true, true);
                    return Finish();
                }

                // Only consecutive fixtures more than a span apart are filled; the free flag is
                // honoured only for the outermost stations.
                for (int i = 1; i < fixtures.Count; i++)
                {
                    var low = fixtures[i - 1];
                    var high = fixtures[i];
                    if (high.Station - low.Station <= _span + Eps) continue;
                    Gap(low.Station, low.Free && i - 1 == 0,
                        high.Station, high.Free && i == fixtures.Count - 1);
                }
                return Finish();
            }

            /// <summary>
            /// Reached on every exit path; each short's Places is computed after all Take calls, so
            /// it lists spots clear of the final hangers.
            /// </summary>
            private Result Finish()
            {
                _result.Added.Sort();
                _result.Shorts.Sort((a, b) => a.From.CompareTo(b.From));
                foreach (var s in _result.Shorts) s.Places = Spots(s.From, s.To, true).Where(Clear).ToList();
                return _result;
            }

            /// <summary>
            /// Adds at most one Nothing short, spanning the whole run and measured against the
            /// span.
            /// </summary>
            private void Nothing()
            {
                if (_result.Shorts.Any(s => s.Kind == ShortKind.Nothing)) return;
                _result.Shorts.Add(new Short
                {
                    Kind = ShortKind.Nothing,
                    From = 0,
                    To = _length,
                    Actual = _length,
                    Rule = _span
                });
            }

            private bool Inside(double x)
            {
                foreach (var v in _places)
                    if (x >= v.Low - Eps && x <= v.High + Eps) return true;
                return false;
            }

            private bool Clear(double x)
            {
                foreach (double t in _taken)
                    if (Math.Abs(t - x) < Separation) return false;
                return true;
            }

            /// <summary>
            /// The cheap checks are not memoized because Clear changes as stations are taken; only
            /// the caller's answer is cached.
            /// </summary>
            private bool Works(double x)
            {
                if (!Finite(x) || !Inside(x) || !Clear(x)) return false;
                long key = (long)Math.Round(x * 1e6);
                if (_known.TryGetValue(key, out bool memo)) return memo;
                bool ok = _workable(x);
                _known[key] = ok;
                return ok;
            }

            /// <summary>
            /// Gathers spots in [low, high] from each allowed interval's overlap. Its ends are kept
            /// when bounds is set or the interval's own end lies in range, and grid multiples of
            /// _step strictly inside are added. Extra points in range and in a place join, then the
            /// list is sorted and thinned to values more than 1e-6 apart. With step 0.25, an
            /// interval 1.1 to 2.0 in range gives 1.1, 1.25, 1.5, 1.75, 2.0.
            /// </summary>
            private List<double> Spots(double low, double high, bool bounds = false)
            {
                List<double> raw = new List<double>();
                if (high < low - Eps) return raw;
                foreach (var v in _places)
                {
                    double a = Math.Max(v.Low, low), b = Math.Min(v.High, high);
                    if (b < a - Eps) continue;
                    if (bounds || v.Low >= low - Eps) raw.Add(a);
                    if (bounds || v.High <= high + Eps) raw.Add(b);
                    for (double k = Math.Ceiling((a + Eps) / _step) * _step; k < b - Eps; k += _step)
                        raw.Add(k);
                }
                foreach (double x in _extra)
                    if (x >= low - Eps && x <= high + Eps && Inside(x)) raw.Add(x);
                raw.Sort();
                List<double> keep = new List<double>();
                foreach (double x in raw)
                    if (keep.Count == 0 || x - keep[keep.Count - 1] > 1e-6) keep.Add(x);
                return keep;
            }

            /// <summary>
            /// Once in _taken, a station makes Clear keep later picks Separation away from it;
            /// inserting at the BinarySearch position keeps the list sorted.
            /// </summary>
            private void Take(double x)
            {
                _result.Added.Add(x);
                int at = _taken.BinarySearch(x);
                _taken.Insert(at < 0 ? ~at : at, x);
            }

            /// <summary>
            /// Finds a hanger for a Required end window, measured from the start or mirrored from
            /// the end: Low 1 and High 3 on a run of 40 give 37 to 39. It tries window spots
            /// nearest the wanted station, ties going to the lower one. Failing that, it takes the
            /// nearest workable spot past the window toward the interior, or the nearest existing
            /// hanger there, and records the end stretch as an elbow short.
            /// </summary>
            private void Elbow(HangerWholeRunLayout.EndRule rule, bool atStart)
            {
                double low = atStart ? rule.Low : _length - rule.High;
                double high = atStart ? rule.High : _length - rule.Low;

                // An existing hanger in the window already satisfies the rule.
                if (_taken.Any(t => t >= low - Eps && t <= high + Eps)) return;

                // An explicit Station overrides Target, which is a distance from the respective
                // end.
                double wanted = Finite(rule.Station) ? rule.Station
                    : (atStart ? rule.Target : _length - rule.Target);
                List<double> near = Spots(low, high, true);
                if (wanted >= low - Eps && wanted <= high + Eps && Inside(wanted))
                    near.Add(wanted);
                foreach (double x in near.OrderBy(x => Math.Abs(x - wanted)).ThenBy(x => x))
                    if (Works(x)) { Take(x); return; }

                // Nearest taken station past the window toward the interior, or NaN; the outward
                // search stops Separation short of it.
                double beyond = atStart
                    ? _taken.Where(t => t > high).DefaultIfEmpty(double.NaN).Min()
                    : _taken.Where(t => t < low).DefaultIfEmpty(double.NaN).Max();
                List<double> around = atStart
                    ? Spots(high, double.IsNaN(beyond) ? _length : beyond - Separation, true)
                    : Spots(double.IsNaN(beyond) ? 0 : beyond + Separation, low, true);
                // Reversed at the end so the search starts beside the window and moves inward.
                if (!atStart) around.Reverse();

                double bySize = double.NaN;
                foreach (double x in around)
                    if (Works(x)) { bySize = x; break; }
                if (!double.IsNaN(bySize)) Take(bySize);
                else bySize = beyond;

                // Neither a new spot nor an existing hanger beyond the window can serve this end.
                if (double.IsNaN(bySize))
                {
                    Nothing();
                    return;
                }

                // Distance from the run end to the hanger used, compared against the rule's
                // Target.
                double actual = atStart ? bySize : _length - bySize;
                _result.Shorts.Add(new Short
                {
                    Kind = atStart ? ShortKind.StartElbow : ShortKind.EndElbow,
                    From = atStart ? 0 : bySize,
                    To = atStart ? bySize : _length,
                    Actual = actual,
                    Rule = rule.Target
                });
            }

            /// <summary>
            /// Walks from a toward b, each time jumping to the farthest workable spot within a
            /// span, and hands the walked spots to Spread once the rest fits in one span. When
            /// nothing is in reach it records a short stretch and resumes from the nearest workable
            /// spot beyond the hole, which becomes a fixed anchor.
            /// </summary>
            private void Gap(double a, bool aFree, double b, bool bFree,
                bool atLeastOne = false)
            {
                // A quarter span but at least 1, capped at half a span: span 10 gives 2.5, span
                // 1.5 gives 0.75.
                double limit = Math.Min(Math.Max(1.0, _span * 0.25),
                    _span * 0.5);

                double prev = a, at = a;
                bool prevFree = aFree;
                List<double> walked = new List<double>();

                while (true)
                {
                    // With atLeastOne and no hanger anywhere, the walk must pick a spot before
                    // finishing, even when a is within a span of b.
                    bool needOne = atLeastOne && _taken.Count == 0;
                    double gap = b - at;
                    if (gap <= _span + Eps && !(needOne && walked.Count == 0))
                    {
                        Spread(prev, prevFree, b, bFree, walked, needOne);
                        return;
                    }

                    double next = double.NaN;
                    // Reach runs from Separation past the current point to a span ahead, stopping
                    // Separation before b; scanning from the top takes the farthest workable spot.
                    List<double> reach = Spots(at + Separation, Math.Min(at + _span, b - Separation), true);
                    for (int i = reach.Count - 1; i >= 0; i--)
                        if (Works(reach[i])) { next = reach[i]; break; }

                    if (!double.IsNaN(next))
                    {
                        at = next;
                        walked.Add(next);
                        continue;
                    }

                    // Nothing in reach: the first workable spot at least a span ahead closes the
                    // hole.
                    double gapClose = double.NaN;
                    foreach (double s in Spots(at + _span, b - Separation, true))
                        if (Works(s)) { gapClose = s; break; }

                    // Progress of less than limit from a fixed anchor is dropped and the hole is
                    // measured from that anchor.
                    bool anchorless = Math.Abs(at - prev) <= Eps;
                    if (!anchorless && !prevFree && at - prev < limit)
                    {
                        at = prev;
                        anchorless = true;
                    }
                    // A closing spot nearer than limit to a fixed far anchor is dropped, so the
                    // hole runs to b.
                    if (!double.IsNaN(gapClose) && !bFree && b - gapClose < limit)
                        gapClose = double.NaN;

                    // The walk's end point becomes a hanger after the stretch behind it is filled.
                    if (!anchorless)
                    {
                        Spread(prev, prevFree, at, false, walked);
                        Take(at);
                    }
                    if (double.IsNaN(gapClose) && _taken.Count == 0)
                    {
                        Nothing();
                        return;
                    }
                    // A hole from a free start is reported from 0, one reaching a free end runs to
                    // the run length, and any other is a Gap from the current point.
                    bool startFull = anchorless && prevFree;
                    double to = double.IsNaN(gapClose) ? b : gapClose;
                    if (startFull)
                    {
                        _result.Shorts.Add(new Short
                        {
                            Kind = ShortKind.Start, From = 0, To = to, Actual = to,
                            Rule = _in.Start?.High ?? _span * 0.5
                        });
                    }
                    else if (double.IsNaN(gapClose) && bFree)
                    {
                        _result.Shorts.Add(new Short
                        {
                            Kind = ShortKind.End, From = at, To = _length, Actual = _length - at,
                            Rule = _in.End?.High ?? _span * 0.5
                        });
                    }
                    else
                    {
                        _result.Shorts.Add(new Short
                        {
                            Kind = ShortKind.Gap, From = at, To = to,
                            Actual = to - at, Rule = _span
                        });
                    }
                    // The closing spot becomes the new fixed anchor and the walk restarts from it.
                    if (double.IsNaN(gapClose)) return;
                    Take(gapClose);
                    prev = at = gapClose;
                    prevFree = false;
                    walked.Clear();
                }
            }

            /// <summary>
            /// Chooses hangers strictly between p and q so no step exceeds a span, from a pool of
            /// workable spots at least Separation inside both ends plus the walked spots. Each pass
            /// finds the fewest hops and adds that count's Targets if they work; then Place picks
            /// stations nearest the targets. Without a layer solution, a greedy walk takes the
            /// farthest pool spot within a span until q is in reach.
            /// </summary>
            private void Spread(double p, bool pFree, double q, bool qFree,
                IEnumerable<double> walked, bool atLeastOne = false)
            {
                // A stretch within one span needs nothing unless atLeastOne forces a hanger.
                if (q - p <= _span + Eps && !atLeastOne) return;
                List<double> pool = Spots(p + Separation, q - Separation)
                    .Where(Works)
                    .Concat(walked.Where(x => x >= p + Separation - Eps
                                              && x <= q - Separation + Eps))
                    .OrderBy(x => x).ToList();
                // Walked spots may repeat pool spots, so values within 1e-6 of a neighbour are
                // removed.
                for (int i = pool.Count - 1; i > 0; i--)
                    if (pool[i] - pool[i - 1] <= 1e-6) pool.RemoveAt(i);

                List<double> chosen = null;
                for (int pass = 0; pass < 3; pass++)
                {
                    int maxCount = Count(pool, p, q);
                    if (maxCount < 0) break;
                    double[] targets = Targets(maxCount, p, pFree, q, qFree);
                    bool grew = false;
                    foreach (double t in targets)
                    {
                        if (t <= p + Separation || t >= q - Separation) continue;
                        if (pool.Any(s => Math.Abs(s - t) <= 1e-6)) continue;
                        if (!Works(t)) continue;
                        int at = pool.BinarySearch(t);
                        pool.Insert(at < 0 ? ~at : at, t);
                        grew = true;
                    }
                    // New target spots can lower the count, so it is recomputed; the third pass
                    // places regardless.
                    if (grew && pass < 2) continue;
                    maxCount = Count(pool, p, q);
                    if (maxCount < 0) break;
                    chosen = Place(pool, p, q, maxCount,
                        Targets(maxCount, p, pFree, q, qFree));
                    break;
                }

                // The greedy chain stops early when no pool spot is within reach of the current
                // point.
                if (chosen == null)
                {
                    chosen = new List<double>();
                    double current = p;
                    while (q - current > _span + Eps)
                    {
                        double keep = pool
                            .Where(s => s >= current + Separation - Eps
                                        && s <= current + _span + Eps)
                            .DefaultIfEmpty(double.NaN).Max();
                        if (double.IsNaN(keep)) break;
                        chosen.Add(keep);
                        current = keep;
                    }
                }
                foreach (double x in chosen) Take(x);
            }

            /// <summary>
            /// Number of layers, which is the fewest stations needed, or -1 when q cannot be
            /// reached.
            /// </summary>
            private int Count(List<double> spots, double p, double q)
            {
                List<bool[]> layers = Layers(spots, p, q);
                return layers != null ? layers.Count : -1;
            }

            /// <summary>
            /// Breadth-first layers over sorted spots. Layer 0 holds spots from 0.01009 to a span
            /// past p; the next holds every spot with a current-layer spot between a span and
            /// Separation behind it. Layers are returned once a spot lies within a span of q and at
            /// least 0.01009 before it. Null is returned on an empty layer, when the farthest spot
            /// stops advancing, or at 2000 layers.
            /// </summary>
            private List<bool[]> Layers(List<double> spots, double p, double q)
            {
                int n = spots.Count;
                List<bool[]> layers = new List<bool[]>();
                bool[] first = new bool[n];
                bool any = false;
                for (int i = 0; i < n; i++)
                {
                    first[i] = spots[i] - p >= 0.01009 && spots[i] - p <= _span + Eps;
                    any |= first[i];
                }
                double from = double.NegativeInfinity;
                while (true)
                {
                    if (!any) return null;
                    layers.Add(first);
                    double top = double.NegativeInfinity;
                    for (int i = 0; i < n; i++)
                        if (first[i])
                        {
                            if (q - spots[i] <= _span + Eps && q - spots[i] >= 0.01009)
                                return layers;
                            top = Math.Max(top, spots[i]);
                        }
                    if (top <= from + 1e-9 || layers.Count >= 2000) return null;
                    from = top;
                    // Prefix sums of the current layer let each spot test its backward window with
                    // two binary searches.
                    int[] sums = new int[n + 1];
                    for (int i = 0; i < n; i++) sums[i + 1] = sums[i] + (first[i] ? 1 : 0);
                    bool[] next = new bool[n];
                    any = false;
                    for (int i = 0; i < n; i++)
                    {
                        int lo = Lower(spots, spots[i] - _span - Eps);
                        // Last spot at least Separation behind spots[i]; the added 1e-12 keeps a
                        // neighbour at exactly Separation.
                        int hi = Lower(spots, spots[i] - Separation + Eps + 1e-12) - 1;
                        if (hi >= lo && sums[hi + 1] - sums[lo] > 0)
                        {
                            next[i] = true;
                            any = true;
                        }
                    }
                    first = next;
                }
            }

            /// <summary>
            /// Index of the first spot not below x, or Count if all are below.
            /// </summary>
            private static int Lower(List<double> spots, double x)
            {
                int lo = 0, hi = spots.Count;
                while (lo < hi)
                {
                    int mid = (lo + hi) / 2;
                    if (spots[mid] < x) lo = mid + 1;
                    else hi = mid;
                }
                return lo;
            }

            /// <summary>
            /// Picks one station per layer, back to front: the last from the final layer within a
            /// span of q, each earlier one between a span and Separation behind the next pick,
            /// always nearest its target with ties to the lower. Null if the layer count changed or
            /// a layer offers nothing.
            /// </summary>
            private List<double> Place(List<double> spots, double p, double q, int count,
                double[] targets)
            {
                List<bool[]> layers = Layers(spots, p, q);
                if (layers == null || layers.Count != count) return null;

                double Pick(IEnumerable<int> indexes, double target)
                {
                    double found = double.NaN;
                    foreach (int i in indexes)
                    {
                        double value = spots[i];
                        if (double.IsNaN(found)
                            || Math.Abs(value - target) < Math.Abs(found - target) - 1e-12
                            || (Math.Abs(Math.Abs(value - target) - Math.Abs(found - target)) <= 1e-12
                                && value < found))
                            found = value;
                    }
                    return found;
                }

                List<int> ends = Enumerable.Range(0, spots.Count)
                    .Where(i => layers[count - 1][i]
                                && q - spots[i] <= _span + Eps
                                && q - spots[i] >= 0.01009).ToList();
                double[] result = new double[count];
                result[count - 1] = Pick(ends, targets[count - 1]);
                if (double.IsNaN(result[count - 1])) return null;

                for (int k = count - 2; k >= 0; k--)
                {
                    double after = result[k + 1];
                    List<int> pick = Enumerable.Range(0, spots.Count)
                        .Where(i => layers[k][i]
                                    && spots[i] >= after - _span - Eps
                                    && spots[i] <= after - Separation + Eps).ToList();
                    result[k] = Pick(pick, targets[k]);
                    if (double.IsNaN(result[k])) return null;
                }
                return result.ToList();
            }

            /// <summary>
            /// Without Even, targets sit one span apart: centred between fixed ends (p 0, q 25,
            /// span 10, count 2 give 7.5 and 17.5), stepped from the single fixed end, or centred
            /// on the run. With Even the space is split equally (p 0, q 30, count 2 give 10 and
            /// 20); a free end keeps half a step, and two free ends give length 30, count 3 targets
            /// 5, 15, 25.
            /// </summary>
            private double[] Targets(int count, double p, bool pFree, double q, bool qFree)
            {
                double[] targets = new double[count];
                if (count == 0) return targets;
                double span = _span, length = _length;
                if (!_in.Even)
                {
                    if (!pFree && !qFree)
                    {
                        double lead = (q - p - (count - 1) * span) / 2;
                        for (int i = 0; i < count; i++) targets[i] = p + lead + span * i;
                    }
                    else if (!pFree)
                        for (int i = 0; i < count; i++) targets[i] = p + span * (i + 1);
                    else if (!qFree)
                        for (int i = 0; i < count; i++) targets[i] = q - span * (count - i);
                    else
                    {
                        double lead = (length - (count - 1) * span) / 2;
                        for (int i = 0; i < count; i++) targets[i] = lead + span * i;
                    }
                    return targets;
                }
                if (!pFree && !qFree)
                    for (int i = 0; i < count; i++)
                        targets[i] = p + (q - p) * (i + 1) / (count + 1);
                else if (!pFree)
                {
                    double step = (length - p) / (count + 0.5);
                    for (int i = 0; i < count; i++) targets[i] = p + step * (i + 1);
                }
                else if (!qFree)
                {
                    double step = q / (count + 0.5);
                    for (int i = 0; i < count; i++) targets[i] = q - step * (count - i);
                }
                else
                {
                    double step = length / count;
                    for (int i = 0; i < count; i++) targets[i] = step * (i + 0.5);
                }
                return targets;
            }
        }
    }
}
