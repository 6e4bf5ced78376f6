/*
 * Maps a point hit on a structural face into host coordinates and confirms it by recomputing that
 * point from the face. Resolve (a ray hit with its reference context and face UV) and
 * ResolveDirect (a prepared point with no context or UV) both call ResolveInFrames.
 * ResolveInFrames tries each usable candidate transform and keeps those whose recomputed point
 * lies within PointToleranceFeet of the input; it returns the point, a unit normal and a frame
 * label. All passing frames have to agree, failures throw SolidHangerAttachmentException, and
 * Revit regeneration failures are always rethrown instead of skipping a frame.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FentaRel.Services.Hangers
{
    /// <summary>Versioned, verified coordinate binding for structural-face hanger attachment.</summary>
    internal static class SolidHangerFaceAttachment
    {
        /// <summary>
        /// About 0.00012 in; used both for matching points and for comparing unit normals.
        /// </summary>
        internal const double PointToleranceFeet = .00001;

        private static bool Finite(double number) => !double.IsNaN(number) && !double.IsInfinity(number);
        private static bool Finite(XYZ point) => point != null && Finite(point.X) && Finite(point.Y) && Finite(point.Z);
        private static bool Finite(UV point) => point != null && Finite(point.U) && Finite(point.V);
        private static void Need(bool valid, string message) { if (!valid) throw new SolidHangerAttachmentException(message); }
        /// <summary>
        /// Accepts only conformal transforms with finite components and a determinant magnitude
        /// above 1e-12. Any other exception while reading the transform counts as unusable.
        /// </summary>
        private static bool Usable(Transform transform)
        {
            if (transform == null) return false;
            try { return transform.IsConformal && Finite(transform.Origin) && Finite(transform.BasisX) && Finite(transform.BasisY) && Finite(transform.BasisZ) &&
                    Finite(transform.Determinant) && Math.Abs(transform.Determinant) > .000000000001; }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch { return false; }
        }

        internal static Result Resolve(Face face, ReferenceWithContext hit, Reference reference, Transform linkToHost, XYZ rayHit)
        {
            Need(face != null && hit != null && reference != null && Finite(rayHit), "The structural hit has no verifiable face or finite hit point.");
            // If the instance transform is missing or fails, context stays null and only the link
            // or identity frame is tried.
            Transform context = null; try { context = hit.GetInstanceTransform(); } catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; } catch { }
            return ResolveInFrames(face, reference, context, linkToHost, rayHit, true);
        }

        internal static Result ResolveDirect(Face face, Reference reference, Transform linkToHost, XYZ expectedPoint)
        {
            Need(face != null && reference != null && Finite(expectedPoint), "The prepared attachment has no live face or finite point.");
            return ResolveInFrames(face, reference, null, linkToHost, expectedPoint, false);
        }

        private static Result ResolveInFrames(Face face, Reference reference, Transform context, Transform linkToHost, XYZ rayHit, bool useNativeUv)
        {
            // The reference's own UV is read only for a ray hit; without it the point is projected
            // onto the face instead.
            UV nativeUv = null; if (useNativeUv) { try { nativeUv = reference.UVPoint; } catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; } catch { } }
            Need(nativeUv == null || Finite(nativeUv), "The structural reference has an invalid face coordinate.");
            var frames = new List<Candidate>();
            // Candidates in order: the instance transform, then the link (identity when linkToHost
            // is null), then link times context, which is added only with a native UV and both
            // parts usable. The first frame that passes supplies the returned Frame label.
            if (Usable(context)) frames.Add(new Candidate { Transform = context, Frame = "reference-context" });
            var linked = linkToHost ?? Transform.Identity;
            if (Usable(linked)) frames.Add(new Candidate { Transform = linked, Frame = linkToHost == null ? "identity" : "direct-link" });
            if (nativeUv != null && Usable(linkToHost) && Usable(context)) { try { var both = linkToHost.Multiply(context); if (Usable(both)) frames.Add(new Candidate { Transform = both, Frame = "direct-link-reference-context" }); } catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; } catch { } }
            Result selected = null;
            foreach (var frame in frames)
            {
                Result candidate;
                try
                {
                    UV uv = nativeUv;
                    XYZ world;
                    if (uv != null)
                    {
                        // With a UV, the face must contain it, and the evaluated point mapped into
                        // host coordinates must land on the hit checked below.
                        if (!face.IsInside(uv)) continue;
                        XYZ local = face.Evaluate(uv);
                        if (!Finite(local)) continue;
                        world = frame.Transform.OfPoint(local);
                    }
                    else
                    {
                        // Without a UV, the hit is brought into the face's local frame and
                        // projected, and Evaluate of the projected UV must reproduce the projected
                        // point.
                        XYZ local = frame.Transform.Inverse.OfPoint(rayHit);
                        if (!Finite(local)) continue;
                        var projection = face.Project(local);
                        if (projection == null || !Finite(projection.UVPoint) || !Finite(projection.XYZPoint)) continue;
                        uv = projection.UVPoint;
                        if (!face.IsInside(uv)) continue;
                        XYZ evaluated = face.Evaluate(uv);
                        if (!Finite(evaluated) || evaluated.DistanceTo(projection.XYZPoint) > PointToleranceFeet) continue;
                        world = frame.Transform.OfPoint(evaluated);
                    }
                    // A frame that maps the point anywhere other than the input is skipped, not
                    // treated as an error.
                    if (!Finite(world) || world.DistanceTo(rayHit) > PointToleranceFeet) continue;
                    var normal = face.ComputeNormal(uv); if (!Finite(normal)) continue;
                    // A mapped normal shorter than 1e-12 is rejected before it is normalized.
                    var worldNormal = frame.Transform.OfVector(normal); if (!Finite(worldNormal) || worldNormal.GetLength() < .000000000001) continue;
                    worldNormal = worldNormal.Normalize(); if (!Finite(worldNormal)) continue;
                    candidate = new Result { Point = world, Normal = worldNormal, Frame = frame.Frame };
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                catch { continue; }
                // A second passing frame is allowed only when its point and normal agree within
                // tolerance; any disagreement throws instead of picking one frame.
                if (selected == null) selected = candidate;
                else Need(selected.Point.DistanceTo(candidate.Point) <= PointToleranceFeet && selected.Normal.DistanceTo(candidate.Normal) <= PointToleranceFeet,
                    "The structural reference matches conflicting face coordinate frames. Review its placement before attaching the rod.");
            }
            Need(selected != null, "The structural hit could not be verified on its actual attachment face. Try another station or review the structural link.");
            return selected;
        }

        /// <summary>
        /// Point is in host coordinates, Normal has unit length, and Frame names the transform that
        /// produced them.
        /// </summary>
        internal sealed class Result { internal XYZ Point; internal XYZ Normal; internal string Frame; }
        private sealed class Candidate { internal Transform Transform; internal string Frame; }
    }
}
