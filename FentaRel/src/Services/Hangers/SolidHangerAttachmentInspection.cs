/*
 * Builds a read-only JSON report on one solid catalog hanger DirectShape. Read is the entry point:
 * it loads the hanger's stored JSON state from extensible storage and copies a fixed set of its
 * fields, truncating strings. It maps stored points into host coordinates through toHost and
 * checks the assigned level or the assigned structure face. It then walks the hanger's geometry,
 * labelling each solid by the owned definition on its symbol's type, and reports insert offsets
 * along the transformed +Z axis. Every catch lets Fatal exceptions pass, and the Max limits bound
 * the work and the response size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Hangers;

internal static class SolidHangerAttachmentInspection
{
  static readonly Guid StateSchema = new("86DF718B-384C-4EEB-9091-E6547FC53DF2");
  static readonly Guid DefinitionSchema = new("b7d8dcc7-59af-4fa2-a17b-8bfb1e144147");
  /// <summary>
  /// The four limits are also echoed in the report's "limits" object. MaxBytes applies twice: to
  /// the stored JSON text and to the serialized result.
  /// </summary>
  const int MaxComponents = 24;
  const int MaxNodes = 96;
  const int MaxDepth = 4;
  const int MaxBytes = 65536;

  /// <summary>
  /// Walks the whole InnerException chain, so a regeneration failure wrapped in other exceptions
  /// still counts. Every catch filter here uses this, so those failures propagate instead of
  /// becoming a reported reason.
  /// </summary>
  internal static bool Fatal(Exception error)
  {
    for (var item = error; item != null; item = item.InnerException)
      if (item.GetType().FullName == "Autodesk.Revit.Exceptions.RegenerationFailedException")
        return true;
    return false;
  }

  /// <summary>
  /// Casts the token to a string and keeps at most limit characters. A null token or JSON null
  /// yields null. For example, a 600-character string with the default limit returns its first 512
  /// characters.
  /// </summary>
  static string Text(JToken token, int limit = 512)
    => ((string)token)?[..Math.Min(((string)token).Length, limit)];

  static JArray Point(XYZ p)
    => p is null ? null : [p.X, p.Y, p.Z];

  /// <summary>
  /// Needs exactly three entries, all finite, or returns null. A non-numeric entry makes
  /// Values&lt;double&gt;() throw, which the caller's catch reports.
  /// </summary>
  static XYZ Point(JToken p)
  {
    if (p is not JArray a || a.Count != 3) return null;
    var values = a.Values<double>().ToArray();
    return values.All(v => !double.IsNaN(v) && !double.IsInfinity(v))
      ? new(values[0], values[1], values[2])
      : null;
  }

  /// <summary>
  /// Returns a JSON null token, not a C# null, when the stored point is invalid. That way the
  /// output key stays present with a null value.
  /// </summary>
  static JToken Mapped(JToken point, Transform toHost)
  {
    var source = Point(point);
    return source is null ? JValue.CreateNull() : Point(toHost.OfPoint(source));
  }

  /// <summary>
  /// The name is cut to 512 characters. categoryId is null when the element has no category.
  /// </summary>
  static JObject Identity(Element e) => e is null ? null : new JObject
  {
    ["uniqueId"] = e.UniqueId,
    ["elementId"] = e.Id.Value,
    ["name"] = e.Name?[..Math.Min(e.Name.Length, 512)],
    ["categoryId"] = e.Category?.Id.Value
  };

  static JObject TransformData(Transform t) => t is null ? null : new JObject
  {
    ["origin"] = Point(t.Origin),
    ["basisX"] = Point(t.BasisX),
    ["basisY"] = Point(t.BasisY),
    ["basisZ"] = Point(t.BasisZ)
  };

  /// <summary>
  /// Each of the eight indices picks Min or Max per axis from its bits: bit 0 for X, bit 1 for Y,
  /// bit 2 for Z. For example, index 5 (binary 101) gives (Max.X, Min.Y, Max.Z). Each corner passes
  /// through the box's own transform, then the given one. A null box gives an empty list, and any
  /// non-finite result throws for the caller's catch.
  /// </summary>
  static List<XYZ> Corners(BoundingBoxXYZ box, Transform transform)
  {
    if (box is null) return [];
    var values = new List<XYZ>();
    for (var index = 0; index < 8; index++)
      values.Add(transform.OfPoint(box.Transform.OfPoint(new(
        (index & 1) == 0 ? box.Min.X : box.Max.X,
        (index & 2) == 0 ? box.Min.Y : box.Max.Y,
        (index & 4) == 0 ? box.Min.Z : box.Max.Z))));
    if (values.Any(p => new[] { p.X, p.Y, p.Z }.Any(v => double.IsNaN(v) || double.IsInfinity(v))))
      throw new InvalidOperationException("Nonfinite native component bounds.");
    return values;
  }

  /// <summary>
  /// Builds an axis-aligned min/max over the points, or returns null for none. For rotated corners
  /// this envelope is larger than the original box.
  /// </summary>
  static JObject Bounds(IEnumerable<XYZ> values)
  {
    var list = values.ToList();
    return list.Count == 0 ? null : new()
    {
      ["min"] = new JArray(list.Min(v => v.X), list.Min(v => v.Y), list.Min(v => v.Z)),
      ["max"] = new JArray(list.Max(v => v.X), list.Max(v => v.Y), list.Max(v => v.Z))
    };
  }

  /// <summary>
  /// Classifies a geometry instance by its symbol's DirectShapeType. Each failed check returns
  /// "unresolved" with a reason. On success the status is "owned-definition", and the role is
  /// "insert" when the cache key starts with the insert prefix, otherwise "owned-hardware".
  /// Non-fatal exceptions yield "unsupported".
  /// </summary>
  static JObject Definition(GeometryInstance instance, Document doc)
  {
    var data = new JObject { ["status"] = "unresolved", ["role"] = "unclassified-instance" };
    try
    {
      var id = instance.GetSymbolGeometryId();
      var type = id?.SymbolId is not null ? doc.GetElement(id.SymbolId) as DirectShapeType : null;
      if (type is null || !type.Document!.Equals(doc))
      {
        data["reason"] = "Native symbol does not resolve to a DirectShapeType in this document.";
        return data;
      }
      data["type"] = Identity(type);
      var schema = Schema.Lookup(DefinitionSchema);
      if (schema is null)
      {
        data["reason"] = "Owned definition schema is absent.";
        return data;
      }
      var entity = type.GetEntity(schema);
      // The record must match on all four conditions: a valid entity, the exact owner string,
      // version 1 and a positive solid count.
      if (!entity.IsValid()
          || entity.Get<string>(schema.GetField("Owner")) != "FentaRel.SolidHangerGeometryDefinitions"
          || entity.Get<int>(schema.GetField("Version")) != 1
          || entity.Get<int>(schema.GetField("SolidCount")) <= 0)
      {
        data["reason"] = "Native type lacks the exact owned definition record.";
        return data;
      }
      var key = entity.Get<string>(schema.GetField("CacheKey"));
      data["cacheKey"] = key?[..Math.Min(key.Length, 2048)];
      data["status"] = "owned-definition";
      data["role"] = key is not null && key.StartsWith("deck-insert-v1|", StringComparison.Ordinal)
        ? "insert" : "owned-hardware";
    }
    catch (Exception error) when (!Fatal(error))
    {
      data["status"] = "unsupported";
      data["reason"] = error.Message;
    }
    return data;
  }

  /// <summary>
  /// Resolves the stored link and structure by UniqueId, then tries to confirm the stored deck
  /// point lies on the stored face. The deck point is taken into the structure's document,
  /// projected onto the face and brought back to host coordinates. It is then compared with the
  /// stored deck point mapped by toHost. Each early exit leaves a status or faceStatus with a
  /// reason.
  /// </summary>
  static JObject AssignedStructure(DirectShape shape, JObject state, Transform toHost)
  {
    var data = new JObject
    {
      ["status"] = "unavailable",
      ["storedStructureUniqueId"] = Text(state["structureUniqueId"]),
      ["storedLinkUniqueId"] = Text(state["linkUniqueId"])
    };
    try
    {
      var owner = shape.Document!;
      var linkId = Text(state["linkUniqueId"]);
      var structureId = Text(state["structureUniqueId"]);
      var link = linkId is null ? null : owner.GetElement(linkId) as RevitLinkInstance;
      // The UniqueId is rechecked after lookup, so only an exact match is accepted.
      if (linkId is not null && (link is null || link.UniqueId != linkId))
      {
        data["reason"] = "Assigned link is missing.";
        return data;
      }
      // When the hanger itself sits in a linked document, a link it references is not followed.
      if (shape.Document.IsLinked && link is not null)
      {
        data["status"] = "unsupported";
        data["reason"] = "Nested assigned links are not expanded.";
        return data;
      }
      // GetLinkDocument gives null for an unloaded link, which is caught just below.
      var structureDocument = link is null ? owner : link.GetLinkDocument();
      data["link"] = Identity(link);
      data["linkTransformInSource"] = TransformData(link?.GetTotalTransform());
      if (structureDocument is null)
      {
        data["reason"] = "Assigned link is unloaded.";
        return data;
      }
      var structure = structureId is null ? null : structureDocument.GetElement(structureId);
      if (structure is null || structure.UniqueId != structureId)
      {
        data["reason"] = "Assigned structure is missing or unavailable.";
        return data;
      }
      // Maps structure-document coordinates to host coordinates. Without a link this is simply
      // toHost.
      var total = toHost.Multiply(link?.GetTotalTransform() ?? Transform.Identity);
      data["status"] = "present";
      data["element"] = Identity(structure);
      data["boundsHost"] = Bounds(Corners(structure.get_BoundingBox(null), total));

      var reference = Text(state["structureReference"], 4096);
      var deck = Point(state["rodEndFeet"]);
      if (reference is null || deck is null)
      {
        data["faceStatus"] = "stored-reference-or-deck-point-unavailable";
        return data;
      }
      // The reference is parsed in the hanger's document, so for a linked structure it must name
      // the link instance plus the linked element.
      var stored = Reference.ParseFromStableRepresentation(owner, reference);
      if (!(link is null ? stored.ElementId == structure.Id
        : stored.ElementId == link.Id && stored.LinkedElementId == structure.Id))
      {
        data["faceStatus"] = "reference-identity-mismatch";
        return data;
      }
      // A linked structure needs the reference converted into the link document before the face
      // can be fetched from the structure.
      var face = structure.GetGeometryObjectFromReference(link is null ? stored : stored.CreateReferenceInLink()) as Face;
      if (face is null)
      {
        data["faceStatus"] = "native-face-unavailable";
        return data;
      }
      if (structure is FamilyInstance)
      {
        data["faceStatus"] = "frame-unverified";
        data["reason"] = "Family-instance face coordinates are not inferred from element or bounding-box placement.";
        return data;
      }
      // The stored deck point is in the hanger document's frame, so the inverse link transform
      // moves it into the structure's document.
      var deckInSource = link is null ? deck
        : link.GetTotalTransform().Inverse.OfPoint(deck);
      var projected = face.Project(deckInSource);
      if (projected is null)
      {
        data["faceStatus"] = "projection-unavailable";
        return data;
      }
      var currentDeck = total.OfPoint(projected.XYZPoint);
      var storedHostDeck = toHost.OfPoint(deck);
      var deckDelta = currentDeck.DistanceTo(storedHostDeck);
      data["storedDeckToProjectedCandidateDistanceInches"] = deckDelta * 12.0;
      // The tolerance is 1e-5 feet, about 0.00012 inches. For example, a 0.01 ft gap is reported
      // as 0.12 inches and stops here with only a candidate point.
      if (deckDelta > 1e-5)
      {
        data["faceStatus"] = "frame-unverified-or-face-moved";
        data["projectedCandidateHost"] = Point(currentDeck);
        data["reason"] = "Native face projection did not round-trip to the stored deck point within tolerance; no exact current face position is claimed.";
        return data;
      }
      data["faceStatus"] = "native-reference-projected";
      data["currentFacePointHost"] = Point(currentDeck);
      // The normal is computed in the structure document's frame, then mapped by the total
      // transform as a vector and renormalized.
      data["currentFaceNormalHost"] = Point(total.OfVector(
        face.ComputeNormal(projected.UVPoint)).Normalize());
      // Project can land on the untrimmed surface, so IsInside reports whether the UV point is
      // within the trimmed face.
      data["projectionInsideTrimmedFace"] = face.IsInside(projected.UVPoint);
      data["storedDeckToCurrentFaceDistanceInches"] = deckDelta * 12.0;
      data["faceEvidence"] = "Projection of the stored deck point onto the current exact assigned native face; no ray search or material-containment certification.";
    }
    catch (Exception error) when (!Fatal(error))
    {
      data["faceStatus"] = "unsupported-or-unreadable";
      data["reason"] = error.Message;
    }
    return data;
  }

  /// <summary>
  /// Looks the level up by UniqueId in the hanger's own document. It compares ProjectElevation with
  /// the stored elevation to within 1e-5 ft. A missing stored elevation gives elevationMatches
  /// false.
  /// </summary>
  static JObject AssignedLevel(DirectShape shape, JObject state)
  {
    var data = new JObject
    {
      ["status"] = "unavailable",
      ["storedLevelUniqueId"] = Text(state["levelUniqueId"]),
      ["storedLevelName"] = Text(state["levelName"]),
      ["storedElevationFeet"] = state["levelElevationFeet"]?.DeepClone(),
      ["elevationBasis"] = "Level project elevation in the hanger's own model."
    };
    try
    {
      var levelId = Text(state["levelUniqueId"]);
      var level = levelId is null ? null : shape.Document!.GetElement(levelId) as Level;
      if (level is null)
      {
        data["reason"] = "Assigned level is missing.";
        return data;
      }
      // A missing or null value becomes null here. A non-numeric value throws and is reported by
      // the catch.
      var stored = (double?)state["levelElevationFeet"];
      data["status"] = "present";
      data["element"] = Identity(level);
      data["currentElevationFeet"] = level.ProjectElevation;
      data["elevationMatches"] = stored is double value
        && Math.Abs(value - level.ProjectElevation) < 1e-5;
    }
    catch (Exception error) when (!Fatal(error))
    {
      data["status"] = "unsupported-or-unreadable";
      data["reason"] = error.Message;
    }
    return data;
  }

  /// <summary>
  /// Returns a result in every case, with status "unsupported", "truncated", "inspected" or
  /// "unsupported-or-unreadable". Field order in the result follows the steps below.
  /// </summary>
  internal static JObject Read(DirectShape shape, Transform toHost)
  {
    var result = new JObject
    {
      ["status"] = "unsupported",
      ["units"] = "feet; host model coordinates except explicit inch fields",
      ["readOnly"] = true,
      ["limits"] = new JObject { ["components"] = MaxComponents, ["geometryNodes"] = MaxNodes, ["depth"] = MaxDepth, ["responseBytes"] = MaxBytes },
      ["limitations"] = "Native component box envelopes do not prove concrete/material containment, continuous embedment, load capacity or attachment adequacy. No slab union is inferred."
    };
    // ApplicationId must equal the owned id exactly, and a null shape is rejected before any
    // storage access.
    if (shape is null || shape.ApplicationId != "FentaRel.SolidCatalogHanger")
    {
      result["reason"] = "Only exact owned solid-catalog hangers are supported.";
      return result;
    }
    try
    {
      // With no transform given, every "Host" field is in the hanger document's own coordinates.
      toHost ??= Transform.Identity;
      var schema = Schema.Lookup(StateSchema);
      if (schema is null)
      {
        result["reason"] = "Stored hanger schema is absent.";
        return result;
      }
      var entity = shape.GetEntity(schema);
      if (!entity.IsValid())
      {
        result["reason"] = "Stored hanger record is absent.";
        return result;
      }
      var text = entity.Get<string>(schema.GetField("Json"));
      // The limit counts UTF-8 bytes, not characters. A null Json field is also reported as
      // truncated.
      if (text is null || System.Text.Encoding.UTF8.GetByteCount(text) > MaxBytes)
      {
        result["status"] = "truncated";
        result["reason"] = "Stored hanger record exceeds the bounded inspection limit.";
        return result;
      }
      var state = JObject.Parse(text);
      result["status"] = "inspected";
      result["hanger"] = Identity(shape);
      var stored = new JObject();
      // Only these keys are copied. Strings are cut to 2048 characters, other values are
      // deep-cloned, and missing keys become JSON null.
      foreach (var name in new[] { "version", "geometryVersion", "hostUniqueId", "hostElementId", "selectedId", "resolvedId", "sourceRevision", "insertRevision",
        "attachmentMode", "requestedAnchorType", "anchorType", "requestedRodDiameterInches", "nominalSizeInches", "totalRodLengthFeet",
        "levelUniqueId", "levelElementId", "levelElevationFeet", "levelName", "scheduleIssue", "typeIssue" })
        stored[name] = state[name] is JValue value && value.Type == JTokenType.String ? new JValue(Text(state[name], 2048)) : state[name]?.DeepClone();
      result["stored"] = stored;
      // An absent host id is looked up as an empty string. Identity gives null when no element
      // comes back.
      result["sourceHost"] = Identity(shape.Document!.GetElement(Text(state["hostUniqueId"]) ?? ""));
      result["storedDeckPointHost"] = Mapped(state["rodEndFeet"], toHost);
      result["storedPipeCenterHost"] = Mapped(state["pipeCenterFeet"], toHost);
      var stateAnchor = state["anchor"] as JObject;
      var anchor = new JObject();
      // Only primitive values are copied, with strings at the default 512 limit. A missing anchor
      // object leaves this empty.
      foreach (var name in new[] { "manufacturer", "model", "productCode", "rodDiameterInches", "nominalEmbedmentInches",
        "effectiveEmbedmentInches", "threadEngagementInches", "rodTipOffsetInches", "bottomOffsetInches", "insertionLengthInches", "geometryBasis", "selectionStatus" })
      {
        if (stateAnchor?[name] is JValue value)
          anchor[name] = value.Type == JTokenType.String ? new JValue(Text(value)) : value.DeepClone();
      }
      result["storedAnchor"] = anchor;
      var segments = new JArray();
      result["storedRodSegments"] = segments;
      // At most four segments are read, and non-object entries are skipped. Diameter is converted
      // from feet to inches, so 0.03125 ft becomes 0.375 in.
      foreach (var segment in (state["rodData"]?["segments"] as JArray ?? new JArray()).OfType<JObject>().Take(4))
        segments.Add(new JObject
        {
          ["role"] = Text(segment["role"]),
          ["diameterInches"] = (double?)segment["diameterFeet"] is double diameter ? diameter * 12 : null,
          ["startHost"] = Mapped(segment["startFeet"], toHost),
          ["endHost"] = Mapped(segment["endFeet"], toHost)
        });

      // Level-extended hangers report a level instead of a structure. Any other mode, including
      // none, goes to the structure check.
      if (Text(state["attachmentMode"]) == "level-extended")
      {
        result["assignedStructure"] = new JObject
        {
          ["status"] = "not-applicable",
          ["reason"] = "The rod runs to a level; no structure is assigned."
        };
        result["assignedLevel"] = AssignedLevel(shape, state);
      }
      else
      {
        result["assignedStructure"] = AssignedStructure(shape, state, toHost);
      }
      var deckFeet = Point(state["rodEndFeet"]);
      // The axis is the hanger document's +Z as seen in host coordinates. hostDeck is null when
      // the stored rod end is absent or invalid, which disables offset reporting below.
      XYZ hostDeck = deckFeet is null ? null : toHost.OfPoint(deckFeet), axis = toHost.OfVector(XYZ.BasisZ).Normalize();
      try
      {
        // The diameter falls back from the anchor record to the requested diameter, then to 0.
        var diameter = (double?)stateAnchor?["rodDiameterInches"] ?? (double?)state["requestedRodDiameterInches"] ?? 0;
        var insert = SolidHangerDeckInsert.Resolve(Text(state["anchorType"]), diameter);
        // A null from the resolver is reported as status "none".
        result["expectedCurrentInsert"] = insert is null ? new JObject { ["status"] = "none" }
          : new JObject
          {
            ["anchorType"] = insert.AnchorType,
            ["model"] = insert.Model,
            ["productCode"] = insert.ProductCode,
            ["rodDiameterInches"] = insert.RodInches,
            ["minOffsetAboveStoredDeckInches"] = insert.BottomOffsetInches,
            ["maxOffsetAboveStoredDeckInches"] = insert.NominalEmbedmentInches,
            ["belowDeckInches"] = Math.Max(0, -insert.BottomOffsetInches),
            ["rodTipOffsetAboveDeckInches"] = insert.RodTipOffsetInches,
            ["geometryBasis"] = insert.GeometryBasis
          };
      }
      catch (Exception error) when (!Fatal(error))
      {
        result["expectedCurrentInsert"] = new JObject
        {
          ["status"] = "unsupported",
          ["reason"] = error.Message
        };
      }

      // Walk fills components and insertPoints, and it updates nodes and truncated, all captured
      // from this scope.
      var components = new JArray();
      var insertPoints = new List<XYZ>();
      result["components"] = components;
      var nodes = 0;
      var truncated = false;
      // Each instance recurses with its transform composed onto the current one and its own
      // classification. That classification labels every solid beneath it until a nested instance
      // replaces it. The node counter rises before the limit check, so after a limit is hit every
      // later sibling or parent node also stops at once.
      void Walk(GeometryElement geometry, Transform transform, int depth, JObject definition)
      {
        if (geometry is null) return;
        foreach (var candidate in geometry)
        {
          if (++nodes > MaxNodes || components.Count >= MaxComponents || depth > MaxDepth)
          {
            truncated = true; return;
          }
          switch (candidate)
          {
            case GeometryInstance instance:
              var identified = Definition(instance, shape.Document!);
              Walk(instance.GetSymbolGeometry(), transform.Multiply(instance.Transform), depth + 1, identified);
              break;
            // Only solids with faces and non-negligible volume become components. Other geometry
            // still counts as a node.
            case Solid solid when solid.Faces.Size > 0 && solid.Volume > 1e-12:
              var corners = Corners(solid.GetBoundingBox(), transform);
              var component = new JObject
              {
                ["role"] = definition?["role"]?.DeepClone() ?? "unclassified-direct-solid",
                ["definition"] = definition?.DeepClone(),
                ["boundsHost"] = Bounds(corners),
                ["boundsBasis"] = "Actual native solid box transformed through the actual instance chain; conservative envelope, not material occupancy.",
                ["volumeCubicFeet"] = solid.Volume
              };
              // Radius in feet times 24 gives diameter in inches; for example, 0.015625 ft gives
              // 0.375 in. Only the first 32 faces are examined, and duplicates are dropped by
              // exact value.
              component["cylindricalFaceDiametersInches"] = new JArray(solid.Faces.Cast<Face>().Take(32)
                .OfType<CylindricalFace>().Select(face => face.get_Radius(0).GetLength() * 24.0).Distinct());
              if ((string)definition?["role"] == "insert")
              {
                insertPoints.AddRange(corners);
                if (hostDeck is not null && corners.Count > 0)
                {
                  // Each offset projects the corner's displacement from the stored deck point onto
                  // the axis, converted to inches.
                  component["minOffsetAboveStoredDeckInches"] = corners.Min(p => (p - hostDeck).DotProduct(axis)) * 12;
                  component["maxOffsetAboveStoredDeckInches"] = corners.Max(p => (p - hostDeck).DotProduct(axis)) * 12;
                }
              }
              components.Add(component);
              break;
          }
        }
      }
      // Fine detail with non-visible objects includes geometry that a default view extraction
      // could omit.
      using var options = new Options { DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = true };
      // Top-level solids have no definition, so they are labelled "unclassified-direct-solid".
      Walk(shape.get_Geometry(options), toHost, 0, null);
      // nodes can run past the limit after truncation, so the reported count is capped.
      result["geometryNodesRead"] = Math.Min(nodes, MaxNodes);
      result["truncated"] = truncated;
      result["insertIdentifiedByOwnedNativeType"] = components.OfType<JObject>().Any(c => (string)c["role"] == "insert");
      result["actualInsertBoundsHost"] = Bounds(insertPoints);
      if (insertPoints.Count > 0 && hostDeck is not null)
      {
        result["actualInsertOffsetsRelativeToStoredDeckInches"] = new JObject
        {
          ["min"] = insertPoints.Min(p => (p - hostDeck).DotProduct(axis)) * 12,
          ["max"] = insertPoints.Max(p => (p - hostDeck).DotProduct(axis)) * 12,
          ["axisHost"] = Point(axis),
          ["basis"] = "Native component box envelope along transformed source-model +Z relative to stored deck point; not proof of material occupancy."
        };
      }
      // The size is measured on compact serialization. An oversized report is replaced entirely by
      // a small truncated object.
      if (System.Text.Encoding.UTF8.GetByteCount(result.ToString(Newtonsoft.Json.Formatting.None)) > MaxBytes)
        return new JObject { ["status"] = "truncated", ["truncated"] = true, ["reason"] = "Inspection exceeded its bounded response byte limit.", ["maxBytes"] = MaxBytes };
    }
    catch (Exception e) when (!Fatal(e))
    {
      result["status"] = "unsupported-or-unreadable";
      result["reason"] = e.Message;
    }
    return result;
  }
}
