/*
 * Gathers measurable host geometry for sleeve work. ScanDocument reads the host elements in the
 * categories of made, swaps curtain and stacked walls for their member elements, and adds
 * qualifying parts. It then walks breadth first through everything that cuts those elements. Every
 * id passes through HostScan.Take, which records a MeasureHost with world bounds on the owner's
 * list or explains the failure in why. The remaining nested types are small predicates and
 * matchers over instance comments, carry-over records and footing identities, plus structs that
 * group values shared by larger methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FentaRel.Helpers;
using Autodesk.Revit.DB;
using FentaRel.Services.Sleeves;

namespace FentaRel.Services
{
	public partial class SleeveService
	{
		private sealed partial class HostMeasureScan
		{
			/// <summary>
			/// Returns false at the first element that cannot be read or bounded, leaving why set
			/// and, on the cutter paths, kind set. The local list holds ids to walk and is separate
			/// from owner.list, which Take fills with MeasureHost records.
			/// </summary>
			internal bool ScanDocument(Document doc, Transform t)
			{
				HostScan scan = new HostScan();
				scan.owner = this;
				scan.doc = doc;
				scan.t = t;
				// Elements in a closed workset are not loaded, so the scan would silently miss
				// them; the scan refuses rather than under-measure.
				if (scan.doc.IsWorkshared)
				{
					if (Enumerable.Any(new FilteredWorksetCollector(scan.doc).OfKind(WorksetKind.UserWorkset), (Workset w) => !w.IsOpen))
					{
						why = "a workset in " + scan.doc.Title + " is closed";
						kind = "a workset is closed";
						return false;
					}
				}
				scan.taken = new HashSet<long>();
				List<ElementId> list = new List<ElementId>();
				IEnumerable<ElementId> members;
				// The same HostScan, and so one taken set, serves every pass below, so no element
				// is recorded twice even when it is both a host and a cutter.
				foreach (Element host in new FilteredElementCollector(scan.doc).WherePasses(new ElementMulticategoryFilter(made)).WhereElementIsNotElementType())
				{
					members = new ElementId[1] { host.Id };
					// A curtain wall without parts is measured through its panels and mullions,
					// not the wall itself. Its id still goes on the walk list, so its cutters are
					// still followed.
					if (host is Wall wall && wall.CurtainGrid != null && !PartUtils.HasAssociatedParts(scan.doc, host.Id))
					{
						members = Enumerable.Concat<ElementId>(wall.CurtainGrid.GetPanelIds(), wall.CurtainGrid.GetMullionIds());
					}
					else if (host is Wall wall2 && wall2.IsStackedWall && !PartUtils.HasAssociatedParts(scan.doc, host.Id))
					{
						members = wall2.GetStackedWallMemberIds();
					}
					// The host id always joins the walk list. Member ids are added only when they
					// differ, which avoids queuing the host twice in the default case where
					// members is just the host.
					list.Add(host.Id);
					foreach (ElementId memberId in members)
					{
						if (!scan.Take(memberId))
						{
							return false;
						}
						if (memberId.Value != host.Id.Value)
						{
							list.Add(memberId);
						}
					}
				}
				// Parts stand in for walls that have them, because Take records nothing for an
				// element with associated parts. Excluded parts are skipped, and so are parts
				// whose source never belonged to a made category.
				foreach (Part part in Enumerable.Cast<Part>(new FilteredElementCollector(scan.doc).OfClass(typeof(Part))))
				{
					if (!part.Excluded)
					{
						ICollection<ElementId> sourceElementOriginalCategoryIds = part.GetSourceElementOriginalCategoryIds();
						if (Enumerable.Any(sourceElementOriginalCategoryIds, madeCategoryFilter ?? (madeCategoryFilter = IsMadeCategory)) && !scan.Take(part.Id))
						{
							return false;
						}
					}
				}
				// Seeding seen with the start ids stops a host that cuts another host from being
				// re-queued. The false flag marks these entries as original hosts rather than
				// cutters.
				HashSet<long> seen = new HashSet<long>(Enumerable.Select(list, (ElementId id) => id.Value));
				Queue<(ElementId, bool)> work = new Queue<(ElementId, bool)>(Enumerable.Select(list, (ElementId id) => (id, false)));
				bool gotOne = false;
				try
				{
					while (work.Count > 0)
					{
						(ElementId, bool) tuple = work.Dequeue();
						ElementId what = tuple.Item1;
						// gotOne is reset from the queued flag, so it tells whether the element
						// being read, or the cutter just reached, is a cutter. That decides
						// whether a failure is reported as CutterUnmeasured.
						gotOne = tuple.Item2;
						Element current = scan.doc.GetElement(what);
						if (current == null)
						{
							continue;
						}
						if (!SleeveService.CuttersOf(scan.doc, current, out var cutters))
						{
							why = "what cuts element " + what.Value + " in " + scan.doc.Title + " could not be read";
							if (gotOne)
							{
								kind = CutterUnmeasured;
							}
							return false;
						}
						// Example: wall W is cut by duct D, which has no parts and a non-made
						// category. D is added to seen, queued as (D, true), and recorded with
						// Cuts = true. D's own cutters are then walked on a later dequeue.
						foreach (ElementId cutterId in cutters)
						{
							gotOne = true;
							if (!seen.Add(cutterId.Value))
							{
								continue;
							}
							Element element = scan.doc.GetElement(cutterId);
							if (element == null)
							{
								why = "element " + cutterId.Value + " in " + scan.doc.Title + ", which cuts element " + what.Value + ", could not be found";
								kind = CutterUnmeasured;
								return false;
							}
							work.Enqueue((cutterId, true));
							// Cutters whose category is in madeIds are still walked further but
							// are not recorded in this loop. Other cutters are measured through
							// their non-excluded parts when they have any.
							if (element.Category == null || !madeIds.Contains(element.Category.Id.Value))
							{
								IEnumerable<ElementId> measured;
								if (!PartUtils.HasAssociatedParts(scan.doc, cutterId))
								{
									measured = new ElementId[1] { cutterId };
								}
								else
								{
									ICollection<ElementId> associatedParts = PartUtils.GetAssociatedParts(scan.doc, cutterId, false, true);
									Func<ElementId, bool> predicate = scan.partFilter ?? (scan.partFilter = scan.IsIncludedPart);
									measured = Enumerable.Where(associatedParts, predicate);
								}
								foreach (ElementId measuredId in measured)
								{
									if (!scan.Take(measuredId, true))
									{
										kind = CutterUnmeasured;
										return false;
									}
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					why = "what cuts the walls, slabs or foundations in " + scan.doc.Title + " could not be read: " + ex.Message;
					// Any exception from the Revit calls ends the scan. It is classed as a cutter
					// failure only if a cutter had already been reached for the current element.
					kind = (gotOne ? CutterUnmeasured : Unmeasured);
					return false;
				}
				return true;
			}

			internal bool IsMadeCategory(ElementId c)
			{
				return madeIds.Contains(c.Value);
			}
		}

		/// <summary>
		/// Holds the per-scan state shared by ScanDocument and Take. taken is keyed by the raw id
		/// value, and t maps this document's coordinates into the world frame for bounds.
		/// </summary>
		private sealed class HostScan
		{
			public HashSet<long> taken;

			public Document doc;

			public Transform t;

			public HostMeasureScan owner;

			public Func<ElementId, bool> partFilter;

			public HostScan()
			{
			}

			/// <summary>
			/// Returns true for an id already seen, including one that failed before. An element
			/// with parts is accepted but not recorded, because its parts are taken separately.
			/// </summary>
			internal bool Take(ElementId id, bool cuts = false)
			{
				if (!taken.Add(id.Value))
				{
					return true;
				}
				Element element = doc.GetElement(id);
				if (element == null)
				{
					owner.why = "element " + id.Value + " in " + doc.Title + " could not be found";
					return false;
				}
				if (PartUtils.HasAssociatedParts(doc, id))
				{
					return true;
				}
				// The model bounding box is tried first. Only when it is missing is the body read;
				// a body with no solids and no mesh extents counts as empty and is accepted
				// without a record. A null body falls through to the no-bounds failure.
				BoundingBoxXYZ box = element.get_BoundingBox(null);
				if (box != null)
				{
					owner.list.Add(new MeasureHost{Element=element, Link=t, Box=SleeveService.WorldBounds(box, t), Cuts=cuts });
					return true;
				}
				SleeveService.PartBody partBody = SleeveService.ReadBody(element);
				if (partBody != null && partBody.Solids.Count == 0 && (partBody.MeshMin == null || partBody.MeshMax == null))
				{
					return true;
				}
				owner.why = "element " + id.Value + " in " + doc.Title + " has no bounds";
				return false;
			}

			/// <summary>
			/// An id that does not resolve to a Part, including one that resolves to nothing, is
			/// treated as included; only Part elements marked excluded are dropped.
			/// </summary>
			internal bool IsIncludedPart(ElementId p)
			{
				return !(doc.GetElement(p) is Part part) || !part.Excluded;
			}
		}

		private sealed class SleeveTagSymbolScan
		{
			public SleeveService service;

			public string[] names;

			public SleeveTagSymbolScan()
			{
			}

			/// <summary>
			/// Returns the first family type, in collector order, whose family name equals any
			/// entry of names ignoring case, or null when none does.
			/// </summary>
			internal FamilySymbol Scan()
			{
				return Enumerable.FirstOrDefault(Enumerable.Cast<FamilySymbol>(new FilteredElementCollector(service._doc).OfClass(typeof(FamilySymbol))), (FamilySymbol fs) => Enumerable.Any(names, (string n) => string.Equals(fs.Family?.Name, n, StringComparison.OrdinalIgnoreCase)));
			}
		}

		private sealed class DimSleeveKindFilter
		{
			public bool includeFloorSleeves;

			public bool includeWallSleeves;

			public DimSleeveKindFilter()
			{
			}

			/// <summary>
			/// A sleeve is classed as floor only when its comments contain the floor kind marker.
			/// Anything else, including unreadable comments, counts as a wall sleeve. Footing
			/// sleeves are never included.
			/// </summary>
			internal bool Includes(Element e)
			{
				string text = "";
				try
				{
					text = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
				}
				catch
				{
				}
				if (FootingSleevePolicy.IsFootingComments(text))
				{
					return false;
				}
				if (text.IndexOf("|Kind:floor", StringComparison.OrdinalIgnoreCase) < 0)
				{
					return includeWallSleeves;
				}
				return includeFloorSleeves;
			}
		}

		private sealed class FootingSleeveScan
		{
			public SleeveService service;

			public List<FootingHost> hosts;

			public int staleSize;

			public int duplicates;

			public Func<Element, bool> inServiceDocumentFilter;

			public FootingSleeveScan()
			{
			}

			/// <summary>
			/// Rejects elements from other documents, such as linked models, by comparing each
			/// element's owning document with the service document.
			/// </summary>
			internal bool IsInServiceDocument(Element x)
			{
				return x != null && x.Document.Equals(service._doc);
			}

			/// <summary>
			/// A sleeve belongs to a host only when its comments parse as a footing identity and
			/// both the host UniqueId and the link uid match one entry of hosts.
			/// </summary>
			internal bool BelongsToAHost(Element s)
			{
				if (FootingSleevePolicy.TryParseIdentity(s.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString(), out var identity))
				{
					return Enumerable.Any(hosts, (FootingHost host) => host.Element.UniqueId == identity.HostUid && host.LinkUid == identity.LinkUid);
				}
				return false;
			}
		}

		private sealed class FootingPipeScan
		{
			public Element pipe;

			public List<Element> owned;

			public FootingSleeveScan scan;

			public FootingPipeScan()
			{
			}

			/// <summary>
			/// Sleeves deleted earlier in the same run are no longer valid objects and are rejected
			/// before their comments are read.
			/// </summary>
			internal bool BelongsToPipe(Element s)
			{
				if (s.IsValidObject)
				{
					return string.Equals(SleeveService.ParseSleeveParentUid(s.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString()), pipe.UniqueId, StringComparison.Ordinal);
				}
				return false;
			}

			/// <summary>
			/// Returns true only when no owned sleeve duplicates the candidate. A duplicate always
			/// increments duplicates, and also staleSize when its point, diameter or length differs
			/// by more than FootingTolerance. A missing size parameter reads as 0.0, so for example
			/// a candidate diameter of 0.5 against an unset diameter counts as stale whenever 0.5
			/// exceeds FootingTolerance.
			/// </summary>
			internal bool IsNewCandidate(FootingCandidate candidate)
			{
				Element existing = Enumerable.FirstOrDefault(owned, (Element old) => SleeveService.FootingDuplicate(old, candidate));
				if (existing != null)
				{
					XYZ sleevePoint = ElementHelper.GetSleevePoint(existing);
					if ((sleevePoint == null || sleevePoint.DistanceTo(candidate.Center) > FootingTolerance || Math.Abs((FFParamCompat.GetFF(existing, "FF_SleeveDiameter")?.AsDouble() ?? 0.0) - candidate.Diameter) > FootingTolerance || Math.Abs((FFParamCompat.GetFF(existing, "FF_SleeveLength")?.AsDouble() ?? 0.0) - candidate.Length) > FootingTolerance))
					{
						scan.staleSize++;
					}
				}
				if (existing != null)
				{
					scan.duplicates++;
				}
				return existing == null;
			}
		}

		private sealed class FootingHostMatch
		{
			public FootingSleeveIdentity identity;

			public FootingHostMatch()
			{
			}

			/// <summary>
			/// Uses the same two-field match as BelongsToAHost: ParentUid and Interval play no part
			/// here.
			/// </summary>
			internal bool IsRecordedHost(FootingHost host)
			{
				return host.Element.UniqueId == identity.HostUid && host.LinkUid == identity.LinkUid;
			}
		}

		private sealed class FootingDuplicateMatch
		{
			public FootingCandidate candidate;

			public FootingDuplicateMatch()
			{
			}

			internal bool Duplicates(Element old)
			{
				return SleeveService.FootingDuplicate(old, candidate);
			}
		}

		private sealed class PartPathBranches
		{
			public XYZ center;

			public PartPathBranches()
			{
			}

			/// <summary>
			/// Gives a segment from the shared center to each connector origin, one branch per
			/// port.
			/// </summary>
			internal (XYZ, XYZ) BranchToPort(Connector k)
			{
				return (center, k.Origin);
			}
		}

		private sealed class CarryOverPrune
		{
			public Document doc;

			public string key;

			public CarryOverPrune()
			{
			}

			/// <summary>
			/// Entries more than 30 minutes old are always removed; one exactly 30 minutes old is
			/// kept. Younger entries are removed only when they share key and their sleeve still
			/// resolves in doc. Entries under other keys wait until they expire.
			/// </summary>
			internal bool ShouldRemove(CarryOver c)
			{
				if (!((DateTime.UtcNow - c.At).TotalMinutes > 30.0))
				{
					if (c.DocKey == key)
					{
						return doc.GetElement(c.SleeveUid ?? "") != null;
					}
					return false;
				}
				return true;
			}
		}

		private sealed class CarryOverMatch
		{
			public string key;

			public bool gang;

			public SleeveFrame frame;

			public HashSet<string> uids;

			public SleeveService service;

			public double[] center;

			public double[] axis;

			public DirectShapeType type;

			public long id;

			public CarryOverMatch()
			{
			}

			/// <summary>
			/// A carry-over applies only to a sleeve that is gone from the document. It also needs
			/// the same key, gang flag and floor flag, at least one shared member uid, and a
			/// crossing that SameCrossing accepts within 0.25.
			/// </summary>
			internal bool Matches(CarryOver c)
			{
				if (c.DocKey == key && c.Gang == gang && c.Floor == frame.Floor && c.Uids.Overlaps(uids))
				{
					if (service._doc.GetElement(c.SleeveUid ?? "") == null)
					{
						return SleeveTypeRules.SameCrossing(c.Center, c.Axis, center, axis, 0.25);
					}
					return false;
				}
				return false;
			}

			/// <summary>
			/// c.Center is read as three coordinates in x, y, z order.
			/// </summary>
			internal double DistanceFromFrame(CarryOver c)
			{
				return frame.Center.DistanceTo(new XYZ(c.Center[0], c.Center[1], c.Center[2]));
			}

			/// <summary>
			/// Always returns false, so a caller can mark the type for review, log the reason and
			/// give up in a single return expression.
			/// </summary>
			internal bool ShelveGiantSleeve(string why)
			{
				SleeveService.SetTypeStatus(type, SleeveTypeRules.NeedsReview("Sleeve " + id + " was re-placed at its automatic size. " + why));
				SleeveService.DiagLog("Sleeve " + id + " did not keep chosen type '" + type.Name + "': " + why);
				return false;
			}
		}

		private sealed class LayoutPointDeletion
		{
			public List<string> sleeveUids;

			public Document doc;

			public LayoutPointDeletion()
			{
			}

			/// <summary>
			/// Matches layout point markers whose comments start with the marker prefix, ignoring
			/// case, and contain any sleeve uid as an exact substring. Any failure reading the
			/// comments means no match.
			/// </summary>
			internal bool IsMarkerOfSleeves(FamilyInstance fi)
			{
				try
				{
					string text = fi.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
					if (text.StartsWith("FentaRel|LpPoint|", StringComparison.OrdinalIgnoreCase))
					{
						return Enumerable.Any(sleeveUids, (string u) => text.IndexOf(u, StringComparison.Ordinal) >= 0);
					}
					return false;
				}
				catch
				{
					return false;
				}
			}

			internal bool StillInModel(ElementId id)
			{
				return doc.GetElement(id) != null;
			}
		}

		private sealed class MarkerCommentMatch
		{
			public string c;

			public MarkerCommentMatch()
			{
			}

			internal bool NamesUid(string u)
			{
				return c.IndexOf(u, StringComparison.Ordinal) >= 0;
			}
		}

		/// <summary>
		/// LayoutKind.Auto lets the runtime reorder the fields of each of these structs, so none of
		/// them has a fixed memory layout.
		/// </summary>
		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
		private struct PlaceSleevesLocals
		{
			public Action<int, string, string> progress;

			public double? minZFt;

			public double? maxZFt;
		}

		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
		private struct ScopedDeleteLocals
		{
			public double? minZFt;

			public double loZ;

			public double hiZ;

			public bool any;

			public double nX;

			public double xX;

			public double nY;

			public double xY;

			public double nZ;

			public double xZ;

			public SleeveService service;

			public HashSet<string> pickUids;

			public HashSet<string> runUids;

			public bool outsideRead;

			public List<(Element, BoundingBoxXYZ)> outside;

			public Func<Element, DamperSlabRead> damperSlab;

			public bool floorKind;

			public int damperKept;

			public int damperElsewhere;

			public bool excludedBoxesRead;

			public List<BoundingBoxXYZ> excludedBoxes;

			public bool dampersInRun;

			public bool anyOther;

			public double oNZ;

			public double oXZ;

			public double oNX;

			public double oXX;

			public double oNY;

			public double oXY;

			public List<DamperSlabRead> pickedDampers;
		}

		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
		private struct WhyKeepSleeveLocals
		{
			public bool measured;

			public OpeningProbe opening;

			public Element fi;

			public BoundingBoxXYZ sb;
		}

		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
		private struct ReplaceForDamperLocals
		{
			public DamperSlabRead d;

			public Element fi;
		}

		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
		private struct PlaceSleeveLocals
		{
			public SleeveService service;

			public bool fracTag;
		}

		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
		private struct SolidBoxesInFrameLocals
		{
			public XYZ u;

			public XYZ v;

			public XYZ a;

			public List<double[]> boxes;
		}

		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
		private struct ProjectExtentsDirection
		{
			public XYZ dir;
		}

		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
		private struct ProjectExtentsRange
		{
			public double min;

			public double max;

			public int pts;
		}

		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
		private struct RefreshTagTextLocals
		{
			public SleeveService service;

			public bool fracTag2;
		}

		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
		private struct SolidBoundsLocals
		{
			public XYZ min;

			public XYZ max;

			public List<XYZ> capNormals;
		}

		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
		private struct FootingHostCollectLocals
		{
			public SleeveService service;

			public List<FootingHost> result;
		}

		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
		private struct DirectShapeSleeveLocals
		{
			public DirectShape sleeve;
		}

		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
		private struct SleeveIdLocalsA
		{
			public long id;
		}

		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
		private struct SleeveIdLocalsB
		{
			public long id;
		}

		internal enum Crossing
		{
			Through,
			NotThrough,
			Unknown
		}

		public enum MepTrade
		{
			PlumbingPipe,
			MechPipe,
			MechDuct,
			Unknown
		}

		internal struct SleeveFinalDims
		{
			public bool IsRound;
			public double RoundOdFt;
			public double RectWFt;
			public double RectHFt;
			public double InsulationFt;
			public double LengthFt;
		}

		private struct SleevePt
		{
			public XYZ Pt;

			public string ParentUid;

			public HashSet<string> Members;

			public SleeveFrame Frame;

			public bool Floor;

			public bool Wall;

			public ElementId Id;
		}
	}

	/// <summary>
	/// The constructor stores Start and End as given, without checking that Start is at most End.
	/// </summary>
	internal readonly struct FootingInterval
	{
		internal readonly double Start;

		internal readonly double End;

		internal FootingInterval(double start, double end)
		{
			Start = start;
			End = end;
		}
	}

	/// <summary>
	/// The host matches in this file compare only HostUid and LinkUid.
	/// </summary>
	internal sealed class FootingSleeveIdentity
	{
		internal string ParentUid;

		internal string HostUid;

		internal string LinkUid;

		internal FootingInterval Interval;
	}
}
