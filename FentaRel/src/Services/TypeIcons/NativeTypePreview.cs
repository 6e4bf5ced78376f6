/*
 * Writes a native preview image onto a managed direct-shape type. It borrows the preview element
 * made for a duplicate of an existing duct or basic wall type, re-points it at the target, feeds
 * it a checked PNG, regenerates, and reads each step back through the native call table. Ensure
 * and EnsureWith screen the document with WriteSkip, then run WriteSequence in a SubTransaction
 * that is committed only when every step succeeds. Any violation, native exception or later
 * failure rolls it back and reports to NativeGate. While the gate is on probation, OnDocumentReady
 * runs the same sequence as a probe inside a Transaction that is never committed, counting probes
 * and probed documents in static state shared across the session. RemovePreviews deletes preview
 * elements already attached to such types, and CommitWatch ends the commit marker after a
 * committed write.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.Revit.DB;
using FentaRel.Services.Hangers;
using FentaRel.Services.TypeIcons.NativePreview;

namespace FentaRel.Services.TypeIcons
{
    /// <summary>Native type previews for managed direct-shape types.</summary>
    internal static class NativeTypePreview
    {
        /// <summary>
        /// Marks a missing preview id: PreviewId returns it for a type with no preview, and
        /// SetPreviewId writes it to detach one.
        /// </summary>
        private const long InvalidId = -1;
        /// <summary>
        /// Upper bound on the PNG file size that PreparePng accepts: 1,048,576 bytes.
        /// </summary>
        private const int MaxPngBytes = 1024 * 1024;
        /// <summary>
        /// ProbeSkip returns "limit" once this many probes have started in the session, until
        /// ResetSession clears the count.
        /// </summary>
        private const int MaxProbesPerSession = 3;
        /// <summary>
        /// Full image paths this long or longer are refused as "image-path".
        /// </summary>
        private const int MaxPathLength = 260;
        /// <summary>
        /// A 32-digit GUID in "N" format is appended, so each temporary type gets a unique name.
        /// </summary>
        private const string TemporaryName = "FentaRel preview ";
        /// <summary>
        /// A GUID is appended here too, so each probe type name is unique.
        /// </summary>
        private const string ProbeName = "FentaRel preview check ";

        /// <summary>
        /// Probe increments this before any of its own checks, so a probe that stops early still
        /// uses up budget.
        /// </summary>
        private static int probes;

        /// <summary>
        /// Mutable record for one write or probe. Step names the current stage for messages,
        /// Changed marks that the model has been altered, and Skip holds why WriteSequence returned
        /// false. The seed and id fields let later checks, and the probe's rollback checks, find
        /// what was used or created.
        /// </summary>
        private sealed class Progress
        {
            internal string Step = "start";
            internal bool Changed;
            internal string Skip;
            internal NativeVerdicts.Marker Marker;
            internal ElementType Seed;
            /// <summary>
            /// Stays InvalidId until FindSeed picks a seed; CheckSeed compares the seed's current
            /// preview id against it.
            /// </summary>
            internal long SeedPreview = InvalidId;
            /// <summary>
            /// The seed's raster pointer stored as a number. Zero means the seed's preview held no
            /// image, and CheckSeed then skips the image comparison.
            /// </summary>
            internal long SeedRaster;
            /// <summary>
            /// Temporary and Legend keep InvalidId unless the borrowing branch of WriteSequence
            /// ran; ProbeSteps only checks for leftovers among the ids that were set.
            /// </summary>
            internal long Temporary = InvalidId;
            internal long Legend = InvalidId;
        }

        /// <summary>
        /// A null document gives false, and so does any exception from the gate.
        /// </summary>
        internal static bool IsOn(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                return doc != null && NativeGate.IsOn(doc.Application);
            }
            catch
            {
                // Without an answer, preview is off.
                return false;
            }
        }

        /// <summary>Give a managed direct-shape type a native preview of the
        /// given picture.  A type whose preview already holds an image is
        /// left alone.  True if the preview was written.</summary>
        internal static bool Ensure(Autodesk.Revit.DB.Document doc,
            ElementType type, string png)
        {
            // The gate is asked again on each call, so a gate tripped by an earlier write stops
            // later ones.
            try
            {
                if (doc == null || type == null || !NativeGate.IsOn(doc.Application))
                    return false;
                return Write(NativeGate.Table, doc, type, png);
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
            {
                // Rethrown so a failed regeneration reaches the caller instead of being counted as
                // an environment failure. When it comes from the write, Write has already rolled
                // back and turned previews off for the process.
                throw;
            }
            catch (Exception e)
            {
                // Any other failure, including one from the gate check itself, is counted by
                // exception type name and reported as no write.
                NativeVerdicts.Count("environment " + e.GetType().Name);
                return false;
            }
        }

        /// <summary>Test seam: exercise the write path against a specific
        /// table.</summary>
        internal static bool EnsureWith(NativeTable table, Autodesk.Revit.DB.Document doc,
            ElementType type, string png)
        {
            // Unlike Ensure, this path lets exceptions propagate and uses the caller's table
            // instead of NativeGate.Table.
            if (table == null || doc == null || type == null ||
                !NativeGate.IsOn(doc.Application)) return false;
            return Write(table, doc, type, png);
        }

        /// <summary>
        /// Failures inside NativeVerdicts are swallowed, so the caller is never interrupted;
        /// Shutdown below does the same.
        /// </summary>
        internal static void ApplyRemoteOff(string[] list)
        {
            try { NativeVerdicts.ApplyRemoteOff(list); }
            catch { }
        }

        internal static void Shutdown()
        {
            try { NativeVerdicts.Shutdown(); }
            catch { }
        }

        /// <summary>Test seam: lets the per-session probe budget be
        /// exercised.</summary>
        internal static void ResetSession()
        {
            // Clearing both lets a test start probes again, including on documents already probed.
            probes = 0;
            probedDocuments.Clear();
        }

        private static void Count(string what) { NativeVerdicts.Count(what); }

        private static NativeContractViolation Violation(string check, string message)
        {
            return new NativeContractViolation(check, message);
        }

        /// <summary>
        /// Runs the screened write inside a SubTransaction of the caller's open transaction. On
        /// success it commits and records the write. A contract violation or native exception rolls
        /// back and trips the gate, and a failed regeneration turns previews off for the process
        /// and rethrows. Any other exception trips the gate only if the model was already changed.
        /// </summary>
        private static bool Write(NativeTable t, Autodesk.Revit.DB.Document doc,
            ElementType type, string png)
        {
            Autodesk.Revit.ApplicationServices.Application app = doc.Application;
            // WriteSkip may replace type with the DirectShapeType looked up from the document, so
            // the rest of the write works on that element.
            string why = WriteSkip(doc, ref type);
            if (why != null) { Count("skip " + why); return false; }

            Progress progress = new Progress();
            using (SubTransaction scope = new SubTransaction(doc))
            {
                // A subtransaction needs the caller's transaction to be open, which WriteSkip
                // checked through IsModifiable.
                if (scope.Start() != Autodesk.Revit.DB.TransactionStatus.Started)
                { Count("skip subtransaction"); return false; }
                try
                {
                    // WriteSequence returns false only before the model is touched, so rolling
                    // back loses nothing. Skip names the reason, and "already" covers a null Skip.
                    if (!WriteSequence(t, doc, type, png, progress))
                    {
                        RollBack(scope);
                        Count(progress.Skip ?? "already");
                        return false;
                    }
                    progress.Step = "committed";
                    // A commit that is declined throws into the generic catch below, which rolls
                    // back and, since Changed is set by then, trips the gate.
                    Autodesk.Revit.DB.TransactionStatus commit = scope.Commit();
                    if (commit != Autodesk.Revit.DB.TransactionStatus.Committed)
                        throw new InvalidOperationException("Revit declined the type preview.");
                    // The session write is recorded and a commit marker begun. If the marker is
                    // armed, CommitWatch ends it at the document's next change or close.
                    NativeVerdicts.SessionWrite(NativeGate.Key16);
                    bool armed = NativeVerdicts.BeginCommitMarker(NativeGate.Key16);
                    if (armed) NativeTypePreview.CommitWatch.Start(doc);
                    Count("written");
                    return true;
                }
                catch (NativeContractViolation v)
                {
                    RollBack(scope);
                    // The violation's check name becomes part of the trip code; for example, a
                    // failed readback gives NP-POISON:readback.
                    NativeGate.Trip(app, "NP-POISON:" + v.Check, v.Message);
                    return false;
                }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException r)
                {
                    // Never persist a model whose preview images did not
                    // regenerate.
                    RollBack(scope);
                    // Switching previews off for the whole process stops later writes in this
                    // session before the exception is rethrown.
                    NativeGate.OffForProcess(app, "NP-OFF-REGEN",
                        "Revit could not regenerate after a preview write: " + r.Message);
                    throw;
                }
                catch (SEHException x)
                {
                    RollBack(scope);
                    // The native error code is shown as eight hex digits, alongside the stage that
                    // was running.
                    NativeGate.Trip(app, "NP-POISON:seh",
                        "A native exception (" + x.ErrorCode.ToString("X8") +
                        ") at " + progress.Step + ".");
                    return false;
                }
                catch (Exception e)
                {
                    RollBack(scope);
                    // Once the model was asked to change, a failure trips
                    // the gate.
                    if (progress.Changed)
                        NativeGate.Trip(app, "NP-POISON:exception",
                            progress.Step + ": " + e.GetBaseException().Message);
                    else
                        Count("environment " + progress.Step);
                    return false;
                }
                finally
                {
                    // The in-flight marker that WriteSequence took is disposed on every path,
                    // whether or not the write succeeded.
                    progress.Marker?.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns a short reason the document or type cannot be written, or null. Document-level
        /// checks come first, then the type. On success, type is replaced by the DirectShapeType
        /// fetched from the document.
        /// </summary>
        private static string WriteSkip(Autodesk.Revit.DB.Document doc, ref ElementType type)
        {
            if (doc.IsFamilyDocument) return "family";
            if (doc.IsLinked) return "linked";
            if (doc.IsReadOnly) return "read-only";
            // IsModifiable means a transaction is open, which the SubTransaction in Write
            // requires.
            if (!doc.IsModifiable) return "no-transaction";

            // A shared model is only written once the supervised probe
            // proved it safe (NP-ON-PROVEN); on any other verdict leave it
            // alone.
            if (doc.IsWorkshared || doc.IsModelInCloud)
                if (NativeGate.Code != "NP-ON-PROVEN") return "shared-unproven";
            if (!type.IsValidObject) return "invalid";

            DirectShapeType dst = doc.GetElement(type.Id) as DirectShapeType;
            // Both the id and the UniqueId must match, so a type object whose id resolves to a
            // different element here is refused.
            if (dst == null || dst.UniqueId != type.UniqueId)
                return "not-directshape";
            // Only direct-shape types that TypeIcon reports as having their own image get a native
            // preview.
            if (!TypeIcon.HasOwnImage(doc, dst)) return "no-type-image";
            // In a workshared model the type must be borrowed by this user and current with
            // central.
            if (doc.IsWorkshared && !CurrentForUser(doc, dst.Id, true))
                return "not-owned-or-stale";
            type = dst;
            return null;
        }

        /// <summary>Revit-reported trust for one element of a shared model.
        /// <paramref name="requireOwnership"/> demands borrowed-by-this-user
        /// on top of readiness; false only asks for readiness, which is what
        /// evidence-gathering probes may touch — nothing is modified without
        /// the whole write gate.</summary>
        private static bool CurrentForUser(Autodesk.Revit.DB.Document doc,
            Autodesk.Revit.DB.ElementId id, bool requireOwnership)
        {
            // Owned by another user is always refused. With requireOwnership, anything short of
            // owned-by-this-user is refused too. CurrentWithCentral then passes, and
            // UpdatedInCentral passes only for an element this user owns. For example, NotOwned
            // with CurrentWithCentral passes a readiness check, but NotOwned with UpdatedInCentral
            // fails. Any other status, or an API exception, gives false.
            try
            {
                Autodesk.Revit.DB.CheckoutStatus checkout =
                    Autodesk.Revit.DB.WorksharingUtils.GetCheckoutStatus(doc, id);
                if (checkout == Autodesk.Revit.DB.CheckoutStatus.OwnedByOtherUser ||
                    (requireOwnership && checkout != Autodesk.Revit.DB.CheckoutStatus.OwnedByCurrentUser))
                    return false;
                Autodesk.Revit.DB.ModelUpdatesStatus status =
                    Autodesk.Revit.DB.WorksharingUtils.GetModelUpdatesStatus(doc, id);
                return status == Autodesk.Revit.DB.ModelUpdatesStatus.CurrentWithCentral ||
                    (status == Autodesk.Revit.DB.ModelUpdatesStatus.UpdatedInCentral &&
                     checkout == Autodesk.Revit.DB.CheckoutStatus.OwnedByCurrentUser);
            }
            catch { return false; }
        }

        /// <summary>
        /// Rolls back only a still-started subtransaction, so repeated calls after a commit or an
        /// earlier rollback do nothing; errors are swallowed.
        /// </summary>
        private static void RollBack(SubTransaction scope)
        {
            try { if (scope.GetStatus() == Autodesk.Revit.DB.TransactionStatus.Started) scope.RollBack(); }
            catch { }
        }

        /// <summary>
        /// Stages: read the target's existing preview, validate the image, borrow a fresh preview
        /// element when there is none, feed it the image, regenerate, and re-verify. Each stage
        /// sets Step for diagnostics, and every native set is read back, throwing
        /// NativeContractViolation on a mismatch. It returns false only before the first model
        /// change.
        /// </summary>
        private static bool WriteSequence(NativeTable t, Autodesk.Revit.DB.Document doc,
            ElementType target, string png, Progress progress)
        {
            // Without an in-flight marker nothing is attempted. The marker is disposed by the
            // caller's finally, not here.
            progress.Marker = NativeVerdicts.Inflight(NativeGate.Key16);
            if (progress.Marker == null) { progress.Skip = "skip marker"; return false; }
            // The same scratch variable is passed by reference into every CheckElement and
            // CheckLegend call of this sequence.
            long scratch = 0;
            long targetId = target.Id.Value;

            progress.Step = "read";
            long existing = NativeCalls.PreviewId(t, Handle(t, target, ref scratch, "The type"));
            // An existing preview is reused only if its element exists, is usable by this user, is
            // a type preview owned by the target, and holds no image yet.
            if (existing != InvalidId)
            {
                Autodesk.Revit.DB.Element legend = doc.GetElement(
                    new Autodesk.Revit.DB.ElementId(existing));
                if (legend == null) { progress.Skip = "skip legend-missing"; return false; }
                if (doc.IsWorkshared && !CurrentForUser(doc, legend.Id, true))
                { progress.Skip = "skip legend-not-owned-or-stale"; return false; }
                // Non-strict, so a preview that is not a type preview, or belongs to another type,
                // becomes a skip instead of a violation.
                IntPtr existingPng = Legend(t, legend, targetId, ref scratch, strict: false);
                if (existingPng == IntPtr.Zero)
                { progress.Skip = "skip legend-owner"; return false; }
                // A preview that already holds an image is left alone.
                if (NativeCalls.Raster(t, existingPng) != IntPtr.Zero)
                { progress.Skip = "already"; return false; }
            }

            progress.Step = "image";
            // The returned string is a skip reason, not a path; folded receives the full path that
            // PrepareImage reads.
            string path = PreparePng(png, out string folded, out int width, out int height);
            if (path != null) { progress.Skip = "skip " + path; return false; }
            // A seed is only needed when a fresh preview element must be borrowed.
            if (existing == InvalidId && !FindSeed(t, doc, progress, ref scratch))
            { progress.Skip = "skip no-seed"; return false; }
            // The native image is built before any model change, so a failure here is counted as
            // an environment problem rather than tripping the gate.
            IntPtr image = PrepareImage(t, folded, width, height);

            if (existing == InvalidId)
            {
                // The target borrows a fresh preview element:
                // 1. duplicate the seed, which gives the temporary type its
                //    own preview element,
                // 2. detach that element from the temporary type,
                // 3. make the element belong to the target,
                // 4. attach the target to the element, and finally
                // 5. delete the temporary type.
                progress.Step = "duplicate";
                ElementType fallback = progress.Seed.Duplicate(
                    TemporaryName + Guid.NewGuid().ToString("N"));
                progress.Temporary = fallback.Id.Value;
                long fallbackPreview = NativeCalls.PreviewId(t,
                    Handle(t, fallback, ref scratch, "The temporary type"));
                // The duplicate must receive its own preview id, different from the seed's;
                // otherwise re-pointing it would take the seed's preview.
                if (fallbackPreview == InvalidId || fallbackPreview == progress.SeedPreview)
                    throw Violation("duplicate", "The duplicate type did not receive its own preview.");
                progress.Legend = fallbackPreview;
                Autodesk.Revit.DB.Element staying = doc.GetElement(
                    new Autodesk.Revit.DB.ElementId(fallbackPreview))
                    ?? throw Violation("legend", "The duplicate's preview element does not exist.");
                // Strict check that the new element is a type preview owned by the temporary type
                // before it is touched.
                Legend(t, staying, progress.Temporary, ref scratch, strict: true);
                // From here on, a failure trips the gate instead of being counted as an
                // environment problem.
                progress.Changed = true;

                progress.Step = "temporary-cleared";
                NativeCalls.SetPreviewId(t,
                    Handle(t, fallback, ref scratch, "The temporary type"), InvalidId);
                // Read back, so a detach that did not take effect stops the sequence before
                // ownership moves.
                if (NativeCalls.PreviewId(t, Handle(t, fallback, ref scratch, "The temporary type")) != InvalidId)
                    throw Violation("readback", "The temporary type kept its preview.");
                NativeGate.Step("temporary-cleared");

                progress.Step = "component-set";
                // The element is checked against the temporary owner, then re-pointed; the second
                // Legend call confirms the target now owns it.
                NativeCalls.SetComponentType(t, Legend(t, staying, progress.Temporary, ref scratch, strict: true),
                    targetId);
                Legend(t, staying, targetId, ref scratch, strict: true);
                NativeGate.Step("component-set");

                progress.Step = "target-set";
                NativeCalls.SetPreviewId(t, Handle(t, target, ref scratch, "The type"), fallbackPreview);
                if (NativeCalls.PreviewId(t, Handle(t, target, ref scratch, "The type")) != fallbackPreview)
                    throw Violation("readback", "The type did not take the preview.");
                NativeGate.Step("target-set");

                progress.Step = "temporary-deleted";
                // Exactly one element, the temporary type, may be removed. A delete that also
                // takes the borrowed preview element, or anything else, is a violation.
                ICollection<Autodesk.Revit.DB.ElementId> removed = doc.Delete(fallback.Id);
                if (removed.Count != 1 || removed.First().Value != progress.Temporary)
                    throw Violation("delete", "Removing the temporary type removed " +
                        removed.Count + " elements.");
                // The seed was only duplicated, so its preview id and image must be unchanged.
                CheckSeed(t, doc, progress, ref scratch);
                existing = fallbackPreview;
            }

            progress.Step = "image-acquired";
            Autodesk.Revit.DB.Element legendNow = doc.GetElement(
                new Autodesk.Revit.DB.ElementId(existing))
                ?? throw Violation("legend", "The preview element is gone.");
            // Both branches arrive here with existing naming the preview element, whether it was
            // found or borrowed.
            if (NativeCalls.PreviewId(t, Handle(t, target, ref scratch, "The type")) != existing)
                throw Violation("readback", "The type lost its preview.");
            // Set again for the reuse branch, which skipped the borrowing steps.
            progress.Changed = true;
            NativeCalls.Acquire(t, Legend(t, legendNow, targetId, ref scratch, strict: true), image);
            NativeGate.Step("image-acquired");

            progress.Step = "regenerated";
            // A RegenerationFailedException from here reaches Write, which rolls back and switches
            // previews off for the process.
            doc.Regenerate();
            NativeGate.Step("regenerated");

            progress.Step = "recheck";
            if (NativeCalls.PreviewId(t, Handle(t, target, ref scratch, "The type")) != existing)
                throw Violation("readback", "The type lost its preview.");
            legendNow = doc.GetElement(new Autodesk.Revit.DB.ElementId(existing))
                ?? throw Violation("legend", "The preview element is gone.");
            // After regeneration the preview element must still belong to the target and hold an
            // image.
            if (NativeCalls.Raster(t, Legend(t, legendNow, targetId, ref scratch, strict: true)) == IntPtr.Zero)
                throw Violation("acquire", "Revit did not keep the preview image.");
            // Only a sequence that borrowed from a seed rechecks it.
            if (progress.Seed != null) CheckSeed(t, doc, progress, ref scratch);
            return true;
        }

        /// <summary>
        /// Gets the native handle for an element, flagging whether it is a type, and has
        /// CheckElement validate it against the element id together with the shared document value.
        /// </summary>
        private static IntPtr Handle(NativeTable t, Autodesk.Revit.DB.Element element,
            ref long document, string what)
        {
            IntPtr handle = NativeGate.ModelHandle(element, element is ElementType);
            NativeCalls.CheckElement(t, handle, element.Id.Value, ref document, what);
            return handle;
        }

        /// <summary>
        /// Returns the native handle of a preview element after CheckLegend, but only when it is a
        /// type preview whose component type equals owner. Non-strict callers get IntPtr.Zero on a
        /// mismatch; strict callers get a NativeContractViolation.
        /// </summary>
        private static IntPtr Legend(NativeTable t, Autodesk.Revit.DB.Element element,
            long owner, ref long document, bool strict)
        {
            IntPtr handle = NativeGate.ModelHandle(element, false);
            NativeCalls.CheckLegend(t, handle, element.Id.Value, ref document);
            if (!NativeCalls.IsTypePreview(t, handle))
            {
                if (!strict) return IntPtr.Zero;
                throw Violation("type-preview", "The preview element is not a type preview.");
            }
            if (NativeCalls.ComponentType(t, handle) != owner)
            {
                if (!strict) return IntPtr.Zero;
                throw Violation("legend-owner", "The preview belongs to another type.");
            }
            return handle;
        }

        private static bool FindSeed(NativeTable t, Autodesk.Revit.DB.Document doc,
            Progress progress, ref long document)
        {
            // A seed already found for this Progress is reused; ProbeSteps calls FindSeed before
            // WriteSequence does.
            if (progress.Seed != null) return true;
            // The seed is a copyable duct or basic wall type whose preview
            // element belongs to it.
            foreach (ElementType candidate in
                new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Mechanical.DuctType))
                .Cast<ElementType>()
                .Concat(new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.WallType))
                    .Cast<Autodesk.Revit.DB.WallType>()
                    .Where(w => w.Kind == Autodesk.Revit.DB.WallKind.Basic)
                    .Cast<ElementType>()))
            {
                if (!candidate.CanBeCopied) continue;
                // Only readiness is required, because the seed is duplicated and read, not
                // modified.
                if (doc.IsWorkshared && !CurrentForUser(doc, candidate.Id, requireOwnership: false))
                    continue;
                long preview = NativeCalls.PreviewId(t, Handle(t, candidate, ref document, "The seed type"));
                if (preview == InvalidId) continue;
                Autodesk.Revit.DB.Element legend = doc.GetElement(
                    new Autodesk.Revit.DB.ElementId(preview));
                if (legend == null) continue;
                if (doc.IsWorkshared && !CurrentForUser(doc, legend.Id, requireOwnership: false))
                    continue;
                IntPtr png = Legend(t, legend, candidate.Id.Value, ref document, strict: false);
                if (png == IntPtr.Zero) continue;
                // The raster pointer is kept as a number; zero means the preview holds no image.
                long raster = NativeCalls.Raster(t, png).ToInt64();
                // In a shared model only a preview that holds an image can
                // lend.
                if (doc.IsWorkshared && raster == 0) continue;
                progress.Seed = candidate;
                progress.SeedPreview = preview;
                progress.SeedRaster = raster;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Throws unless the seed still exists, still points at the same preview element, and that
        /// element is still a type preview owned by the seed. When the seed had an image, the
        /// raster pointer must also be the same.
        /// </summary>
        private static void CheckSeed(NativeTable t, Autodesk.Revit.DB.Document doc,
            Progress progress, ref long document)
        {
            ElementType seed = progress.Seed;
            if (seed == null || !seed.IsValidObject)
                throw Violation("seed", "The seed type is gone.");
            if (NativeCalls.PreviewId(t, Handle(t, seed, ref document, "The seed type")) != progress.SeedPreview)
                throw Violation("seed", "The seed type's preview changed.");
            Autodesk.Revit.DB.Element legend = doc.GetElement(
                new Autodesk.Revit.DB.ElementId(progress.SeedPreview))
                ?? throw Violation("seed", "The seed type's preview element is gone.");
            long raster = NativeCalls.Raster(t, Legend(t, legend, seed.Id.Value, ref document, strict: true)).ToInt64();
            // With SeedRaster 0, any raster is accepted; with a nonzero value, any other pointer
            // is a violation.
            if (progress.SeedRaster != 0 && raster != progress.SeedRaster)
                throw Violation("seed", "The seed type's preview image changed.");
        }

        /// <summary>Checks that the picture is a PNG of sane size inside the
        /// program's preview folder.  Returns why not, or null.</summary>
        private static string PreparePng(string png, out string path,
            out int width, out int height)
        {
            // The out values are set first, so every failure path returns null and zero sizes.
            path = null;
            width = height = 0;
            try
            {
                if (string.IsNullOrEmpty(png)) return "image-missing";
                path = Path.GetFullPath(png);
                // The trailing separator stops a sibling folder whose name merely starts with
                // "Preview" from passing the prefix check. GetFullPath on both sides resolves
                // relative segments before the comparison.
                string folder = Path.GetFullPath(
                    Path.Combine(App.UserDataDir, "TypeIcons", "Preview"))
                    + Path.DirectorySeparatorChar;
                if (!path.StartsWith(folder, StringComparison.OrdinalIgnoreCase) ||
                    path.Length >= MaxPathLength) return "image-path";
                FileInfo info = new FileInfo(path);
                // The file must exist and be between 64 bytes and MaxPngBytes inclusive.
                if (!info.Exists || info.Length < 64 || info.Length > MaxPngBytes)
                    return "image-file";
                byte[] bytes = File.ReadAllBytes(path);
                // At least eight bytes, with the first four matching the PNG signature.
                if (bytes.Length < 8 || bytes[0] != 0x89 || bytes[1] != 0x50 ||
                    bytes[2] != 0x4E || bytes[3] != 0x47) return "image-format";
                // Decoding with Bitmap gives the dimensions; a file that will not decode ends in
                // "image-read".
                using (MemoryStream stream = new MemoryStream(bytes))
                using (Bitmap bitmap = new Bitmap(stream))
                { width = bitmap.Width; height = bitmap.Height; }
                // Both sides must lie between 16 and 512 inclusive. For example, 32 by 32 passes,
                // while 600 by 400 returns "image-size".
                return width < 16 || height < 16 || width > 512 || height > 512
                    ? "image-size" : null;
            }
            catch (Exception) { return "image-read"; }
        }

        /// <summary>
        /// Builds a native string from the path, reads the PNG at the size PreparePng measured,
        /// then releases the string before returning the image.
        /// </summary>
        private static IntPtr PrepareImage(NativeTable t, string path, int width, int height)
        {
            IntPtr read = NativeCalls.MakeString(t, path);
            IntPtr image = NativeCalls.ReadPng(t, read, width, height);
            NativeCalls.DestroyString(t, read, path);
            return image;
        }

        // While the gate is on probation, a newly ready document may run
        // the supervised, rolled-back check.
        internal static void OnDocumentReady(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                // Every exception from the checks or the probe is counted by type name, so
                // document-ready handling never throws.
                if (doc == null || !doc.IsValidObject) return;
                if (NativeGate.Current(doc.Application) != GateState.Probation) return;
                string skip = ProbeSkip(doc);
                if (skip != null) { Count("check skipped " + skip); return; }
                Probe(doc);
            }
            catch (Exception e) { Count("check error " + e.GetType().Name); }
        }

        /// <summary>
        /// A probe needs a standalone, writable project with no transaction open, because Probe
        /// starts its own Transaction. The already-checked test adds the key as a side effect, so
        /// it runs last; a document skipped for another reason can still be probed later.
        /// </summary>
        private static string ProbeSkip(Autodesk.Revit.DB.Document doc)
        {
            if (doc.IsFamilyDocument) return "family";
            if (doc.IsLinked) return "linked";
            if (doc.IsReadOnly) return "read-only";
            if (doc.IsModifiable) return "transaction-open";
            if (doc.IsWorkshared || doc.IsModelInCloud) return "shared-unproven";
            if (SolidHangerCatalog.IsOpeningVerifiedSource(doc)) return "catalog-source";
            if (probes >= MaxProbesPerSession) return "limit";
            if (OtherUnsaved(doc)) return "other-unsaved";
            // An unsaved document is keyed by its title, for example "unsaved Project1"; keys
            // compare case-insensitively.
            string key = string.IsNullOrEmpty(doc.PathName)
                ? "unsaved " + doc.Title : doc.PathName;
            if (!probedDocuments.Add(key)) return "already-checked";
            return null;
        }

        /// <summary>
        /// Any other open, non-linked document with unsaved changes blocks the probe, and an
        /// enumeration error counts as blocking.
        /// </summary>
        private static bool OtherUnsaved(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                foreach (Autodesk.Revit.DB.Document document in doc.Application.Documents)
                    if (document != null && !document.IsLinked &&
                        !document.Equals(doc) && document.IsModified) return true;
                return false;
            }
            catch { return true; }
        }

        private static readonly HashSet<string> probedDocuments =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Takes a probe from the budget, records the element total, takes an in-flight marker and
        /// runs the table self-test. It then runs ProbeSteps inside a Transaction that is rolled
        /// back. Only when the element count afterwards equals the count before is ProbePassed
        /// called.
        /// </summary>
        private static void Probe(Autodesk.Revit.DB.Document doc)
        {
            Autodesk.Revit.ApplicationServices.Application app = doc.Application;
            NativeTable t = NativeGate.Table;
            // With no table nothing is probed, and the budget is not used.
            if (t == null) { return; }

            probes++;
            // Every probe writes the same fixed sample picture.
            string png = TypeIcon.PreviewFile("TypeIcon_ClevisHanger.png");
            Progress progress = new Progress();
            int before = CountElements(doc);

            using (NativeVerdicts.Marker inFlight = NativeVerdicts.Inflight(NativeGate.Key16))
            {
                if (inFlight == null) { Count("check skipped marker"); return; }
                // A failed self-test trips the gate and ends the probe before any transaction
                // starts.
                try { NativeGate.SelfTest(t); }
                catch (NativeContractViolation v) { NativeGate.Trip(app, "NP-OFF-SELFTEST", v.Message); return; }
                catch (SEHException x)
                {
                    NativeGate.Trip(app, "NP-OFF-SELFTEST",
                        "The AString self-test raised a native exception (" +
                        x.ErrorCode.ToString("X8") + ").");
                    return;
                }

                bool verified = false;
                using (Autodesk.Revit.DB.Transaction scope =
                    new Autodesk.Revit.DB.Transaction(doc, "FentaRel preview check"))
                {
                    if (scope.Start() != Autodesk.Revit.DB.TransactionStatus.Started)
                    { Count("check skipped transaction"); return; }
                    try
                    {
                        ProbeSteps(t, doc, png, progress);
                        // The whole check, changes included, is rolled back.
                        scope.RollBack();

                        progress.Step = "count";
                        // The count is taken after the rollback, so anything that survived the
                        // rollback fails the probe.
                        if (CountElements(doc) != before)
                            throw Violation("count", "The check left elements behind.");
                        verified = true;
                    }
                    catch (NativeContractViolation v)
                    {
                        RollBack(scope);
                        NativeGate.Trip(app, "NP-PROBE:" + v.Check, v.Message);
                    }
                    catch (SEHException x)
                    {
                        RollBack(scope);
                        NativeGate.Trip(app, "NP-PROBE:seh",
                            "A native exception (" + x.ErrorCode.ToString("X8") +
                            ") at " + progress.Step + ".");
                    }
                    catch (Exception e)
                    {
                        RollBack(scope);
                        // A failure only trips the gate once the model was
                        // asked to change.
                        if (progress.Changed)
                            NativeGate.Trip(app, "NP-PROBE:" + progress.Step, e.GetBaseException().Message);
                        else
                            Count("check environment " + progress.Step);
                    }
                    finally
                    {
                        // This is the marker WriteSequence took, separate from inFlight.
                        progress.Marker?.Dispose();
                        // Covers early exits; after the explicit rollback above this call does
                        // nothing, since RollBack checks the status.
                        RollBack(scope);
                    }
                }
                if (verified) NativeGate.ProbePassed(app);
            }
        }

        /// <summary>
        /// Creates a throwaway direct-shape type and runs the full WriteSequence on it in a nested
        /// subtransaction. It checks that Revit renders a preview, rolls the write back, then
        /// checks that every trace of the write is gone and the seed is unchanged. The outer
        /// subtransaction, which holds the throwaway type, is rolled back in finally.
        /// </summary>
        private static void ProbeSteps(NativeTable t, Autodesk.Revit.DB.Document doc,
            string png, Progress progress)
        {
            using (SubTransaction scope = new SubTransaction(doc))
            {
                if (scope.Start() != Autodesk.Revit.DB.TransactionStatus.Started)
                    throw new InvalidOperationException("The check could not start.");
                try
                {
                    progress.Step = "check-type";
                    ElementType type = DirectShapeType.Create(doc,
                        ProbeName + Guid.NewGuid().ToString("N"),
                        new Autodesk.Revit.DB.ElementId(Autodesk.Revit.DB.BuiltInCategory.OST_GenericModel));
                    long scratch = 0;
                    // A freshly created type must start with no preview, or the borrowing path
                    // would not be exercised.
                    if (NativeCalls.PreviewId(t, Handle(t, type, ref scratch, "The check type")) != InvalidId)
                        throw new InvalidOperationException("A new type already has a preview.");
                    // The seed is found here, so its absence is reported as an ordinary failure;
                    // WriteSequence then reuses it.
                    if (!FindSeed(t, doc, progress, ref scratch))
                        throw new InvalidOperationException("The project has no type that can lend a preview.");
                    // Counted after the check type exists, so the rollback comparison below
                    // excludes it.
                    int before = CountElements(doc);

                    // The write runs in a nested transaction that is rolled
                    // back below.
                    using (SubTransaction write = new SubTransaction(doc))
                    {
                        if (write.Start() != Autodesk.Revit.DB.TransactionStatus.Started)
                            throw new InvalidOperationException("The check could not start its write.");
                        try
                        {
                            if (!WriteSequence(t, doc, type, png, progress))
                                throw new InvalidOperationException("The check write was skipped: " +
                                    (progress.Skip ?? "unknown") + ".");

                            progress.Step = "preview-image";
                            // Revit must produce a bitmap for the check type while the write is
                            // still in place.
                            using (Bitmap bitmap = ((ElementType)type).GetPreviewImage(new System.Drawing.Size(32, 32)))
                                if (bitmap == null)
                                    throw Violation("preview-image", "Revit shows no preview for the check type.");
                        }
                        finally { RollBack(write); }
                    }
                    // After the rollback nothing the write made may remain,
                    // and the seed and the element count are unchanged.
                    progress.Step = "rolled-back";
                    // The scratch value is reset before the post-rollback readbacks.
                    scratch = 0;
                    if (NativeCalls.PreviewId(t, Handle(t, type, ref scratch, "The check type")) != InvalidId)
                        throw Violation("rollback", "Rolling back left the check type with a preview.");
                    if (progress.Temporary != InvalidId &&
                        doc.GetElement(new Autodesk.Revit.DB.ElementId(progress.Temporary)) != null)
                        throw Violation("rollback", "Rolling back left the temporary type.");
                    if (progress.Legend != InvalidId &&
                        doc.GetElement(new Autodesk.Revit.DB.ElementId(progress.Legend)) != null)
                        throw Violation("rollback", "Rolling back left the preview element.");
                    CheckSeed(t, doc, progress, ref scratch);
                    if (CountElements(doc) != before)
                        throw Violation("rollback", "Rolling back changed the element count.");
                    progress.Step = "rolled-back-preview";
                    // The seed's preview image is requested and disposed; an exception here fails
                    // the check like any other error.
                    using (progress.Seed.GetPreviewImage(new System.Drawing.Size(32, 32))) { }
                    // Once rolled back, the check type must again have no preview image.
                    using (Bitmap bitmap = ((ElementType)type).GetPreviewImage(new System.Drawing.Size(32, 32)))
                        if (bitmap != null)
                            throw Violation("rollback", "After the rollback Revit still shows a preview for the check type.");
                }
                finally
                {
                    RollBack(scope);
                }
            }
        }

        /// <summary>Deletes the preview elements that belong to managed
        /// direct-shape types with their own image.  Returns how many were
        /// removed.</summary>
        internal static int RemovePreviews(Autodesk.Revit.DB.Document doc)
        {
            // Nothing is removed from family, linked or read-only documents, or when no
            // transaction is open.
            if (doc == null || doc.IsFamilyDocument || doc.IsLinked ||
                doc.IsReadOnly || !doc.IsModifiable) return 0;
            List<Autodesk.Revit.DB.ElementId> previews = new List<Autodesk.Revit.DB.ElementId>();
            foreach (DirectShapeType type in
                new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(DirectShapeType)).Cast<DirectShapeType>())
            {
                if (!TypeIcon.HasOwnImage(doc, type)) continue;
                if (doc.IsWorkshared && !CurrentForUser(doc, type.Id, true)) continue;
                // Dependents are kept only if they are legend components whose LEGEND_COMPONENT
                // parameter points back at this type and, in a workshared model, are owned by this
                // user.
                foreach (Autodesk.Revit.DB.ElementId dependent in type.GetDependentElements(null))
                {
                    if (dependent == type.Id) continue;
                    Autodesk.Revit.DB.Element element = doc.GetElement(dependent);
                    if (element?.Category == null ||
                        element.Category.Id.Value != (long)Autodesk.Revit.DB.BuiltInCategory.OST_LegendComponents) continue;
                    Autodesk.Revit.DB.ElementId source =
                        element.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.LEGEND_COMPONENT)?.AsElementId();
                    if (source == null || source == Autodesk.Revit.DB.ElementId.InvalidElementId ||
                        source.Value != type.Id.Value) continue;
                    if (doc.IsWorkshared && !CurrentForUser(doc, dependent, true)) continue;
                    previews.Add(dependent);
                }
            }
            if (previews.Count == 0) return 0;
            using (SubTransaction scope = new SubTransaction(doc))
            {
                if (scope.Start() != Autodesk.Revit.DB.TransactionStatus.Started) return 0;
                try
                {
                    // The deleted set must equal the requested set exactly. For example, two
                    // previews requested and three ids deleted is a mismatch, so everything is
                    // rolled back and 0 is returned.
                    HashSet<long> deleted = new HashSet<long>(
                        doc.Delete(previews).Select(id => id.Value));
                    if (!deleted.SetEquals(previews.Select(id => id.Value)))
                    { RollBack(scope); return 0; }
                    if (scope.Commit() != Autodesk.Revit.DB.TransactionStatus.Committed) return 0;
                    // After the SetEquals check, this equals previews.Count.
                    int removed = previews.Count(id => deleted.Contains(id.Value));
                    Count("removed " + removed);
                    return removed;
                }
                catch (Exception e)
                { RollBack(scope); Count("remove failed " + e.GetType().Name); return 0; }
            }
        }

        /// <summary>
        /// Same guarded rollback as above, for a full Transaction.
        /// </summary>
        private static void RollBack(Autodesk.Revit.DB.Transaction scope)
        {
            try { if (scope.GetStatus() == Autodesk.Revit.DB.TransactionStatus.Started) scope.RollBack(); }
            catch { }
        }

        /// <summary>Elements and types alike.</summary>
        private static int CountElements(Autodesk.Revit.DB.Document doc)
        {
            // The union of the non-type and type filters counts every element, so comparing totals
            // before and after a rollback catches anything left behind.
            using (Autodesk.Revit.DB.FilteredElementCollector collector =
                new Autodesk.Revit.DB.FilteredElementCollector(doc).WherePasses(
                    new Autodesk.Revit.DB.LogicalOrFilter(
                        new Autodesk.Revit.DB.ElementIsElementTypeFilter(false),
                        new Autodesk.Revit.DB.ElementIsElementTypeFilter(true))))
                return collector.GetElementCount();
        }

        /// <summary>Ends the commit marker on the next change to, or the
        /// closing of, the written document.</summary>
        private sealed class CommitWatch
        {
            /// <summary>
            /// The application is kept so the handlers can be removed in End.
            /// </summary>
            private readonly Autodesk.Revit.ApplicationServices.Application app;
            private readonly Autodesk.Revit.DB.Document document;
            private bool attached;

            /// <summary>
            /// DocumentChanged is subscribed first. If subscribing to DocumentClosing throws, End
            /// unhooks the first handler and the exception reaches Start.
            /// </summary>
            private CommitWatch(Autodesk.Revit.DB.Document doc)
            {
                document = doc;
                app = doc.Application;
                app.DocumentChanged += Changed;
                attached = true;
                try { app.DocumentClosing += Closing; }
                catch { End(); throw; }
            }

            internal static void Start(Autodesk.Revit.DB.Document doc)
            {
                // The instance stays alive through the application's event delegates. If
                // construction fails, the marker is ended at once.
                try { new CommitWatch(doc); }
                catch
                {
                    NativeVerdicts.EndCommitMarker();
                    Count("skip commit-watch");
                }
            }

            private void Changed(object sender, Autodesk.Revit.DB.Events.DocumentChangedEventArgs args)
            {
                // If comparing the documents throws, the watch ends anyway.
                try { if (!document.Equals(args.GetDocument())) return; }
                catch { }
                End();
            }

            private void Closing(object sender, Autodesk.Revit.DB.Events.DocumentClosingEventArgs args)
            {
                // As with Changed, a failed comparison still ends the watch.
                try { if (!document.Equals(args.Document)) return; }
                catch { }
                End();
            }

            /// <summary>
            /// EndCommitMarker runs on every call, while attached makes sure the handlers are
            /// removed only once.
            /// </summary>
            private void End()
            {
                NativeVerdicts.EndCommitMarker();
                if (!attached) return;
                attached = false;
                try { app.DocumentChanged -= Changed; }
                catch { }
                try { app.DocumentClosing -= Closing; }
                catch { }
            }
        }
    }
}
