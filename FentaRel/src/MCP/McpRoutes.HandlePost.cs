/*
 * Routes POST requests for a Revit add-in. HandlePost switches on the request path, reads
 * arguments from the JSON body b through the JStr, JDbl and JLng helpers, and turns each route
 * into Revit API calls on the open Document. Most routes first reject a null document, then look
 * up their targets, then make every model change inside a named Transaction so the change forms
 * one undo step. Returning from inside a using block before Commit disposes the started
 * transaction, which rolls its changes back. Results go back as strings built by Ok or JsonError.
 * Longer routes hand their work to service classes and share in-memory caches such as
 * SystemConverterRuns and the ShapeForge dictionaries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using Newtonsoft.Json.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;

namespace FentaRel.MCP
{
    public partial class McpRoutes
    {
        /// <summary>
        /// path selects the route and b is the parsed request body. doc may be null when no project
        /// is open, and uiApp may be null, so routes that need the UI check uiApp?.ActiveUIDocument
        /// first. Every branch returns a string, either an Ok payload or a JsonError message. An
        /// exception a route does not catch leaves HandlePost. If it is thrown inside a using
        /// block, the started transaction is disposed uncommitted and rolled back first.
        /// </summary>
        private string HandlePost(string path, JObject b, Document doc, UIApplication uiApp)
        {
            switch (path)
            {
                case "/create_wall":
                {
                    if (doc == null) return JsonError("No document open.");
                    // The level is looked up by level_name, with "Level 1" passed as the fallback
                    // name. A level that cannot be found stops the route before any transaction
                    // opens.
                    Level level = FindLevel(doc, JStr(b, "level_name", "Level 1"));
                    if (level == null) return JsonError("Level not found.");
                    // Only X and Y are read for the wall ends and Z is fixed at 0; the base of the
                    // wall comes from the level id passed to Wall.Create. Coordinates go straight
                    // to the API, so they are in Revit internal units (feet).
                    XYZ ws = new XYZ(JDbl(b, "start_x", 0.0), JDbl(b, "start_y", 0.0), 0.0);
                    XYZ we = new XYZ(JDbl(b, "end_x", 0.0), JDbl(b, "end_y", 0.0), 0.0);
                    Wall wall;
                    // The final false argument to Wall.Create makes the wall non-structural.
                    // Identical start and end points make Line.CreateBound throw before the
                    // transaction starts, and the exception leaves this method.
                    using (Transaction tx = new Transaction(doc, "MCP Wall"))
                    { tx.Start(); wall = Wall.Create(doc, Line.CreateBound(ws, we), level.Id, false); tx.Commit(); }
                    return Ok(new { element_id = wall.Id.Value });
                }

                case "/create_level":
                {
                    if (doc == null) return JsonError("No document open.");
                    Level level2;
                    // The elevation is in feet. The name is set inside the same transaction, so a
                    // name Revit refuses, such as one another level already uses, throws out of
                    // the using block, and the new level is rolled back with it.
                    using (Transaction tx = new Transaction(doc, "MCP Level"))
                    { tx.Start(); level2 = Level.Create(doc, JDbl(b, "elevation", 0.0)); level2.Name = JStr(b, "name", "New Level"); tx.Commit(); }
                    return Ok(new { level_id = level2.Id.Value });
                }

                case "/modify_parameter":
                {
                    if (doc == null) return JsonError("No document open.");
                    // element_id is read through JLng with 0 passed as the fallback, then looked
                    // up directly. Any id that finds no element returns "Element not found."
                    // without opening a transaction.
                    Element elem = doc.GetElement(new ElementId(JLng(b, "element_id", 0)));
                    if (elem == null) return JsonError("Element not found.");
                    // FFParamCompat.GetF F is not used here; the parameter is looked up by name
                    // through FFParamCompat.GetFF, the same lookup /duplicate_family_type uses.
                    // Missing and read-only parameters are both refused before a transaction
                    // starts.
                    Parameter p = FFParamCompat.GetFF(elem, JStr(b, "parameter_name", ""));
                    if (p == null) return JsonError("Parameter not found.");
                    if (p.IsReadOnly) return JsonError("Parameter is read-only.");
                    // The value always arrives as text. It is converted according to the
                    // parameter's StorageType inside the transaction.
                    string val = JStr(b, "value", "");
                    bool modified = false;
                    using (Transaction tx = new Transaction(doc, "MCP Param"))
                    {
                        tx.Start();
                        // NaN is handed to ParseDouble as its second argument, and dblVal is then
                        // tested with IsNaN to tell unreadable text apart. A Double parameter gets
                        // the number as written, in Revit internal units, so "2" on a length
                        // parameter means 2 feet. Text that does not read as a number leaves the
                        // parameter unchanged and modified false.
                        double dblVal = ParseDouble(val, double.NaN);
                        // Integer text is parsed with the invariant culture, so "1,000" or "1.5"
                        // fail to parse and leave the parameter untouched. ElementId-stored
                        // parameters match no branch, so they are not written and modified stays
                        // false. The transaction commits even when nothing was set, and modified
                        // carries the result of Parameter.Set for whichever branch ran.
                        if (p.StorageType == StorageType.String) modified = p.Set(val);
                        else if (p.StorageType == StorageType.Double) { if (!double.IsNaN(dblVal)) modified = p.Set(dblVal); }
                        else if (p.StorageType == StorageType.Integer) { if (int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out int intVal)) modified = p.Set(intVal); }
                        tx.Commit();
                    }
                    return Ok(new { modified = modified });
                }

                // Swap an element's type in place. The read-back reports the type that
                // actually took, not the one that was requested.
                case "/change_element_type":
                {
                    if (doc == null) return JsonError("No document open.");
                    Element ctElem = doc.GetElement(new ElementId(JLng(b, "element_id", 0)));
                    if (ctElem == null) return JsonError("Element not found.");
                    // type_id must resolve to an ElementType. Any other element, including an
                    // instance id, is refused before any change.
                    long requestedTypeId = JLng(b, "type_id", 0);
                    ElementId requestedId = new ElementId(requestedTypeId);
                    ElementType requestedType = doc.GetElement(requestedId) as ElementType;
                    if (requestedType == null)
                        return JsonError($"type_id={requestedTypeId} not found or is not an ElementType.");
                    // When the element already has the requested type, the route returns at once
                    // with changed=true, equal before and after ids, and a note. No transaction is
                    // opened in that case.
                    long beforeTypeId = ctElem.GetTypeId().Value;
                    if (beforeTypeId == requestedTypeId)
                        return Ok(new { changed = true, element_id = ctElem.Id.Value, types_before = beforeTypeId,
                            types_after = beforeTypeId, type_name = requestedType.Name, note = "already this type" });
                    try
                    {
                        // GetValidTypes lists the types this element may switch to. The check only
                        // refuses when that list is non-null, non-empty and lacks the requested
                        // id. A null or empty list, or an exception from the call (caught by the
                        // empty catch), lets the change go ahead and leaves the decision to Revit.
                        ICollection<ElementId> validTypes = ctElem.GetValidTypes();
                        if (validTypes != null && validTypes.Count > 0 && !validTypes.Contains(requestedId))
                            return JsonError($"Type '{requestedType.Name}' (id={requestedTypeId}) is not a valid "
                                + $"replacement for element {ctElem.Id.Value} ('{ctElem.Name}'). "
                                + "Category/connectors differ.");
                    }
                    catch { }
                    using (Transaction tx = new Transaction(doc, "MCP Change Type"))
                    {
                        tx.Start();
                        // A family type must be active before an element can use it, so an
                        // inactive FamilySymbol is activated in the same transaction. Types that
                        // are not FamilySymbols, such as wall types, skip this step.
                        FamilySymbol sym = requestedType as FamilySymbol;
                        if (sym != null && !sym.IsActive) sym.Activate();
                        // If ChangeTypeId throws, the exception leaves the using block
                        // uncommitted, the activation and change are rolled back, and the
                        // exception propagates out of HandlePost.
                        ctElem.ChangeTypeId(requestedId);
                        tx.Commit();
                    }
                    // The type id is read again after Commit, so changed is true only when Revit
                    // kept the requested type. For example, a request for type 501 that leaves the
                    // element on type 400 reports changed=false and types_after=400.
                    long afterTypeId = ctElem.GetTypeId().Value;
                    return Ok(new { changed = afterTypeId == requestedTypeId, element_id = ctElem.Id.Value,
                        types_before = beforeTypeId, types_after = afterTypeId, type_name = requestedType.Name });
                }

                case "/create_fabrication_part":
                {
                    if (doc == null) return JsonError("No document open.");
                    // Fabrication parts are created from buttons of a service in the document's
                    // fabrication configuration. Without a configuration there is nothing to
                    // create from.
                    FabricationConfiguration fc = FabricationConfiguration.GetFabricationConfiguration(doc);
                    if (fc == null) return JsonError("No fabrication configuration loaded.");
                    // The indices come through JLng with -1 passed as the fallback, so an absent
                    // key reads as "not given". Each long is cast to int.
                    int serviceId    = (int)JLng(b,   "service_id",   0);
                    int paletteParam = (int)JLng(b,   "palette_index", -1);
                    int buttonParam  = (int)JLng(b,   "button_index",  -1);
                    int itemIndex    = (int)JLng(b,   "item_index",    -1);

                    FabricationService targetSvc = null;
                    // The first service whose ServiceId equals service_id is used; service_id
                    // falls back to 0 when absent.
                    foreach (FabricationService svc3 in fc.GetAllServices())
                        if (svc3.ServiceId == serviceId) { targetSvc = svc3; break; }
                    if (targetSvc == null) return JsonError($"Service id={serviceId} not found.");

                    int fltPal, fltBtn;
                    // The button is chosen in one of three modes, checked in order. An explicit
                    // palette_index plus button_index pair wins. Otherwise item_index is a flat
                    // position counted across all palettes. Otherwise the first button of the
                    // first palette, [0,0], is used.
                    if (paletteParam >= 0 && buttonParam >= 0)
                    {
                        fltPal = paletteParam;
                        fltBtn = buttonParam;
                    }
                    else if (itemIndex >= 0)
                    {
                        // tally walks every button of every palette in order until it equals
                        // item_index. Example: palette 0 has 3 buttons and palette 1 has 2.
                        // item_index 4 passes tally 0, 1 and 2 in palette 0 and tally 3 at [1,0],
                        // then matches at [1,1]. A palette whose GetButtonCount throws counts as
                        // having no buttons.
                        int tally = 0;
                        bool found = false;
                        fltPal = 0; fltBtn = 0;
                        for (int pi = 0; pi < targetSvc.PaletteCount && !found; pi++)
                        {
                            int bCount2 = 0; try { bCount2 = targetSvc.GetButtonCount(pi); } catch { }
                            for (int bi = 0; bi < bCount2; bi++)
                            {
                                if (tally == itemIndex)
                                { fltPal = pi; fltBtn = bi; found = true; break; }
                                tally++;
                            }
                        }
                        // When the walk ends without a match, tally holds the number of buttons
                        // counted, so the message shows the valid range is 0 to tally-1.
                        if (!found) return JsonError($"item_index={itemIndex} out of range for service {targetSvc.Name} (has {tally} items).");
                    }
                    else
                    {
                        fltPal = 0; fltBtn = 0;
                    }

                    FabricationServiceButton fltButton;
                    // An explicit palette/button pair is not range-checked above. An out-of-range
                    // pair surfaces here as the exception from GetButton, and its message is
                    // returned as an error.
                    try { fltButton = targetSvc.GetButton(fltPal, fltBtn); }
                    catch (Exception ex) { return JsonError($"Button [{fltPal},{fltBtn}] not found: {ex.Message}"); }

                    Level fltLevel = FindLevel(doc, JStr(b, "level_name", "Level 1"));
                    if (fltLevel == null) return JsonError("Level not found.");
                    // The target point includes Z and is in feet. It is used after creation to
                    // move the part into place.
                    XYZ fltTarget = new XYZ(JDbl(b, "x", 0), JDbl(b, "y", 0), JDbl(b, "z", 0));
                    FabricationPart fltPart = null;
                    // This transaction is managed with try/finally instead of using. If anything
                    // throws before Commit, Dispose rolls the new part back and the exception
                    // propagates.
                    Transaction tx5 = new Transaction(doc, "MCP Fab Part");
                    try
                    {
                    tx5.Start();
                    // Create receives the button, 0 as its third argument and the level id. It
                    // does not receive the target point; the part is positioned by the move that
                    // follows.
                    fltPart = FabricationPart.Create(doc, fltButton, 0, fltLevel.Id);
                    // Move the new part so its location point lands exactly on the requested point.
                    if (fltPart != null)
                    {
                        try
                        {
                            // The move vector is the target minus the actual location point. A
                            // part created at (2,3,0) with target (10,3,5) moves by (8,0,5). A
                            // part whose Location is not a LocationPoint, or whose move throws,
                            // stays where Revit created it, and the route still commits and
                            // reports its id.
                            LocationPoint flp = fltPart.Location as LocationPoint;
                            if (flp != null)
                            {
                                XYZ fltActual = flp.Point;
                                ElementTransformUtils.MoveElement(doc, fltPart.Id, fltTarget - fltActual);
                            }
                        }
                        catch { }
                    }
                    tx5.Commit();
                    } finally { tx5?.Dispose(); }
                    // part_id is null in the response when Create returned null.
                    return Ok(new { part_id = fltPart?.Id.Value });
                }

                case "/create_duct":
                {
                    if (doc == null) return JsonError("No document open.");
                    Level lvl7 = FindLevel(doc, JStr(b, "level_name", "Level 1"));
                    if (lvl7 == null) return JsonError("Level not found.");
                    // Start and end points include Z and are in feet, so sloped ducts can be
                    // requested.
                    XYZ sp7 = new XYZ(JDbl(b, "start_x", 0), JDbl(b, "start_y", 0), JDbl(b, "start_z", 0));
                    XYZ ep7 = new XYZ(JDbl(b, "end_x", 0), JDbl(b, "end_y", 0), JDbl(b, "end_z", 0));
                    string dtName = JStr(b, "duct_type_name", "");
                    // The first DuctType whose name equals duct_type_name is taken, or simply the
                    // first DuctType when no name is given. A name that matches nothing falls
                    // through the ?? to the first DuctType in the document. That request uses
                    // another type instead of failing.
                    DuctType dt = new FilteredElementCollector(doc).OfClass(typeof(DuctType)).Cast<DuctType>()
                        .FirstOrDefault(t => string.IsNullOrEmpty(dtName) || t.Name == dtName)
                        ?? new FilteredElementCollector(doc).OfClass(typeof(DuctType)).Cast<DuctType>().FirstOrDefault();
                    if (dt == null) return JsonError("No duct types available.");
                    ElementId sysTypeId = ElementId.InvalidElementId;
                    // The first MechanicalSystemType found is used whatever the request says. When
                    // the document has none, InvalidElementId is passed to Duct.Create.
                    Autodesk.Revit.DB.Mechanical.MechanicalSystemType mst = new FilteredElementCollector(doc)
                        .OfClass(typeof(Autodesk.Revit.DB.Mechanical.MechanicalSystemType)).Cast<Autodesk.Revit.DB.Mechanical.MechanicalSystemType>().FirstOrDefault();
                    if (mst != null) sysTypeId = mst.Id;
                    Duct duct;
                    // An exception from Duct.Create, for example for a zero-length segment, leaves
                    // the using block and rolls the transaction back.
                    using (Transaction tx = new Transaction(doc, "MCP Duct"))
                    { tx.Start(); duct = Duct.Create(doc, sysTypeId, dt.Id, lvl7.Id, sp7, ep7); tx.Commit(); }
                    return Ok(new { duct_id = duct.Id.Value });
                }

                case "/create_pipe":
                {
                    if (doc == null) return JsonError("No document open.");
                    Level lvl9 = FindLevel(doc, JStr(b, "level_name", "Level 1"));
                    if (lvl9 == null) return JsonError("Level not found.");
                    XYZ sp9 = new XYZ(JDbl(b, "start_x", 0), JDbl(b, "start_y", 0), JDbl(b, "start_z", 0));
                    XYZ ep9 = new XYZ(JDbl(b, "end_x", 0), JDbl(b, "end_y", 0), JDbl(b, "end_z", 0));
                    string ptName = JStr(b, "pipe_type_name", "");
                    // Pipe types are picked the same way as duct types: an exact name match, else
                    // the first PipeType found.
                    PipeType pt = new FilteredElementCollector(doc).OfClass(typeof(PipeType)).Cast<PipeType>()
                        .FirstOrDefault(t => string.IsNullOrEmpty(ptName) || t.Name == ptName)
                        ?? new FilteredElementCollector(doc).OfClass(typeof(PipeType)).Cast<PipeType>().FirstOrDefault();
                    if (pt == null) return JsonError("No pipe types available.");
                    // system_type_name picks a PipingSystemType by exact name. When it is empty or
                    // matches nothing, the first PipingSystemType in the document is used. Only
                    // when the document has none is InvalidElementId passed on.
                    string sysTypeName = JStr(b, "system_type_name", "");
                    ElementId pSysTypeId = ElementId.InvalidElementId;
                    if (!string.IsNullOrEmpty(sysTypeName))
                    {
                        PipingSystemType pst = new FilteredElementCollector(doc)
                            .OfClass(typeof(PipingSystemType)).Cast<PipingSystemType>()
                            .FirstOrDefault(t => t.Name == sysTypeName);
                        if (pst != null) pSysTypeId = pst.Id;
                    }
                    if (pSysTypeId == ElementId.InvalidElementId)
                    {
                        PipingSystemType defPst = new FilteredElementCollector(doc)
                            .OfClass(typeof(PipingSystemType)).Cast<PipingSystemType>().FirstOrDefault();
                        if (defPst != null) pSysTypeId = defPst.Id;
                    }
                    Pipe pipe;
                    using (Transaction tx = new Transaction(doc, "MCP Pipe"))
                    { tx.Start(); pipe = Pipe.Create(doc, pSysTypeId, pt.Id, lvl9.Id, sp9, ep9); tx.Commit(); }
                    return Ok(new { pipe_id = pipe.Id.Value });
                }

                case "/tag_element":
                    {
                        if (doc == null) return JsonError("No document open.");
                        // The element and the view both come from ids in the body. If either is
                        // missing, or the view id names something that is not a View, the route
                        // stops before checking the view's suitability.
                        Element tagElem = doc.GetElement(new ElementId(JLng(b, "element_id", 0)));
                        Autodesk.Revit.DB.View tagView = doc.GetElement(new ElementId(JLng(b, "view_id", 0))) as Autodesk.Revit.DB.View;
                        if (tagElem == null || tagView == null) return JsonError("Element or view not found.");
                        // Reject views that cannot take tags.
                        string viewReject = FentaRel.Services.FabTagPlacementService.ViewRejectReason(tagView);
                        if (!string.IsNullOrEmpty(viewReject)) return JsonError(viewReject);
                        // The tag head point is in model coordinates, in feet.
                        XYZ tagPoint = new XYZ(JDbl(b, "x", 0), JDbl(b, "y", 0), JDbl(b, "z", 0));
                        IndependentTag created = null;
                        using (Transaction tx = new Transaction(doc, "MCP Tag"))
                        {
                            tx.Start();
                            // Resolve a tag type that matches the element's category.
                            ElementId typeId = ResolveTagTypeIdForCategory(doc, tagElem.Category?.Id);
                            if (typeId == null || typeId == ElementId.InvalidElementId)
                                return JsonError("No tag family loaded for this element's category.");
                            try
                            {
                                // The orientation is fixed to horizontal and the tag is created
                                // without a leader (the false argument). Head position and leader
                                // can be changed afterwards through /update_tag. An inactive tag
                                // type is activated first because placement needs an active
                                // symbol.
                                FamilySymbol tagSym = doc.GetElement(typeId) as FamilySymbol;
                                if (tagSym != null && !tagSym.IsActive) tagSym.Activate();
                                created = IndependentTag.Create(doc, typeId, tagView.Id,
                                    new Reference(tagElem), false, TagOrientation.Horizontal, tagPoint);
                            }
                            catch (Exception tex)
                            {
                                // Returning from inside the using block disposes the started
                                // transaction without a commit, which rolls back everything done
                                // so far, including the symbol activation.
                                return JsonError("Revit would not tag this element in this view: " + tex.Message);
                            }
                            // A null tag and a commit that does not end Committed, for example
                            // when failure handling rolls it back, are both reported as errors. As
                            // a result, tag_id is only returned for a tag that is actually in the
                            // model.
                            if (created == null)
                                return JsonError("Revit would not tag this element in this view.");
                            // Report success only if the transaction actually committed.
                            if (tx.Commit() != TransactionStatus.Committed)
                                return JsonError("Revit rolled the tag back. Nothing was placed.");
                        }
                        return Ok(new { tag_id = created.Id.Value });
                    }

                case "/update_tag":
                    {
                        if (doc == null) return JsonError("No document open.");
                        IndependentTag ut = doc.GetElement(new ElementId(JLng(b, "tag_id", 0))) as IndependentTag;
                        if (ut == null) return JsonError("Tag not found.");
                        using (Transaction tx = new Transaction(doc, "MCP Update Tag"))
                        {
                            tx.Start();
                            // The move is triggered by the presence of an x key, not by its value.
                            // y and z are then read with 0 passed as their fallback, so sending
                            // only x puts the head at y=0, z=0. leader is converted to bool by
                            // Json.NET, and a token that is not a boolean throws and rolls the
                            // transaction back.
                            if (b["x"] != null) ut.TagHeadPosition = new XYZ(JDbl(b, "x", 0), JDbl(b, "y", 0), JDbl(b, "z", 0));
                            if (b["leader"] != null) ut.HasLeader = b["leader"].Value<bool>();
                            tx.Commit();
                        }
                        // The warning is filled only when the head was moved. Otherwise it is an
                        // empty string.
                        return Ok(new { success = true, warning = b["x"] != null
                            ? "Moved by MCP: a no-selection Arrange or Fix Overlaps treats this tag as hand-moved and leaves it alone. Select it to arrange it." : "" });
                    }

                case "/create_room":
                {
                    if (doc == null) return JsonError("No document open.");
                    Level rmLevel = FindLevel(doc, JStr(b, "level_name", "Level 1"));
                    if (rmLevel == null) return JsonError("Level not found.");
                    SpatialElement room;
                    using (Transaction tx = new Transaction(doc, "MCP Room"))
                    {
                        tx.Start();
                        // The UV is a plan point in feet on the chosen level. NewRoom places the
                        // room at that point.
                        room = doc.Create.NewRoom(rmLevel, new UV(JDbl(b, "x", 0), JDbl(b, "y", 0)));
                        if (room != null)
                        {
                            // Name and number are written only when supplied.
                            // get_Parameter(...)?.Set skips a parameter that is absent instead of
                            // throwing.
                            string rName = JStr(b, "name", ""), rNumber = JStr(b, "number", "");
                            if (!string.IsNullOrEmpty(rName)) room.get_Parameter(BuiltInParameter.ROOM_NAME)?.Set(rName);
                            if (!string.IsNullOrEmpty(rNumber)) room.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.Set(rNumber);
                        }
                        tx.Commit();
                    }
                    // room_id is null in the response when NewRoom returned null.
                    return Ok(new { room_id = room?.Id.Value });
                }

                case "/create_parts":
                {
                    if (doc == null) return JsonError("No document open.");
                    JArray partIdsJa = b["element_ids"] as JArray;
                    if (partIdsJa == null || partIdsJa.Count == 0) return JsonError("Provide element_ids array.");
                    // Each token is read as a long. A token that is not a number throws here,
                    // before the transaction opens, and the exception leaves HandlePost.
                    List<ElementId> partIds = partIdsJa.Select(t => new ElementId(t.Value<long>())).ToList();
                    // If an id cannot be divided into parts, CreateParts throws, the exception
                    // escapes the using block and the transaction is rolled back.
                    using (Transaction tx = new Transaction(doc, "MCP Create Parts"))
                    { tx.Start(); PartUtils.CreateParts(doc, partIds); tx.Commit(); }
                    // The message counts the ids sent, not the parts Revit made from them.
                    return Ok(new { success = true, message = $"Parts created from {partIds.Count} element(s)." });
                }

                // CAD ingest: stage every DXF in a folder, classify the sheets, resolve and
                // ensure the family types, align the DXF grid frame to the model grids and
                // build the model elements.
                case "/cad_ingest_run":
                {
                    if (doc == null) return JsonError("No document open.");
                    string folderPath = JStr(b, "folder_path", "");
                    if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath))
                        return JsonError($"Folder not found: {folderPath}");
                    // Options: create_levels and create_grids default to off, dump_pairs to on,
                    // and level_dedupe_in to 6 inches. Json.NET's Value<T> does the conversion, so
                    // a token of the wrong kind throws.
                    bool createLevels = b["create_levels"]?.Value<bool>() ?? false;
                    bool createGrids = b["create_grids"]?.Value<bool>() ?? false;
                    bool dumpPairs = b["dump_pairs"]?.Value<bool>() ?? true;
                    double levelTolIn = b["level_dedupe_in"]?.Value<double>() ?? 6.0;

                    var ingest = new FentaRel.Services.CadIngestService();
                    // One session groups the staged copies of every file in this run.
                    string sessionId = ingest.CreateSession();

                    // 1. Stage and classify every DXF in the folder.
                    var classified = new List<FentaRel.Services.CadIngestService.ClassifiedFile>();
                    // Only files matching *.dxf directly in the folder are read; subfolders are
                    // not searched. Each file is read wholly into memory, staged under the session
                    // with its own name, then classified. A file that cannot be read throws and
                    // ends the route.
                    foreach (string f in Directory.EnumerateFiles(folderPath, "*.dxf"))
                    {
                        var bytes = File.ReadAllBytes(f);
                        var stagedPath = ingest.StageFile(sessionId, Path.GetFileName(f), bytes);
                        classified.Add(ingest.Classify(stagedPath));
                    }

                    // 2. DXF parse + sheet classification.
                    var dxfSummaries = new Dictionary<string, FentaRel.Services.CadIngestService.DxfSummary>(StringComparer.OrdinalIgnoreCase);
                    var allElementGuesses = new List<FentaRel.Services.CadIngestService.DxfElementGuess>();
                    var globalBaseY = new List<double>();
                    var sheetClassifier = new FentaRel.Services.SheetClassifierService();
                    int floorCount = 0, sectionCount = 0, otherCount = 0;

                    foreach (var cf in classified)
                    {
                        // Entries whose classified Extension is not exactly ".dxf", and files
                        // whose ParseDxf result is null, are skipped. dxfSummaries can therefore
                        // hold fewer entries than classified.
                        if (cf.Extension != ".dxf") continue;
                        var summary = ingest.ParseDxf(cf.Path);
                        if (summary == null) continue;
                        dxfSummaries[cf.Path] = summary;

                        // Collect level-head Y values across files, deduped within 1 inch.
                        if (summary.LevelHeads != null)
                        {
                            // The first value near a height wins. Heads at 120.0, 120.6 and 240
                            // inches keep 120.0 and 240. This 1-inch check is separate from
                            // levelTolIn, which is handed to the builder with these heights.
                            foreach (var lh in summary.LevelHeads)
                                if (!globalBaseY.Any(v => Math.Abs(v - lh.YInches) < 1.0))
                                    globalBaseY.Add(lh.YInches);
                        }

                        // Only plan sheets contribute element guesses.
                        string sheetName = Path.GetFileNameWithoutExtension(cf.Path);
                        // The sheet is classified from its parsed summary plus the file name
                        // without extension. The five plan types add their element guesses.
                        // Sections and all other sheets only increment their counters and add no
                        // elements.
                        var cls = sheetClassifier.Classify(summary, sheetName);
                        if (cls.Type == FentaRel.Services.SheetClassifierService.SheetType.FoundationPlan
                            || cls.Type == FentaRel.Services.SheetClassifierService.SheetType.FloorPlan
                            || cls.Type == FentaRel.Services.SheetClassifierService.SheetType.FloorFramingPlan
                            || cls.Type == FentaRel.Services.SheetClassifierService.SheetType.RoofFramingPlan
                            || cls.Type == FentaRel.Services.SheetClassifierService.SheetType.MechanicalPlan)
                        {
                            floorCount++;
                            if (summary.Elements != null)
                                allElementGuesses.AddRange(summary.Elements);
                        }
                        else if (cls.Type == FentaRel.Services.SheetClassifierService.SheetType.Section)
                            sectionCount++;
                        else
                            otherCount++;
                    }

                    // Average each grid's DXF position across sheets, by grid name.
                    var cadGridAvg = new Dictionary<string, (double X, double Y, int Count)>(StringComparer.OrdinalIgnoreCase);
                    // The tuple holds running sums and a count, which are divided into averages
                    // later. Example: grid "A" at X=100 on one sheet and X=104 on another becomes
                    // (204, …, 2), which averages to 102. Names compare case-insensitively, so "a"
                    // and "A" merge. Unnamed grids are skipped.
                    foreach (var summary in dxfSummaries.Values)
                    {
                        if (summary?.Grids == null) continue;
                        foreach (var g in summary.Grids)
                        {
                            if (string.IsNullOrEmpty(g.Name)) continue;
                            if (cadGridAvg.TryGetValue(g.Name, out var prev))
                                cadGridAvg[g.Name] = (prev.X + g.X, prev.Y + g.Y, prev.Count + 1);
                            else
                                cadGridAvg[g.Name] = (g.X, g.Y, 1);
                        }
                    }

                    // 3. Resolve the distinct family/type pairs, then ensure the types exist
                    //    in one transaction.
                    var resolveRequests = new Dictionary<string, FentaRel.Services.FamilyResolverService.ResolveRequest>(StringComparer.OrdinalIgnoreCase);
                    // Requests are keyed by "Family|Type", compared case-insensitively, so
                    // repeated guesses of one pair produce a single request that keeps the first
                    // guess's category. Guesses with no family are skipped.
                    foreach (var guess in allElementGuesses)
                    {
                        if (string.IsNullOrEmpty(guess.Family)) continue;
                        string key = guess.Family + "|" + guess.Type;
                        if (!resolveRequests.ContainsKey(key))
                            resolveRequests[key] = new FentaRel.Services.FamilyResolverService.ResolveRequest
                            {
                                Family = guess.Family, Type = guess.Type, Category = guess.Category.ToString()
                            };
                    }
                    var resolutions = new Dictionary<string, FentaRel.Services.FamilyResolverService.ResolveResult>(StringComparer.OrdinalIgnoreCase);
                    // Results are keyed the same way, from the family and type on each result, so
                    // the builder can find a resolution with the key of its guess. A later result
                    // with the same key replaces an earlier one. null is passed as the third
                    // argument.
                    foreach (var rr in new FentaRel.Services.FamilyResolverService().Resolve(resolveRequests.Values, doc, null))
                        resolutions[rr.Family + "|" + rr.Type] = rr;

                    int ensureTypesCreated = 0, ensureTypesReused = 0;
                    var ensureTypesReportList = new List<object>();
                    // With no requests, no transaction is opened and both counters stay 0.
                    if (resolveRequests.Count > 0)
                    {
                        var ensureRequests = resolveRequests.Values.Select(r => new FentaRel.Services.TypeEnsurerService.EnsureRequest
                        {
                            DxfFamily = r.Family, DxfType = r.Type, Category = r.Category
                        }).ToList();
                        // All types are ensured in one transaction. If EnsureAll or the reporting
                        // loop throws, the transaction is rolled back and the report gets a
                        // failed_transaction entry with the message. The route then goes on to
                        // grids and element building.
                        using (var t = new Transaction(doc, "CAD Ingest — Ensure Types"))
                        {
                            t.Start();
                            try
                            {
                                var results = new FentaRel.Services.TypeEnsurerService().EnsureAll(ensureRequests, doc, resolutions);
                                foreach (var er in results)
                                {
                                    if (er.TypeWasCreated) ensureTypesCreated++;
                                    if (er.AlreadyExisted) ensureTypesReused++;
                                    ensureTypesReportList.Add(new
                                    {
                                        dxf_family = er.DxfFamily,
                                        dxf_type = er.DxfType,
                                        revit_family = er.RevitFamilyName,
                                        revit_type = er.RevitTypeName,
                                        created = er.TypeWasCreated,
                                        already_existed = er.AlreadyExisted,
                                        note = er.Note
                                    });
                                }
                                t.Commit();
                            }
                            catch (Exception ex)
                            {
                                t.RollBack();
                                ensureTypesReportList.Add(new { failed_transaction = $"ensure transaction rolled back: {ex.Message}" });
                            }
                        }
                    }

                    // 4. Averaged DXF grid positions, optionally used to create missing grids.
                    var dxfGrids = new Dictionary<string, (double X, double Y)>(StringComparer.OrdinalIgnoreCase);
                    // Each grid's sums are divided by the number of sheets that showed it, giving
                    // one averaged DXF point per grid name in inches.
                    foreach (var kv in cadGridAvg) dxfGrids[kv.Key] = (kv.Value.X / kv.Value.Count, kv.Value.Y / kv.Value.Count);

                    int gridsCreated = 0;
                    // Grids are made only when create_grids is set and the drawings supplied at
                    // least one named grid.
                    if (createGrids && dxfGrids.Count > 0)
                    {
                        // Existing model grid names are gathered first, so a DXF grid whose name
                        // the model already has is not created again.
                        var existingGrids = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>().Select(g => g.Name), StringComparer.OrdinalIgnoreCase);
                        var bbox = dxfGrids.Values.ToList();
                        var minX = bbox.Min(p => p.X); var maxX = bbox.Max(p => p.X);
                        var minY = bbox.Min(p => p.Y); var maxY = bbox.Max(p => p.Y);
                        // Each new grid line spans the whole DXF grid extent plus padding of 5% of
                        // that span, but at least 60 inches. X from 0 to 1200 gives 60 inches of
                        // padding, and X from 0 to 3600 gives 180.
                        double pvx = Math.Max((maxX - minX) * 0.05, 60.0);
                        double pvy = Math.Max((maxY - minY) * 0.05, 60.0);
                        using (var t = new Transaction(doc, "CAD Ingest — Create Grids"))
                        {
                            t.Start();
                            // Grid lines are created in feet; the ingest coordinates are inches.
                            foreach (var add in dxfGrids)
                            {
                                if (existingGrids.Contains(add.Key)) continue;
                                double cx = add.Value.X, cy = add.Value.Y;
                                // The orientation is inferred from neighbours. adjacent counts DXF
                                // grids whose X lies within 100 inches of this one, itself
                                // included, and aggr counts those whose Y lies within 100 inches.
                                // When adjacent is at least aggr, a tie included, the grid is
                                // drawn at constant X running the full Y extent; otherwise it is
                                // drawn at constant Y running the full X extent.
                                int adjacent = dxfGrids.Values.Count(p => Math.Abs(p.X - cx) < 100.0);
                                int aggr = dxfGrids.Values.Count(p => Math.Abs(p.Y - cy) < 100.0);
                                Line gline;
                                if (adjacent >= aggr)
                                    gline = Line.CreateBound(new XYZ(cx / 12.0, (minY - pvy) / 12.0, 0), new XYZ(cx / 12.0, (maxY + pvy) / 12.0, 0));
                                else
                                    gline = Line.CreateBound(new XYZ((minX - pvx) / 12.0, cy / 12.0, 0), new XYZ((maxX + pvx) / 12.0, cy / 12.0, 0));
                                // A Grid.Create that throws is caught and skipped, so one bad grid
                                // does not stop the rest. gridsCreated counts only grids that were
                                // made, including those whose name could not be set.
                                try
                                {
                                    var gr = Grid.Create(doc, gline);
                                    if (gr != null)
                                    {
                                        // Give the new grid the drawing's grid name; a rejected
                                        // name just leaves the default.
                                        try { gr.Name = add.Key; } catch { }
                                        gridsCreated++;
                                    }
                                }
                                catch { }
                            }
                            t.Commit();
                        }
                    }

                    // 5. Align the DXF frame to the model via matching grid names.
                    var modelGrids = new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>().ToList();
                    var modelGridsByName = new Dictionary<string, (double X, double Y)>(StringComparer.OrdinalIgnoreCase);
                    foreach (var g in modelGrids)
                    {
                        var curve = g.Curve; if (curve == null) continue;
                        // Grid end points are in feet; convert to inches so the alignment
                        // works in one frame.
                        var p0 = curve.GetEndPoint(0); var p1 = curve.GetEndPoint(1);
                        double mx0 = p0.X * 12.0, my0 = p0.Y * 12.0;
                        double mx1 = p1.X * 12.0, my1 = p1.Y * 12.0;
                        // A grid line has two ends, but the alignment needs one point per name.
                        // When the DXF has a grid of the same name, the end nearer its averaged
                        // point is kept, compared by squared distance; otherwise end 0 is used.
                        // Example: expected (0,0) with ends at (0,-60) and (0,900) gives d0=3600
                        // and d1=810000, so (0,-60) is kept.
                        if (dxfGrids.TryGetValue(g.Name, out var expected))
                        {
                            double d0 = (mx0 - expected.X) * (mx0 - expected.X) + (my0 - expected.Y) * (my0 - expected.Y);
                            double d1 = (mx1 - expected.X) * (mx1 - expected.X) + (my1 - expected.Y) * (my1 - expected.Y);
                            modelGridsByName[g.Name] = d0 <= d1 ? (mx0, my0) : (mx1, my1);
                        }
                        else modelGridsByName[g.Name] = (mx0, my0);
                    }

                    var pairs = new List<FentaRel.Services.GridAlignmentService.Pair>();
                    // A pair is made for each grid name found in both the DXF averages and the
                    // model. The DXF coordinates are averaged from the sums again, giving the same
                    // values as dxfGrids.
                    foreach (var cad in cadGridAvg)
                    {
                        if (modelGridsByName.TryGetValue(cad.Key, out var model))
                        {
                            pairs.Add(new FentaRel.Services.GridAlignmentService.Pair
                            {
                                Name = cad.Key,
                                Dxf_X = cad.Value.X / cad.Value.Count,
                                Dxf_Y = cad.Value.Y / cad.Value.Count,
                                Rvt_X = model.X,
                                Rvt_Y = model.Y
                            });
                        }
                    }
                    // Solve fits a transform from DXF inches to model inches using the pairs. Its
                    // angle and residual figures go into the response, and the transform itself is
                    // passed to the builder to place elements.
                    var transform = new FentaRel.Services.GridAlignmentService().Solve(pairs);

                    object gridResidualsReport = null;
                    if (dumpPairs && pairs.Count > 0)
                    {
                        var rows = new List<(string Name, double DxfX, double DxfY, double RvtX, double RvtY, double Residual)>();
                        foreach (var p in pairs)
                        {
                            // The residual is the distance in inches between the model point and
                            // the transformed DXF point. A transformed point at (100,200) against
                            // a model point at (103,204) gives sqrt(9+16)=5. Rows are sorted with
                            // the largest residual first, so the worst-matching grid names lead
                            // the list.
                            var (tx, ty) = transform.Apply(p.Dxf_X, p.Dxf_Y);
                            double ex = p.Rvt_X - tx, ey = p.Rvt_Y - ty;
                            double res = Math.Sqrt(ex * ex + ey * ey);
                            rows.Add((p.Name, p.Dxf_X, p.Dxf_Y, p.Rvt_X, p.Rvt_Y, res));
                        }
                        rows.Sort((a, b) => b.Residual.CompareTo(a.Residual));
                        gridResidualsReport = rows.Select(r => (object)new
                        {
                            name = r.Name,
                            dxf_x_in = r.DxfX,
                            dxf_y_in = r.DxfY,
                            rvt_x_in = r.RvtX,
                            rvt_y_in = r.RvtY,
                            residual_in = r.Residual
                        }).ToList();
                    }

                    // DryRun is false, so GenerateReal creates real elements. It gets the element
                    // guesses, the cross-file level heights with their dedupe tolerance, the
                    // level-creation flag, the alignment transform, the family resolutions, and
                    // both grid dictionaries keyed by name.
                    var genReq = new FentaRel.Services.StructuralModelBuilder.GenerateRequest
                    {
                        Elements = allElementGuesses,
                        Doc = doc,
                        DryRun = false,
                        LevelElevationsInches = globalBaseY,
                        LevelDedupeToleranceInches = levelTolIn,
                        CreateMissingLevels = createLevels,
                        Transform = transform,
                        Resolutions = resolutions,
                        DxfGridsByName = dxfGrids,
                        RvtGridsByName = modelGridsByName
                    };
                    var builderReport = new FentaRel.Services.StructuralModelBuilder().GenerateReal(genReq);

                    // files_staged counts every staged file, while dxfs_parsed counts only those
                    // that gave a summary. levels_found_cross_file is the number of heights left
                    // after the 1-inch dedupe.
                    return Ok(new
                    {
                        session_id = sessionId,
                        files_staged = classified.Count,
                        dxfs_parsed = dxfSummaries.Count,
                        elements_found = allElementGuesses.Count,
                        family_requests = resolveRequests.Count,
                        grids_created = gridsCreated,
                        grid_pairs_matched = pairs.Count,
                        alignment_angle_deg = transform.AngleDeg,
                        alignment_max_residual_in = transform.MaxResidualInch,
                        alignment_mean_residual_in = transform.MeanResidualInch,
                        grid_residuals = gridResidualsReport,
                        levels_found_cross_file = globalBaseY.Count,
                        ensure_types_created = ensureTypesCreated,
                        ensure_types_reused = ensureTypesReused,
                        ensure_types_report = ensureTypesReportList,
                        options = new
                        {
                            create_levels = createLevels,
                            create_grids = createGrids,
                            level_dedupe_in = levelTolIn,
                            dump_pairs = dumpPairs
                        },
                        build_report = new
                        {
                            placed = builderReport.Placed,
                            skipped = builderReport.Skipped,
                            errors = builderReport.Errors,
                            levels_created = builderReport.LevelsCreated,
                            by_category = builderReport.ByCategory,
                            missing_families = builderReport.MissingFamilies,
                            notes = builderReport.Notes
                        }
                    });
                }

                // Run the whole sheet-folder pipeline in one pass through
                // StitchOrchestratorService: levels, DXF links and model elements.
                case "/cad_ingest_stitch":
                {
                    if (doc == null) return JsonError("No document open.");
                    string folderPath = JStr(b, "folder_path", "");
                    if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath))
                        return JsonError($"Folder not found: {folderPath}");
                    bool createLevels = b["create_levels"]?.Value<bool>() ?? false;
                    // link_dxfs and place_elements default to true, create_levels to false and
                    // level_dedupe_in to 6 inches. All of them are forwarded to the orchestrator,
                    // which stages, links and places on its own.
                    bool linkDxfs     = b["link_dxfs"]?.Value<bool>() ?? true;
                    bool placeElems   = b["place_elements"]?.Value<bool>() ?? true;
                    double levelTolIn = b["level_dedupe_in"]?.Value<double>() ?? 6.0;

                    var orchestrator = new FentaRel.Services.StitchOrchestratorService();
                    var report = orchestrator.Run(new FentaRel.Services.StitchOrchestratorService.StitchRequest
                    {
                        FolderPath = folderPath,
                        Doc = doc,
                        CreateMissingLevels = createLevels,
                        LinkDxfs = linkDxfs,
                        PlaceElements = placeElems,
                        LevelDedupeToleranceInches = levelTolIn
                    });

                    // Each sheet in the orchestrator's report becomes one row. A row carries the
                    // sheet's classification, confidence and rationale, its assigned base and top
                    // levels, its link result and import id, and the number of elements placed
                    // from it.
                    return Ok(new
                    {
                        levels_created = report.LevelsCreated,
                        dxfs_linked = report.DxfsLinked,
                        elements_placed = report.ElementsPlaced,
                        notes = report.Notes,
                        sheets = report.Sheets.Select(s => new
                        {
                            sheet_number = s.SheetNumber,
                            view_name = s.ViewName,
                            classification = s.Classification,
                            confidence = s.Confidence,
                            classification_rationale = s.ClassificationRationale,
                            assigned_base_level = s.AssignedBaseLevel,
                            assigned_top_level = s.AssignedTopLevel,
                            linked = s.Linked,
                            linked_import_id = s.LinkedImportId,
                            elements_placed = s.ElementsPlaced,
                            note = s.Note
                        }).ToList()
                    });
                }

                // Place layout points at the selected fabrication parts, pipes and ducts.
                case "/place_lp_points_from_fab_selection":
                {
                    // This route works from the UI selection and the active view, so it needs the
                    // active UIDocument as well as the document.
                    if (uiApp?.ActiveUIDocument == null)
                        return JsonError("No active document.");
                    UIDocument lpUiDoc = uiApp.ActiveUIDocument;
                    if (doc == null) return JsonError("No document open.");
                    // The selection is narrowed to fabrication parts, MEPCurve elements such as
                    // pipes and ducts, and family instances that carry an MEPModel. Everything
                    // else selected is ignored. If nothing qualifies, the route asks the user to
                    // select first.
                    List<ElementId> lpIds = lpUiDoc.Selection.GetElementIds().Where(id =>
                    {
                        Element sel = doc.GetElement(id);
                        if (sel == null) return false;
                        if (sel is FabricationPart || sel is MEPCurve) return true;
                        FamilyInstance selInst = sel as FamilyInstance;
                        return selInst != null && selInst.MEPModel != null;
                    }).ToList();
                    if (lpIds.Count == 0) return JsonError("Select fab parts / pipes / ducts in Revit first.");
                    // Any exception, including one from PlaceLpPointsAtFabParts, is caught here.
                    // Because it leaves the using block before Commit, any placed points are
                    // rolled back and an error is returned. Failures the service reports through
                    // its own Ok and Error fields come back with the transaction committed.
                    try
                    {
                        var lpService = new FentaRel.Services.PointLayoutService(doc);
                        FentaRel.Services.PointLayoutService.LpPlaceResult lpResult;
                        using (Transaction tx = new Transaction(doc, "FentaRel — Place LP Points from Fab Selection"))
                        { tx.Start(); lpResult = lpService.PlaceLpPointsAtFabParts(lpIds, lpUiDoc.ActiveView); tx.Commit(); }
                        return Ok(new { ok = lpResult.Ok, sleeves_scanned = lpResult.SleevesScanned,
                            points_placed = lpResult.PointsPlaced, error = lpResult.Error });
                    }
                    catch (Exception ex)
                    {
                        return JsonError("Place LP from fab selection failed: " + ex.Message);
                    }
                }

                case "/place_family":
                {
                    if (doc == null) return JsonError("No document open.");
                    // Family and type are matched by exact, case-sensitive name, with JStr called
                    // again for each candidate inside the lambdas. The first family and the first
                    // type with those names win.
                    Family family = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                        .FirstOrDefault(f => f.Name == JStr(b, "family_name", ""));
                    if (family == null) return JsonError("Family not found.");
                    FamilySymbol symbol = family.GetFamilySymbolIds().Select(id => doc.GetElement(id) as FamilySymbol)
                        .FirstOrDefault(s => s?.Name == JStr(b, "type_name", ""));
                    if (symbol == null) return JsonError("Type not found.");
                    XYZ pt = new XYZ(JDbl(b, "x", 0), JDbl(b, "y", 0), JDbl(b, "z", 0));
                    Autodesk.Revit.DB.Structure.StructuralType st = Autodesk.Revit.DB.Structure.StructuralType.NonStructural;
                    // The structural type comes from the family category's name, compared with the
                    // literal strings "Structural Columns", "Structural Foundations" and
                    // "Structural Framing". Any other category, or a category that throws and
                    // leaves cat empty, gives a non-structural instance.
                    string cat = ""; try { cat = family.FamilyCategory?.Name ?? ""; } catch { }
                    if (cat == "Structural Columns") st = Autodesk.Revit.DB.Structure.StructuralType.Column;
                    else if (cat == "Structural Foundations") st = Autodesk.Revit.DB.Structure.StructuralType.Footing;
                    else if (cat == "Structural Framing") st = Autodesk.Revit.DB.Structure.StructuralType.Beam;
                    string levelName = JStr(b, "level_name", "");
                    Level level10 = null;
                    // The level is the one named exactly level_name, if given. Failing that, a
                    // structural family gets the lowest level by elevation. A non-structural
                    // family with no named level is placed with the overload that takes only
                    // point, symbol and structural type.
                    if (!string.IsNullOrEmpty(levelName))
                        level10 = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault(l => l.Name == levelName);
                    if (level10 == null && st != Autodesk.Revit.DB.Structure.StructuralType.NonStructural)
                        level10 = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).FirstOrDefault();
                    FamilyInstance inst;
                    using (Transaction tx = new Transaction(doc, "MCP Place Family"))
                    {
                        tx.Start();
                        // A type must be active before placement. Regenerate after Activate lets
                        // NewFamilyInstance use the activated type within the same transaction.
                        if (!symbol.IsActive) { symbol.Activate(); doc.Regenerate(); }
                        inst = level10 != null
                            ? doc.Create.NewFamilyInstance(pt, symbol, level10, st)
                            : doc.Create.NewFamilyInstance(pt, symbol, st);
                        tx.Commit();
                    }
                    // level is null in the response when the instance was placed without one.
                    return Ok(new { element_id = inst.Id.Value, level = level10?.Name, structural = st.ToString() });
                }

                case "/load_family":
                {
                    if (doc == null) return JsonError("No document open.");
                    string rfaPath = JStr(b, "rfa_path", "");
                    // The path must be non-blank, rooted, end in .rfa in any case, and contain no
                    // ".." anywhere. Relative paths and paths that climb directories are refused
                    // before the file system is touched.
                    if (string.IsNullOrWhiteSpace(rfaPath) || rfaPath.IndexOf("..", StringComparison.Ordinal) >= 0 ||
                        !Path.IsPathRooted(rfaPath) || !rfaPath.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase))
                        return JsonError("Invalid family path (must be a rooted .rfa path with no '..'): " + rfaPath);
                    if (!File.Exists(rfaPath)) return JsonError("File not found: " + rfaPath);
                    Family loaded;
                    // LoadFamily's bool result is not kept, and the out family can come back null.
                    // That is why the response reads it with ?. while loaded is always true.
                    using (Transaction tx = new Transaction(doc, "MCP Load Family"))
                    { tx.Start(); doc.LoadFamily(rfaPath, out loaded); tx.Commit(); }
                    return Ok(new { loaded = true, family_id = loaded?.Id.Value, family_name = loaded?.Name });
                }

                case "/duplicate_family_type":
                {
                    if (doc == null) return JsonError("No document open.");
                    Family fam = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                        .FirstOrDefault(f => f.Name == JStr(b, "family_name", ""));
                    if (fam == null) return JsonError("Family not found.");
                    FamilySymbol srcType = fam.GetFamilySymbolIds().Select(id => doc.GetElement(id) as FamilySymbol)
                        .FirstOrDefault(s => s?.Name == JStr(b, "source_type_name", ""));
                    if (srcType == null) return JsonError("Source type not found.");
                    FamilySymbol newType;
                    using (Transaction tx = new Transaction(doc, "MCP Dup Type"))
                    {
                        tx.Start();
                        // Duplicate takes the name as given. A name Revit refuses, for example an
                        // empty one or one already used, throws and rolls the duplication back.
                        newType = srcType.Duplicate(JStr(b, "new_type_name", "")) as FamilySymbol;
                        // Optional parameters are written to the new type only. Each key is looked
                        // up with FFParamCompat.GetFF, and keys that are missing or read-only are
                        // skipped without a message. Doubles go in as Revit internal units.
                        // Value<double> and Value<int> throw on tokens that cannot convert, which
                        // rolls back the whole duplication. ElementId parameters are not written.
                        if (b["parameters"] is JObject pd && newType != null)
                            foreach (var kv in pd)
                            {
                                Parameter param = FFParamCompat.GetFF(newType, kv.Key);
                                if (param != null && !param.IsReadOnly)
                                {
                                    if (param.StorageType == StorageType.String) param.Set(kv.Value.ToString());
                                    else if (param.StorageType == StorageType.Double) param.Set(kv.Value.Value<double>());
                                    else if (param.StorageType == StorageType.Integer) param.Set(kv.Value.Value<int>());
                                }
                            }
                        tx.Commit();
                    }
                    return Ok(new { new_type_id = newType?.Id.Value, new_type_name = newType?.Name });
                }

                case "/create_dimension":
                {
                    if (doc == null) return JsonError("No document open.");
                    View dimView = doc.GetElement(new ElementId(JLng(b, "view_id", 0))) as View;
                    if (dimView == null) return JsonError("View not found.");
                    ReferenceArray refs = new ReferenceArray();
                    // A missing element_ids array is treated as empty. Each id becomes a reference
                    // to the whole element. Tokens that fail to convert, ids with no element, and
                    // elements that cannot be referenced are skipped, and at least two references
                    // must remain.
                    foreach (var idToken in b["element_ids"] as JArray ?? new JArray())
                    {
                        try { Element e = doc.GetElement(new ElementId(idToken.Value<long>())); if (e != null) refs.Append(new Reference(e)); }
                        catch { }
                    }
                    if (refs.Size < 2) return JsonError("Need at least 2 element_ids.");
                    // The dimension line lies at Z=0, in feet. If the references cannot be
                    // dimensioned along it, NewDimension throws and the exception ends the route.
                    Line dimLine = Line.CreateBound(new XYZ(JDbl(b, "start_x", 0), JDbl(b, "start_y", 0), 0),
                                                    new XYZ(JDbl(b, "end_x", 0), JDbl(b, "end_y", 0), 0));
                    Dimension dim;
                    using (Transaction tx = new Transaction(doc, "MCP Dim"))
                    { tx.Start(); dim = doc.Create.NewDimension(dimView, dimLine, refs); tx.Commit(); }
                    return Ok(new { dimension_id = dim.Id.Value });
                }

                case "/create_view3d":
                {
                    if (doc == null) return JsonError("No document open.");
                    ViewFamilyType vft3 = FindViewFamilyType(doc, ViewFamily.ThreeDimensional);
                    if (vft3 == null) return JsonError("No 3D ViewFamilyType available.");
                    string requestedName = JStr(b, "name", "");
                    View3D v3d;
                    using (Transaction tx = new Transaction(doc, "MCP Create 3D View"))
                    {
                        tx.Start();
                        // A name Revit refuses, for example one another view already has, returns
                        // an error from inside the transaction. The new view is rolled back with
                        // it rather than kept under a default name.
                        v3d = View3D.CreateIsometric(doc, vft3.Id);
                        if (!string.IsNullOrEmpty(requestedName))
                        {
                            try { v3d.Name = requestedName; }
                            catch (Exception ex) { return JsonError($"Name '{requestedName}' rejected: {ex.Message}"); }
                        }
                        // ApplyOptionalView gets the whole body and runs before Commit, so its
                        // changes share the view's undo step and are rolled back with it.
                        ApplyOptionalView(v3d, b);
                        tx.Commit();
                    }
                    return Ok(new { view_id = v3d.Id.Value, name = v3d.Name });
                }

                case "/create_view_plan":
                {
                    if (doc == null) return JsonError("No document open.");
                    // An empty string is passed as the fallback name here, so the caller must give
                    // level_name.
                    Level planLevel = FindLevel(doc, JStr(b, "level_name", ""));
                    if (planLevel == null) return JsonError("Level not found.");
                    // plan_type "CeilingPlan", in any case, selects a ceiling plan. Any other
                    // value, a typo included, makes a floor plan.
                    ViewFamily planVf = JStr(b, "plan_type", "FloorPlan").Equals("CeilingPlan", StringComparison.OrdinalIgnoreCase)
                        ? ViewFamily.CeilingPlan : ViewFamily.FloorPlan;
                    ViewFamilyType vftP = FindViewFamilyType(doc, planVf);
                    if (vftP == null) return JsonError($"No {planVf} ViewFamilyType available.");
                    string planViewName = JStr(b, "name", "");
                    ViewPlan viewPlan;
                    using (Transaction tx = new Transaction(doc, "MCP Create Plan View"))
                    {
                        tx.Start();
                        viewPlan = ViewPlan.Create(doc, vftP.Id, planLevel.Id);
                        if (!string.IsNullOrEmpty(planViewName))
                        {
                            // As with 3D views, a refused name rolls back the new plan view
                            // instead of leaving it with Revit's default name.
                            try { viewPlan.Name = planViewName; }
                            catch (Exception ex) { return JsonError($"Name '{planViewName}' rejected: {ex.Message}"); }
                        }
                        ApplyOptionalView(viewPlan, b);
                        tx.Commit();
                    }
                    return Ok(new { view_id = viewPlan.Id.Value, name = viewPlan.Name, level = planLevel.Name });
                }

                case "/create_view_section":
                {
                    if (doc == null) return JsonError("No document open.");
                    ViewFamilyType vftS = FindViewFamilyType(doc, ViewFamily.Section);
                    if (vftS == null) return JsonError("No Section ViewFamilyType available.");
                    XYZ secStart = new XYZ(JDbl(b, "start_x", 0), JDbl(b, "start_y", 0), JDbl(b, "start_z", 0));
                    XYZ secEnd = new XYZ(JDbl(b, "end_x", 0), JDbl(b, "end_y", 0), JDbl(b, "end_z", 0));
                    // The section is cut along the line from start to end. Coincident points give
                    // no direction and are refused.
                    XYZ sectionDirection = (secEnd - secStart);
                    if (sectionDirection.GetLength() < 1e-6) return JsonError("start and end coincide.");
                    sectionDirection = sectionDirection.Normalize();
                    XYZ up = XYZ.BasisZ;
                    // The view's basis is X along the line, Y straight up, and Z the cross product
                    // direction × up. The box's depth range is measured along that Z. Example:
                    // start (0,0,0) and end (20,0,0) give direction (1,0,0) and cross product
                    // (0,-1,0). A line parallel to Z has a zero cross product and is refused.
                    XYZ right = sectionDirection.CrossProduct(up);
                    if (right.GetLength() < 1e-6) return JsonError("Section line cannot be vertical (parallel to Z).");
                    right = right.Normalize();
                    // halfLen is half the line length, so a box centred on the midpoint runs
                    // exactly from start to end. depth, height_up and height_down fall back to 10,
                    // 10 and 1 feet. For the 20-foot example, the box spans X -10 to 10, Y -1 to
                    // 10 and Z 0 to 10 around origin (10,0,0).
                    double halfLen = (secEnd - secStart).GetLength() * 0.5;
                    double Depth = JDbl(b, "depth", 10.0);
                    double heightUp = JDbl(b, "height_up", 10.0);
                    double heightDown = JDbl(b, "height_down", 1.0);
                    Transform transform = Transform.Identity;
                    transform.Origin = (secStart + secEnd) * 0.5;
                    transform.BasisX = sectionDirection;
                    transform.BasisY = up;
                    transform.BasisZ = right;
                    BoundingBoxXYZ bbx = new BoundingBoxXYZ
                    {
                        Transform = transform,
                        Min = new XYZ(-halfLen, -heightDown, 0),
                        Max = new XYZ(halfLen, heightUp, Depth)
                    };
                    string sectionViewName = JStr(b, "name", "");
                    ViewSection vs;
                    using (Transaction tx = new Transaction(doc, "MCP Create Section"))
                    {
                        tx.Start();
                        vs = ViewSection.CreateSection(doc, vftS.Id, bbx);
                        if (!string.IsNullOrEmpty(sectionViewName))
                        {
                            try { vs.Name = sectionViewName; }
                            catch (Exception ex) { return JsonError($"Name '{sectionViewName}' rejected: {ex.Message}"); }
                        }
                        ApplyOptionalView(vs, b);
                        tx.Commit();
                    }
                    return Ok(new { view_id = vs.Id.Value, name = vs.Name });
                }

                case "/duplicate_view":
                {
                    if (doc == null) return JsonError("No document open.");
                    View srcView = doc.GetElement(new ElementId(JLng(b, "view_id", 0))) as View;
                    if (srcView == null) return JsonError("Source view not found.");
                    // option maps case-insensitively to WithDetailing or AsDependent. Any other
                    // value duplicates without detailing.
                    string optName = JStr(b, "option", "Duplicate");
                    ViewDuplicateOption vdOpt = ViewDuplicateOption.Duplicate;
                    if (optName.Equals("WithDetailing", StringComparison.OrdinalIgnoreCase)) vdOpt = ViewDuplicateOption.WithDetailing;
                    else if (optName.Equals("AsDependent", StringComparison.OrdinalIgnoreCase)) vdOpt = ViewDuplicateOption.AsDependent;
                    string newName = JStr(b, "new_name", "");
                    ElementId newViewId;
                    using (Transaction tx = new Transaction(doc, "MCP Duplicate View"))
                    {
                        tx.Start();
                        // Duplicate throws when the view cannot be duplicated with the chosen
                        // option, and the exception leaves the route.
                        newViewId = srcView.Duplicate(vdOpt);
                        View dupView = doc.GetElement(newViewId) as View;
                        if (dupView != null && !string.IsNullOrEmpty(newName))
                        {
                            try { dupView.Name = newName; }
                            catch (Exception ex) { return JsonError($"Name '{newName}' rejected: {ex.Message}"); }
                        }
                        if (dupView != null) ApplyOptionalView(dupView, b);
                        tx.Commit();
                    }
                    // The new view is fetched again after Commit, so the response shows the name
                    // Revit actually kept.
                    View result2 = doc.GetElement(newViewId) as View;
                    return Ok(new { view_id = newViewId.Value, name = result2?.Name });
                }

                case "/set_active_view":
                {
                    if (doc == null) return JsonError("No document open.");
                    View activeView = doc.GetElement(new ElementId(JLng(b, "view_id", 0))) as View;
                    if (activeView == null) return JsonError("View not found.");
                    UIDocument uiDocAv = uiApp?.ActiveUIDocument;
                    if (uiDocAv == null) return JsonError("No active UIDocument.");
                    // RequestViewChange only queues the switch, and Revit performs it after this
                    // call returns. activated=true therefore means the request was accepted. No
                    // transaction is needed because the document itself is not modified.
                    try { uiDocAv.RequestViewChange(activeView); }
                    catch (Exception ex) { return JsonError($"Could not activate view: {ex.Message}"); }
                    return Ok(new { activated = true, view_id = activeView.Id.Value, name = activeView.Name });
                }

                case "/set_view_crop":
                {
                    if (doc == null) return JsonError("No document open.");
                    View cropView = doc.GetElement(new ElementId(JLng(b, "view_id", 0))) as View;
                    if (cropView == null) return JsonError("View not found.");
                    // The X and Y bounds fall back to 0, and Z to the range -100 to 100, so a
                    // request without X and Y bounds asks for a zero-size box. visible is read as
                    // text: only "false", in any case, hides the crop boundary, and any other
                    // value shows it.
                    double cminX = JDbl(b, "min_x", 0), cminY = JDbl(b, "min_y", 0), cmaxX = JDbl(b, "max_x", 0), cmaxY = JDbl(b, "max_y", 0);
                    double cminZ = JDbl(b, "min_z", -100), cmaxZ = JDbl(b, "max_z", 100);
                    bool cropVisible = !JStr(b, "visible", "true").Equals("false", StringComparison.OrdinalIgnoreCase);
                    using (Transaction tx = new Transaction(doc, "MCP Set Crop"))
                    {
                        tx.Start();
                        BoundingBoxXYZ cbox = new BoundingBoxXYZ
                        {
                            Min = new XYZ(cminX, cminY, cminZ),
                            Max = new XYZ(cmaxX, cmaxY, cmaxZ)
                        };
                        // The crop is switched on as well as set, so the new bounds limit what the
                        // view shows.
                        cropView.CropBox = cbox;
                        cropView.CropBoxActive = true;
                        cropView.CropBoxVisible = cropVisible;
                        tx.Commit();
                    }
                    return Ok(new { success = true });
                }

                case "/set_view_scale":
                {
                    if (doc == null) return JsonError("No document open.");
                    View scaleView = doc.GetElement(new ElementId(JLng(b, "view_id", 0))) as View;
                    if (scaleView == null) return JsonError("View not found.");
                    // scale is the view scale denominator, so 48 means 1:48. It falls back to 48
                    // and is cast from long to int. A value Revit refuses returns the error from
                    // inside the transaction, which rolls it back.
                    int requestedScale = (int)JLng(b, "scale", 48);
                    using (Transaction tx = new Transaction(doc, "MCP Set Scale"))
                    {
                        tx.Start();
                        try { scaleView.Scale = requestedScale; }
                        catch (Exception ex) { return JsonError($"Scale rejected: {ex.Message}"); }
                        tx.Commit();
                    }
                    // The response echoes the requested scale rather than reading the view again.
                    return Ok(new { success = true, scale = requestedScale });
                }

                case "/set_view_detail_level":
                {
                    if (doc == null) return JsonError("No document open.");
                    View dlView = doc.GetElement(new ElementId(JLng(b, "view_id", 0))) as View;
                    if (dlView == null) return JsonError("View not found.");
                    // Only "Coarse" and "Medium" are recognised, in any case. Any other value, a
                    // typo included, sets Fine.
                    string dlName = JStr(b, "detail_level", "Fine");
                    ViewDetailLevel dlEnum = ViewDetailLevel.Fine;
                    if (dlName.Equals("Coarse", StringComparison.OrdinalIgnoreCase)) dlEnum = ViewDetailLevel.Coarse;
                    else if (dlName.Equals("Medium", StringComparison.OrdinalIgnoreCase)) dlEnum = ViewDetailLevel.Medium;
                    using (Transaction tx = new Transaction(doc, "MCP Detail Level"))
                    {
                        tx.Start();
                        dlView.DetailLevel = dlEnum;
                        tx.Commit();
                    }
                    return Ok(new { success = true, detail_level = dlEnum.ToString() });
                }

                case "/set_view_template":
                {
                    if (doc == null) return JsonError("No document open.");
                    View tplTarget = doc.GetElement(new ElementId(JLng(b, "view_id", 0))) as View;
                    if (tplTarget == null) return JsonError("View not found.");
                    long templateId = JLng(b, "template_id", 0);
                    string templateName = JStr(b, "template_name", "");
                    View templateView = null;
                    // template_id is tried first. template_name is used only when there is no id
                    // or the id does not name a View, and the name search considers only views
                    // flagged as templates. A non-template view found by id is still passed on,
                    // and Revit's refusal is caught when it is assigned.
                    if (templateId != 0)
                        templateView = doc.GetElement(new ElementId(templateId)) as View;
                    if (templateView == null && !string.IsNullOrEmpty(templateName))
                        templateView = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                            .FirstOrDefault(v => v.IsTemplate && v.Name == templateName);
                    if (templateView == null) return JsonError("View template not found (provide template_id or template_name).");
                    using (Transaction tx = new Transaction(doc, "MCP View Template"))
                    {
                        tx.Start();
                        try { tplTarget.ViewTemplateId = templateView.Id; }
                        catch (Exception ex) { return JsonError($"Template not assignable: {ex.Message}"); }
                        tx.Commit();
                    }
                    return Ok(new { success = true, template_name = templateView.Name });
                }

                case "/create_sheet":
                {
                    if (doc == null) return JsonError("No document open.");
                    // The sheet number and name fall back to "M-XXX" and "New Sheet" when not
                    // supplied.
                    string sheetNumber = JStr(b, "sheet_number", "M-XXX");
                    string sheetName = JStr(b, "name", "New Sheet");
                    long tbId = JLng(b, "title_block_id", 0);
                    string tbTypeName = JStr(b, "title_block_type_name", "");
                    FamilySymbol tbSym = null;
                    // The title block is the FamilySymbol with title_block_id if there is one,
                    // else the title block type named title_block_type_name, else the first title
                    // block type in the document. A named type that does not exist yields null,
                    // and the route fails rather than taking the first type.
                    if (tbId != 0)
                        tbSym = doc.GetElement(new ElementId(tbId)) as FamilySymbol;
                    if (tbSym == null)
                    {
                        var tbAll = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_TitleBlocks)
                            .WhereElementIsElementType().Cast<FamilySymbol>().ToList();
                        tbSym = !string.IsNullOrEmpty(tbTypeName)
                            ? tbAll.FirstOrDefault(s => s.Name == tbTypeName)
                            : tbAll.FirstOrDefault();
                    }
                    if (tbSym == null) return JsonError("No title block available.");
                    ViewSheet newSheet;
                    using (Transaction tx = new Transaction(doc, "MCP Create Sheet"))
                    {
                        tx.Start();
                        // The title block type is activated and the document regenerated before
                        // ViewSheet.Create uses it, for the same reason as when placing family
                        // instances.
                        if (!tbSym.IsActive) { tbSym.Activate(); doc.Regenerate(); }
                        newSheet = ViewSheet.Create(doc, tbSym.Id);
                        // A number or name Revit refuses, such as a sheet number already in use,
                        // is ignored and the sheet keeps the value Revit gave it. The response
                        // reads both back from the sheet, so the caller sees what was kept.
                        try { newSheet.SheetNumber = sheetNumber; } catch { }
                        try { newSheet.Name = sheetName; } catch { }
                        tx.Commit();
                    }
                    return Ok(new { sheet_id = newSheet.Id.Value, sheet_number = newSheet.SheetNumber, name = newSheet.Name });
                }

                case "/place_view_on_sheet":
                {
                    if (doc == null) return JsonError("No document open.");
                    ViewSheet sheet = doc.GetElement(new ElementId(JLng(b, "sheet_id", 0))) as ViewSheet;
                    if (sheet == null) return JsonError("Sheet not found.");
                    Autodesk.Revit.DB.View viewToPlace = doc.GetElement(new ElementId(JLng(b, "view_id", 0))) as Autodesk.Revit.DB.View;
                    if (viewToPlace == null) return JsonError("View not found.");
                    // The viewport centre is a point on the sheet in feet, with Z fixed at 0.
                    XYZ vpPoint = new XYZ(JDbl(b, "x", 0), JDbl(b, "y", 0), 0);
                    // CanAddViewToSheet is checked before any transaction opens. It covers views
                    // already on a sheet and views that cannot be placed this way.
                    if (!Viewport.CanAddViewToSheet(doc, sheet.Id, viewToPlace.Id))
                        return JsonError("View cannot be placed on this sheet (already on a sheet, or not allowed).");
                    Viewport viewport;
                    using (Transaction tx = new Transaction(doc, "MCP Place Viewport"))
                    { tx.Start(); viewport = Viewport.Create(doc, sheet.Id, viewToPlace.Id, vpPoint); tx.Commit(); }
                    return Ok(new { viewport_id = viewport.Id.Value });
                }

                case "/place_schedule_on_sheet":
                {
                    if (doc == null) return JsonError("No document open.");
                    ViewSheet schSheet = doc.GetElement(new ElementId(JLng(b, "sheet_id", 0))) as ViewSheet;
                    if (schSheet == null) return JsonError("Sheet not found.");
                    ViewSchedule schedule = doc.GetElement(new ElementId(JLng(b, "schedule_id", 0))) as ViewSchedule;
                    if (schedule == null) return JsonError("Schedule not found.");
                    // No placement check is made before ScheduleSheetInstance.Create. If it
                    // throws, the exception escapes the using block and rolls the transaction
                    // back.
                    XYZ schPoint = new XYZ(JDbl(b, "x", 0), JDbl(b, "y", 0), 0);
                    ScheduleSheetInstance instance;
                    using (Transaction tx = new Transaction(doc, "MCP Place Schedule"))
                    { tx.Start(); instance = ScheduleSheetInstance.Create(doc, schSheet.Id, schedule.Id, schPoint); tx.Commit(); }
                    return Ok(new { instance_id = instance.Id.Value });
                }

                case "/move_element":
                {
                    if (doc == null) return JsonError("No document open.");
                    // ParseIdArray is given both the element_ids and the element_id key, matching
                    // the error message that either is accepted.
                    List<ElementId> moveIds = ParseIdArray(b, "element_ids", "element_id");
                    if (moveIds.Count == 0) return JsonError("Provide element_id or element_ids.");
                    // The move is relative and in feet, so dx=1 moves the elements one foot along
                    // X. All listed elements move together in one call.
                    XYZ moveBy = new XYZ(JDbl(b, "dx", 0), JDbl(b, "dy", 0), JDbl(b, "dz", 0));
                    using (Transaction tx = new Transaction(doc, "MCP Move"))
                    { tx.Start(); ElementTransformUtils.MoveElements(doc, moveIds, moveBy); tx.Commit(); }
                    // count is the number of ids sent.
                    return Ok(new { moved = true, count = moveIds.Count });
                }

                case "/rotate_element":
                {
                    if (doc == null) return JsonError("No document open.");
                    List<ElementId> rotIds = ParseIdArray(b, "element_ids", "element_id");
                    if (rotIds.Count == 0) return JsonError("Provide element_id or element_ids.");
                    double angleDeg = JDbl(b, "angle_degrees", 0);
                    XYZ origin = new XYZ(JDbl(b, "origin_x", 0), JDbl(b, "origin_y", 0), JDbl(b, "origin_z", 0));
                    // The axis defaults to +Z through the origin, and a zero-length axis is
                    // replaced by +Z, because Normalize needs a non-zero vector. angle_degrees is
                    // converted to radians, so 90 becomes π/2, about 1.5708.
                    XYZ axis = new XYZ(JDbl(b, "axis_x", 0), JDbl(b, "axis_y", 0), JDbl(b, "axis_z", 1));
                    if (axis.GetLength() < 1e-9) axis = XYZ.BasisZ;
                    Line rotLine = Line.CreateUnbound(origin, axis.Normalize());
                    double angleRad = angleDeg * (Math.PI / 180.0);
                    using (Transaction tx = new Transaction(doc, "MCP Rotate"))
                    { tx.Start(); ElementTransformUtils.RotateElements(doc, rotIds, rotLine, angleRad); tx.Commit(); }
                    return Ok(new { rotated = true, count = rotIds.Count, angle_degrees = angleDeg });
                }

                case "/delete_elements":
                {
                    if (doc == null) return JsonError("No document open.");
                    List<ElementId> delIds = ParseIdArray(b, "element_ids", "element_id");
                    if (delIds.Count == 0) return JsonError("Provide element_id or element_ids.");
                    int deleted;
                    // doc.Delete returns the ids of every element it removed, including elements
                    // deleted because they depended on the requested ones. count can therefore
                    // exceed the number of ids sent, and a null result counts as 0.
                    using (Transaction tx = new Transaction(doc, "MCP Delete"))
                    { tx.Start(); deleted = doc.Delete(delIds)?.Count ?? 0; tx.Commit(); }
                    return Ok(new { deleted = true, count = deleted });
                }

                // Resize an existing fabrication part by writing its dimension values in one
                // transaction, optionally optimize its lengths, and read the values back after
                // the commit so the report shows what Revit actually adopted.
                case "/modify_fabrication_part":
                {
                    if (doc == null) return JsonError("No document open.");
                    Autodesk.Revit.DB.FabricationPart modifyPart =
                        doc.GetElement(new ElementId(JLng(b, "part_id", 0))) as Autodesk.Revit.DB.FabricationPart;
                    if (modifyPart == null) return JsonError("FabricationPart not found.");
                    // The id is kept on its own so the part can be fetched afresh after Commit.
                    var modifyPartId = modifyPart.Id;
                    JObject dimsJ = b["dimensions"] as JObject;
                    string modifyAction = JStr(b, "action", "");
                    // The part's dimensions are indexed by name, case-insensitively, and the first
                    // of two with the same name is kept. If GetDimensions throws, the index stays
                    // partly or wholly empty, and every requested name then reports "dimension not
                    // found on part".
                    var modifyDimsByName = new Dictionary<string, FabricationDimensionDefinition>(StringComparer.OrdinalIgnoreCase);
                    try
                    {
                        foreach (FabricationDimensionDefinition own in modifyPart.GetDimensions())
                            if (own != null && !modifyDimsByName.ContainsKey(own.Name))
                                modifyDimsByName[own.Name] = own;
                    }
                    catch { }
                    var modifyRows = new List<JObject>();
                    // modifyPending keeps each dimension that was set successfully, with its JSON
                    // row and unit kind, so the row can be completed with the read-back value
                    // after Commit.
                    var modifyPending = new List<(JObject Row, string DimName, FabricationDimensionUnitType Unit)>();
                    FentaRel.Services.SplitTagFailureCollector fpTagFail = null;
                    using (Transaction tx = new Transaction(doc, "MCP Modify Fab Part"))
                    {
                        tx.Start();
                        if (dimsJ != null)
                        {
                            // Each entry in dimensions yields exactly one row. An unknown name, a
                            // value TryReadFabDimensionValue cannot read, or a SetDimensionValue
                            // failure each give an ok=false row with the reason, and processing
                            // moves on to the next entry.
                            foreach (var prop in dimsJ)
                            {
                                if (!modifyDimsByName.TryGetValue(prop.Key, out var dimDef))
                                {
                                    modifyRows.Add(new JObject { ["dim"] = prop.Key, ["ok"] = false,
                                        ["error"] = "dimension not found on part" });
                                    continue;
                                }
                                if (!TryReadFabDimensionValue(doc, dimDef, prop.Value, out double dimValue, out string dimError))
                                {
                                    modifyRows.Add(new JObject { ["dim"] = prop.Key, ["ok"] = false, ["error"] = dimError });
                                    continue;
                                }
                                try
                                {
                                    modifyPart.SetDimensionValue(dimDef, dimValue);
                                    var okRow = new JObject { ["dim"] = prop.Key, ["ok"] = true, ["requested"] = dimValue };
                                    modifyRows.Add(okRow);
                                    // If UnitType cannot be read, unitKind keeps the enum's
                                    // default value. The read-back formats a display string only
                                    // for the Length and Angle kinds.
                                    FabricationDimensionUnitType unitKind = default(FabricationDimensionUnitType);
                                    try { unitKind = dimDef.UnitType; } catch { }
                                    modifyPending.Add((okRow, dimDef.Name, unitKind));
                                }
                                catch (Exception ex)
                                {
                                    modifyRows.Add(new JObject { ["dim"] = prop.Key, ["ok"] = false, ["error"] = ex.Message });
                                }
                            }
                        }
                        // action "optimize", in any case, runs OptimizeLengths after the resizing.
                        // The split-tag collector is attached to this transaction and told which
                        // hosts exist before the split, so tags lost to the split can be reported
                        // afterwards.
                        if (modifyAction.Equals("optimize", StringComparison.OrdinalIgnoreCase))
                        {
                            fpTagFail = FentaRel.Services.SplitTagFailureCollector.Attach(tx);
                            fpTagFail.NoteHostsBeforeSplit(doc, new[] { modifyPart.Id });
                            try
                            {
                                FabricationPart.OptimizeLengths(doc, new HashSet<ElementId> { modifyPart.Id });
                            }
                            catch (Exception ex)
                            {
                                // A failed optimisation rolls back the whole transaction, resizing
                                // included, and returns at once without a readback.
                                tx.RollBack();
                                return JsonError("OptimizeLengths failed: " + ex.Message);
                            }
                        }
                        // A commit that does not end Committed means Revit rolled everything back.
                        // The route then reports an error instead of reading back unchanged
                        // values.
                        if (tx.Commit() != TransactionStatus.Committed)
                            return JsonError("Revit rolled the change back. The part was not resized.");
                    }
                    // Read back after the commit so the report is what Revit actually adopted.
                    FabricationPart modifyRead = doc.GetElement(modifyPartId) as FabricationPart;
                    var readDimsByName = new Dictionary<string, FabricationDimensionDefinition>(StringComparer.OrdinalIgnoreCase);
                    try
                    {
                        if (modifyRead != null)
                            foreach (FabricationDimensionDefinition own in modifyRead.GetDimensions())
                                if (own != null && !readDimsByName.ContainsKey(own.Name))
                                    readDimsByName[own.Name] = own;
                    }
                    catch { }
                    // For each dimension that was set, the row gets the value read from the part
                    // after the commit. matchesRequest is true when that value is within 1e-6 of
                    // the request: 0.5 requested and 0.5 read gives true, while 0.4167 read gives
                    // false. Length and Angle values also get a display string formatted with the
                    // document's units.
                    foreach (var pending in modifyPending)
                    {
                        try
                        {
                            if (modifyRead == null || !readDimsByName.TryGetValue(pending.DimName, out var rbDef))
                            {
                                pending.Row["readBackError"] = "dimension could not be read after commit";
                                continue;
                            }
                            double rbActual = modifyRead.GetDimensionValue(rbDef);
                            pending.Row["value"] = rbActual;
                            pending.Row["matchesRequest"] = Math.Abs(rbActual - (double)pending.Row["requested"]) <= 1e-06;
                            ForgeTypeId rbSpec =
                                pending.Unit == FabricationDimensionUnitType.Length ? SpecTypeId.Length
                                : pending.Unit == FabricationDimensionUnitType.Angle ? SpecTypeId.Angle
                                : null;
                            if (rbSpec != null) pending.Row["display"] = UnitFormatUtils.Format(doc.GetUnits(), rbSpec, rbActual, false);
                        }
                        catch (Exception ex) { pending.Row["readBackError"] = ex.Message; }
                    }
                    // success is true whenever the commit went through. Per-dimension failures
                    // show up only in the readback rows.
                    bool modifySucceeded = true;
                    var modifyReadback = modifyRows;
                    // Deleted tags are resolved only when the optimize step attached the
                    // collector. Otherwise the tag and id lists are empty and split_tag_info is an
                    // empty string.
                    IList<ElementId> modifyTagResults = fpTagFail?.ResolveTagIds(doc) ?? new List<ElementId>();
                    return Ok(new {
                        success = modifySucceeded,
                        readback = modifyReadback,
                        tags_deleted = modifyTagResults.Select(i => i.Value).ToList(),
                        failing_ids = fpTagFail != null ? fpTagFail.FailingIds.ToList() : new List<long>(),
                        additional_ids = fpTagFail != null ? fpTagFail.AdditionalIds.ToList() : new List<long>(),
                        split_tag_info = fpTagFail == null ? "" : FentaRel.Services.SplitTagFailureCollector.Describe(modifyTagResults.Count, fpTagFail.WarningsRemoved)
                    });
                }

                case "/create_text_note":
                {
                    if (doc == null) return JsonError("No document open.");
                    View noteView = doc.GetElement(new ElementId(JLng(b, "view_id", 0))) as View;
                    if (noteView == null) return JsonError("View not found.");
                    string noteText = JStr(b, "text", "");
                    if (string.IsNullOrEmpty(noteText)) return JsonError("Provide text.");
                    XYZ noteOrigin = new XYZ(JDbl(b, "x", 0), JDbl(b, "y", 0), JDbl(b, "z", 0));
                    long noteTypeId = JLng(b, "type_id", 0);
                    // type_id selects a TextNoteType; without it, the first TextNoteType in the
                    // document is used. An id that names something else gives null and an error
                    // rather than the fallback.
                    TextNoteType noteType = noteTypeId != 0
                        ? doc.GetElement(new ElementId(noteTypeId)) as TextNoteType
                        : new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().FirstOrDefault();
                    if (noteType == null) return JsonError("No TextNoteType available.");
                    TextNote note;
                    using (Transaction tx = new Transaction(doc, "MCP Text Note"))
                    { tx.Start(); note = TextNote.Create(doc, noteView.Id, noteOrigin, noteText, noteType.Id); tx.Commit(); }
                    return Ok(new { text_note_id = note.Id.Value });
                }

                case "/create_schedule":
                {
                    if (doc == null) return JsonError("No document open.");
                    string catName = JStr(b, "category", "Pipes");
                    // CategoryMap turns the category text into a BuiltInCategory, with "Pipes" as
                    // the fallback text. A null result means the name is not known.
                    BuiltInCategory? bic = CategoryMap(catName);
                    if (bic == null) return JsonError($"Unknown category '{catName}'.");
                    string schedName = JStr(b, "name", "");
                    JArray fieldsJa = b["fields"] as JArray;
                    ViewSchedule viewSchedule;
                    using (Transaction tx = new Transaction(doc, "MCP Schedule"))
                    {
                        tx.Start();
                        viewSchedule = ViewSchedule.CreateSchedule(doc, new ElementId(bic.Value));
                        // A schedule name Revit refuses is ignored. The response reads Name back,
                        // so the caller sees the name that was kept.
                        if (!string.IsNullOrEmpty(schedName))
                            try { viewSchedule.Name = schedName; } catch { }
                        if (fieldsJa != null && fieldsJa.Count > 0)
                        {
                            ScheduleDefinition def = viewSchedule.Definition;
                            // Requested fields are matched against the display names GetName
                            // returns, exactly and case-sensitively. They are added in the order
                            // listed. Names with no match, and fields AddField refuses, are
                            // skipped without notice.
                            IList<SchedulableField> schedulableFields = def.GetSchedulableFields();
                            foreach (var fTok in fieldsJa)
                            {
                                string pname = fTok.ToString();
                                SchedulableField match = schedulableFields.FirstOrDefault(f =>
                                {
                                    try { return f.GetName(doc) == pname; } catch { return false; }
                                });
                                if (match != null)
                                    try { def.AddField(match); } catch { }
                            }
                        }
                        tx.Commit();
                    }
                    return Ok(new { schedule_id = viewSchedule.Id.Value, name = viewSchedule.Name });
                }

                case "/create_directshape_from_json":
                {
                    if (doc == null) return JsonError("No document open.");
                    string jsonFilePath = JStr(b, "file_path", "");
                    string sharedParamsPath = JStr(b, "shared_params_path", "");
                    string sharedParamsTxt = JStr(b, "shared_params_txt", "");
                    // A target_element_id of 0 means no host was given.
                    long targetElementId = JLng(b, "target_element_id", 0);
                    JObject manifestObj;
                    JObject manifestInline = b["manifest"] as JObject;
                    string stagedSharedParamsPath = null;
                    // An inline manifest object takes priority over file_path, and with neither
                    // the route fails. A file whose text does not parse as a JSON object returns
                    // the parse error.
                    if (manifestInline != null)
                    {
                        manifestObj = manifestInline;
                    }
                    else if (!string.IsNullOrEmpty(jsonFilePath))
                    {
                        if (!File.Exists(jsonFilePath)) return JsonError($"File not found: {jsonFilePath}");
                        try { manifestObj = JObject.Parse(File.ReadAllText(jsonFilePath)); }
                        catch (Exception ex) { return JsonError($"Failed to parse JSON: {ex.Message}"); }
                    }
                    else
                    {
                        return JsonError("Either 'manifest' (inline) or 'file_path' is required.");
                    }
                    // Shared parameters come from shared_params_path. When only raw text is sent,
                    // it is written to a uniquely named temp file, which is deleted after the
                    // transaction.
                    if (string.IsNullOrEmpty(sharedParamsPath) && !string.IsNullOrEmpty(sharedParamsTxt))
                    {
                        try
                        {
                            string tempDir = Path.GetTempPath();
                            string fileName = "FentaRel_SharedParams_" + Guid.NewGuid().ToString("N") + ".txt";
                            stagedSharedParamsPath = Path.Combine(tempDir, fileName);
                            File.WriteAllText(stagedSharedParamsPath, sharedParamsTxt);
                            sharedParamsPath = stagedSharedParamsPath;
                        }
                        catch (Exception ex)
                        {
                            return JsonError($"Could not stage shared-params txt: {ex.Message}");
                        }
                    }
                    // The manifest must hold a non-empty objects array.
                    JArray objects = manifestObj["objects"] as JArray;
                    if (objects == null || objects.Count == 0)
                        return JsonError("No 'objects' array in JSON.");
                    // Each object's category, defaulting to GenericModel, is mapped to a
                    // BuiltInCategory, with OST_GenericModel used when the map returns null. The
                    // resulting set tells BindSharedParameters which categories to bind to.
                    var usedCategories = new HashSet<BuiltInCategory>();
                    foreach (JToken obj in objects)
                    {
                        string cat = obj["category"]?.ToString() ?? "GenericModel";
                        usedCategories.Add(DirectShapeCategoryMap(cat) ?? BuiltInCategory.OST_GenericModel);
                    }
                    var createdIds = new List<long>();
                    var warnings = new List<string>();
                    var boundSharedParamNames = new List<string>();
                    Element hostTarget = null;
                    // An explicit target_element_id is used as host when it exists; a missing one
                    // only adds a warning. Without a host, the current selection is tried through
                    // FindHangableSelection, but only when some object has kind "Hanger" in any
                    // case.
                    if (targetElementId != 0)
                    {
                        hostTarget = doc.GetElement(new ElementId(targetElementId));
                        if (hostTarget == null)
                            warnings.Add($"target_element_id {targetElementId} not found.");
                    }
                    if (hostTarget == null)
                    {
                        bool anyHanger = false;
                        foreach (JToken objTok in objects)
                        {
                            if (string.Equals(objTok["kind"]?.ToString(), "Hanger", StringComparison.OrdinalIgnoreCase)) { anyHanger = true; break; }
                        }
                        if (anyHanger)
                        {
                            hostTarget = FindHangableSelection(uiApp, doc);
                            if (hostTarget == null)
                                warnings.Add("Hanger object(s) with no target_element_id and nothing hangable selected — placing at manifest origin.");
                        }
                    }
                    using (Transaction tx = new Transaction(doc, "MCP DirectShape Import"))
                    {
                        tx.Start();
                        // Register the hanger parameters before binding any shared parameters.
                        EnsureFentaRelHangerParams(uiApp.Application, doc, warnings);
                        // Binding happens only when the path is non-empty and the file exists. The
                        // returned names are reported as shared_params.
                        if (!string.IsNullOrEmpty(sharedParamsPath) && File.Exists(sharedParamsPath))
                            boundSharedParamNames = BindSharedParameters(uiApp.Application, doc, sharedParamsPath, usedCategories, warnings);
                        foreach (JToken objTok in objects)
                        {
                            JObject objSpec = objTok as JObject;
                            if (objSpec == null) continue;
                            try
                            {
                                List<double[]> anchorsList;
                                // A hanger with a host gets one placement per anchor from
                                // ComputeHangerAnchors. Every other object gets a single null
                                // anchor and is built from its spec as written.
                                if (hostTarget != null && string.Equals(objSpec["kind"]?.ToString(), "Hanger", StringComparison.OrdinalIgnoreCase))
                                {
                                    anchorsList = ComputeHangerAnchors(hostTarget, objSpec, warnings);
                                }
                                else
                                {
                                    anchorsList = new List<double[]> { null };
                                }
                                foreach (double[] anchor in anchorsList)
                                {
                                    JObject effectiveSpec = objSpec;
                                    if (anchor != null)
                                    {
                                        // The spec is deep-cloned for each anchor, so placing one
                                        // copy does not change the spec used for the next. An
                                        // anchor supplies at least three values; values 3 to 5 are
                                        // optional and read as 0 when the array is shorter.
                                        effectiveSpec = (JObject)objSpec.DeepClone();
                                        ApplyHangerPlacementAtAnchor(effectiveSpec, anchor[0], anchor[1], anchor[2],
                                            anchor.Length > 3 ? anchor[3] : 0, anchor.Length > 4 ? anchor[4] : 0, anchor.Length > 5 ? anchor[5] : 0, warnings);
                                    }
                                    // A null DirectShape is skipped with nothing recorded. For a
                                    // built shape, each customParams entry with a name and a value
                                    // is written, then the add-in's own parameters and metadata.
                                    DirectShape ds = BuildDirectShape(doc, effectiveSpec, warnings);
                                    if (ds != null)
                                    {
                                        createdIds.Add(ds.Id.Value);
                                        JArray cparams = effectiveSpec["customParams"] as JArray;
                                        if (cparams != null)
                                        {
                                            foreach (JToken cp in cparams)
                                            {
                                                JObject cpObj = cp as JObject;
                                                if (cpObj == null) continue;
                                                string pName = cpObj["name"]?.ToString();
                                                string pType = cpObj["type"]?.ToString();
                                                JToken pValue = cpObj["value"];
                                                if (!string.IsNullOrEmpty(pName) && pValue != null)
                                                    SetDirectShapeParam(ds, pName, pValue, pType, warnings);
                                            }
                                        }
                                        PopulateFentaRelParams(ds, effectiveSpec, hostTarget, warnings);
                                        WriteShapeForgeMeta(ds, effectiveSpec, hostTarget, warnings);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // An exception for one object becomes a warning that names it, and
                                // the loop moves on. The transaction still commits every object
                                // that succeeded.
                                warnings.Add($"Object '{objSpec["name"]}': {ex.Message}");
                            }
                        }
                        tx.Commit();
                    }
                    // Only the temp file this route staged is deleted, and a failed delete is
                    // ignored.
                    if (!string.IsNullOrEmpty(stagedSharedParamsPath))
                    {
                        try { File.Delete(stagedSharedParamsPath); } catch { }
                    }
                    TryArchiveHangerLibrary(manifestObj, warnings);
                    // For a hosted run, the hanger specs are stored in the shared ShapeForge
                    // dictionaries keyed by the host's UniqueId, with a map from the host's
                    // numeric id to that UniqueId. The id list is replaced with createdIds, which
                    // holds every element made in this call, hangers or not.
                    if (hostTarget != null)
                    {
                        var handoffObjs = new List<JObject>();
                        foreach (JToken objTok in objects)
                        {
                            JObject o = objTok as JObject;
                            if (o == null) continue;
                            if (string.Equals(o["kind"]?.ToString(), "Hanger", StringComparison.OrdinalIgnoreCase))
                                handoffObjs.Add(o);
                        }
                        if (handoffObjs.Count > 0)
                        {
                            PrepareHangerMeshes(handoffObjs);
                            string hUid = hostTarget.UniqueId;
                            ShapeForgeManifestByParent[hUid] = handoffObjs;
                            ShapeForgeParentIdToUid[hostTarget.Id.Value] = hUid;
                            var idBucket = ShapeForgeHangerIdsByParent.GetOrAdd(hUid, _ => new List<long>());
                            // GetOrAdd hands the same list instance to every caller for this
                            // UniqueId, so the list is locked while it is cleared and refilled.
                            lock (idBucket) { idBucket.Clear(); idBucket.AddRange(createdIds); }
                        }
                    }
                    // object_count is the number of manifest objects. It can differ from the
                    // length of element_ids when hangers fan out to several anchors or objects
                    // fail.
                    return Ok(new
                    {
                        success = true,
                        project_name = manifestObj["project"]?["name"]?.ToString() ?? "",
                        object_count = objects.Count,
                        element_ids = createdIds,
                        shared_params = boundSharedParamNames,
                        warnings = warnings
                    });
                }

                case "/rehang":
                {
                    if (doc == null) return JsonError("No document open.");
                    long rehangTargetId = JLng(b, "target_element_id", 0);
                    // A target id is required. RehangForTarget does its work in one transaction,
                    // and the response identifies the host by UniqueId.
                    if (rehangTargetId == 0) return JsonError("target_element_id required.");
                    Element rehangTarget = doc.GetElement(new ElementId(rehangTargetId));
                    if (rehangTarget == null) return JsonError($"Element {rehangTargetId} not found.");
                    var rehangWarnings = new List<string>();
                    List<long> rehangedIds;
                    using (Transaction tx = new Transaction(doc, "ShapeForge Rehang"))
                    {
                        tx.Start();
                        rehangedIds = RehangForTarget(uiApp.Application, doc, rehangTarget, rehangWarnings);
                        tx.Commit();
                    }
                    return Ok(new { success = true, parent_uid = rehangTarget.UniqueId, element_ids = rehangedIds, warnings = rehangWarnings });
                }

                case "/parts_mapper/convert":
                {
                    if (doc == null) return JsonError("No document open.");
                    JArray mapperMappingsJa = b["mappings"] as JArray;
                    if (mapperMappingsJa == null || mapperMappingsJa.Count == 0)
                        return JsonError("Body must include a non-empty 'mappings' array.");
                    var mapperMappingList = new List<FentaRel.Models.PartMapping>();
                    // Entries that are not objects are skipped. Missing fields fall back to empty
                    // strings, 0 for service_id, -1 for workset_id and false for use_full_engine.
                    // Json.NET's explicit casts throw on tokens of the wrong kind. ReadWireButton
                    // then fills the button fields from the same object.
                    foreach (JObject o in mapperMappingsJa.OfType<JObject>())
                    {
                        var pmW = new FentaRel.Models.PartMapping
                        {
                            FamilyName        = (string)o["family_name"]         ?? "",
                            TypeName          = (string)o["type_name"]           ?? "",
                            ServiceId         = (int?)o["service_id"]            ?? 0,
                            ServiceName       = (string)o["service_name"]        ?? "",
                            ItemDescription   = (string)o["item_description"]    ?? "",
                            WorksetId         = (int?)o["workset_id"]            ?? -1,
                            WorksetName       = (string)o["workset_name"]        ?? "",
                            UseFullEngine     = (bool?)o["use_full_engine"]      ?? false,
                            TargetSpecName    = (string)o["target_spec_name"]    ?? "",
                        };
                        ReadWireButton(o, pmW);
                        mapperMappingList.Add(pmW);
                    }
                    HashSet<long> mapperElementIds = null;
                    JArray mapperIdsJa = b["element_ids"] as JArray;
                    // element_ids, when given, limits conversion to those ids, and unreadable
                    // entries are dropped. With no array, the overload without an id filter is
                    // used.
                    if (mapperIdsJa != null && mapperIdsJa.Count > 0)
                    {
                        mapperElementIds = new HashSet<long>();
                        foreach (JToken t in mapperIdsJa) { try { mapperElementIds.Add((long)t); } catch { } }
                    }
                    var mapperSvcJson = new FentaRel.Services.FabricationMapperService(doc);
                    var mapperSettingsJson = new FentaRel.Models.PipelineSettings
                    {
                        ActiveViewId = doc.ActiveView?.Id ?? ElementId.InvalidElementId,
                    };
                    var mapperResultJson = new FentaRel.Services.ConversionResult();
                    // Each mapping runs in its own transaction inside one group. A mapping that
                    // throws rolls back only its own work and is logged as an error against that
                    // mapping. Assimilate folds all committed transactions into a single undo
                    // entry.
                    using (var mapperGroupJson = new TransactionGroup(doc, "MCP Parts Mapper — Convert"))
                    {
                        mapperGroupJson.Start();
                        int mIdx = 0;
                        foreach (var pm in mapperMappingList)
                        {
                            mIdx++;
                            // DoEvents pumps the Windows message queue between mappings, letting
                            // the Revit window repaint during long runs. A failure here is
                            // ignored.
                            try { System.Windows.Forms.Application.DoEvents(); } catch { }
                            using (var txm = new Transaction(doc, $"Parts Mapper {mIdx}/{mapperMappingList.Count}"))
                            {
                                txm.Start();
                                try
                                {
                                    var single = mapperElementIds != null
                                        ? mapperSvcJson.ConvertElements(new List<FentaRel.Models.PartMapping> { pm }, mapperSettingsJson, mapperElementIds)
                                        : mapperSvcJson.ConvertElements(new List<FentaRel.Models.PartMapping> { pm }, mapperSettingsJson);
                                    // MergeFrom runs only after a successful commit, so work that
                                    // was rolled back is never counted.
                                    txm.Commit();
                                    mapperResultJson.MergeFrom(single);
                                }
                                catch (Exception ex)
                                {
                                    if (txm.HasStarted() && !txm.HasEnded()) txm.RollBack();
                                    mapperResultJson.AddError(pm, ex.Message);
                                }
                            }
                        }
                        mapperGroupJson.Assimilate();
                    }
                    // success is true even when some mappings failed; those appear in
                    // mappings_with_errors and the summary.
                    return Ok(new
                    {
                        success = true,
                        total_converted      = mapperResultJson.TotalConverted,
                        mappings_total       = mapperMappingList.Count,
                        mappings_with_errors = mapperResultJson.MappingsWithErrors,
                        summary              = mapperResultJson.BuildSummary(),
                        log_path             = mapperResultJson.LogPath ?? "",
                    });
                }

                case "/parts_mapper/show_in_revit":
                {
                    if (doc == null) return JsonError("No document open.");
                    var mapperUiDocS = uiApp?.ActiveUIDocument;
                    if (mapperUiDocS == null) return JsonError("No active UI document.");
                    string mapperFamS = JStr(b, "family_name", "");
                    string mapperTypeS = JStr(b, "type_name", "");
                    if (string.IsNullOrEmpty(mapperFamS) && string.IsNullOrEmpty(mapperTypeS))
                        return JsonError("family_name or type_name required.");
                    var mapperSvcShow = new FentaRel.Services.FabricationMapperService(doc);
                    // 100 is passed as the third argument to FindElementsByFamilyType. The first
                    // match is selected and shown, and a failure of either UI call is ignored.
                    // match_ids lists at most 20 of the matches.
                    var mapperIdsShow = mapperSvcShow.FindElementsByFamilyType(mapperFamS, mapperTypeS, 100);
                    if (mapperIdsShow.Count == 0)
                        return JsonError($"No elements match {mapperFamS} / {mapperTypeS}.");
                    var mapperFirstShow = mapperIdsShow[0];
                    try { mapperUiDocS.Selection.SetElementIds(new List<ElementId> { mapperFirstShow }); } catch { }
                    try { mapperUiDocS.ShowElements(mapperFirstShow); } catch { }
                    return Ok(new
                    {
                        success      = true,
                        shown_id     = mapperFirstShow.Value,
                        match_count  = mapperIdsShow.Count,
                        match_ids    = mapperIdsShow.Take(20).Select(i => i.Value).ToList(),
                    });
                }

                case "/parts_mapper/save_mappings":
                {
                    // Replace the saved mapping config with the posted mappings (snake_case
                    // keys; an empty array clears it).
                    JArray saveMapperJa = b["mappings"] as JArray;
                    // No open document is needed. An empty array is valid and saves a config with
                    // no mappings. Entries are parsed the same way as in /parts_mapper/convert,
                    // and a parse failure happens before Save, so the file is left as it was.
                    if (saveMapperJa == null)
                        return JsonError("Body must include a 'mappings' array (may be empty to clear).");
                    try
                    {
                        var saveMapperCfg = new FentaRel.Models.MappingConfig();
                        foreach (JObject o in saveMapperJa.OfType<JObject>())
                        {
                            var pmW = new FentaRel.Models.PartMapping
                            {
                                FamilyName     = (string)o["family_name"]      ?? "",
                                TypeName       = (string)o["type_name"]        ?? "",
                                ServiceId      = (int?)o["service_id"]         ?? 0,
                                ServiceName    = (string)o["service_name"]     ?? "",
                                ItemDescription= (string)o["item_description"] ?? "",
                                WorksetId      = (int?)o["workset_id"]         ?? -1,
                                WorksetName    = (string)o["workset_name"]     ?? "",
                                UseFullEngine  = (bool?)o["use_full_engine"]   ?? false,
                                TargetSpecName = (string)o["target_spec_name"] ?? "",
                            };
                            ReadWireButton(o, pmW);
                            saveMapperCfg.Mappings.Add(pmW);
                        }
                        // The config is written to DefaultPath, replacing the mappings saved there
                        // before.
                        saveMapperCfg.Save(FentaRel.Models.MappingConfig.DefaultPath);
                        return Ok(new
                        {
                            success = true,
                            path = FentaRel.Models.MappingConfig.DefaultPath,
                            count = saveMapperCfg.Mappings.Count,
                        });
                    }
                    catch (Exception ex) { return JsonError("save_mappings failed: " + ex.Message); }
                }

                case "/system_converter/preflight":
                {
                    // Preflight one or more MEP systems. Each report is cached under a run id
                    // that the later convert call accepts.
                    if (doc == null) return JsonError("No document open.");
                    // Both snake_case and camelCase keys are accepted.
                    JArray convSystemIdsJa = (b["system_ids"] ?? b["systemIds"]) as JArray;
                    if (convSystemIdsJa == null || convSystemIdsJa.Count == 0)
                        return JsonError("Body must include a non-empty 'system_ids' array.");

                    // Mappings come from the saved Mapper config.
                    var convMappings = new List<FentaRel.Models.PartMapping>();
                    // A missing or unreadable saved config leaves the mapping list empty, and
                    // preflight still runs.
                    try
                    {
                        var loadedCfg = FentaRel.Models.MappingConfig.Load(FentaRel.Models.MappingConfig.DefaultPath);
                        if (loadedCfg?.Mappings != null) convMappings.AddRange(loadedCfg.Mappings);
                    }
                    catch { }

                    var convScopeResolver = new FentaRel.Services.SystemConversion.SystemScopeResolver(doc);
                    var convFabSvc = new FentaRel.Services.FabricationMapperService(doc);
                    var convPreflightSvc = new FentaRel.Services.SystemConversion.ConversionPreflightService(doc, convFabSvc);
                    var convReports = new List<object>();
                    var convFailures = new List<object>();
                    var seenSystemIds = new HashSet<long>();
                    foreach (JToken idToken in convSystemIdsJa)
                    {
                        // A token that does not convert to a long, or converts to 0, is recorded
                        // as a failure with element_id 0.
                        long sysIdVal = 0;
                        try { sysIdVal = (long)idToken; } catch { }
                        if (sysIdVal == 0)
                        {
                            convFailures.Add(new { element_id = 0L, error = $"Unparsable system id '{idToken}'." });
                            continue;
                        }
                        if (!seenSystemIds.Add(sysIdVal)) continue;  // duplicate id in one call
                        // The id must name an MEPSystem; any other element is recorded as a
                        // failure.
                        var sysElem = doc.GetElement(new ElementId(sysIdVal)) as Autodesk.Revit.DB.MEPSystem;
                        if (sysElem == null)
                        {
                            convFailures.Add(new { element_id = sysIdVal, error = "MEP System not found." });
                            continue;
                        }
                        try
                        {
                            // Each system is resolved to its scope, preflighted against the saved
                            // mappings with null as the third argument, and cached so its run id
                            // can be passed to /system_converter/convert. A throw for one system
                            // is recorded, and the remaining systems still run.
                            var scope = convScopeResolver.Resolve(sysElem.Id);
                            var report = convPreflightSvc.Run(scope, convMappings, null);
                            CacheSystemConverterRun(report);
                            convReports.Add(ShapePreflightReport(report));
                        }
                        catch (Exception ex)
                        {
                            convFailures.Add(new { element_id = sysIdVal, error = ex.Message });
                        }
                    }
                    return Ok(new { converted = convReports.Count, reports = convReports, failed = convFailures });
                }

                case "/system_converter/convert":
                {
                    // Convert runs previously returned by preflight. A run is consumed once it
                    // converts; re-run preflight for another attempt.
                    if (doc == null) return JsonError("No document open.");
                    var convRunIds = new List<Guid>();
                    // Run ids are accepted as an array or as a single value, under four key
                    // spellings checked in order. Array entries that are not GUIDs are dropped.
                    JToken convRunIdToken = b["run_ids"] ?? b["runIds"] ?? b["run_id"] ?? b["runId"];
                    JArray convRunIdsJa = convRunIdToken as JArray;
                    if (convRunIdsJa != null)
                    {
                        foreach (JToken t in convRunIdsJa)
                            if (Guid.TryParse(t?.ToString() ?? "", out Guid g)) convRunIds.Add(g);
                    }
                    else if (convRunIdToken != null && Guid.TryParse(convRunIdToken.ToString(), out Guid single))
                        convRunIds.Add(single);
                    if (convRunIds.Count == 0)
                        return JsonError("Body must include 'run_id' (or 'run_ids') from /system_converter/preflight.");

                    // Excluded ids apply to every run in this call. Unreadable entries are
                    // ignored.
                    var convExcludeIds = new HashSet<long>();
                    JArray convExcludeJa = (b["exclude_element_ids"] ?? b["excludeElementIds"]) as JArray;
                    if (convExcludeJa != null)
                        foreach (JToken t in convExcludeJa)
                            try { convExcludeIds.Add((long)t); } catch { }

                    // stitch and validate default to true. A token that is not a boolean makes the
                    // cast throw.
                    bool convStitch = (bool?)b["stitch"] ?? true;
                    bool convValidate = (bool?)b["validate"] ?? true;
                    // Record the model's active view for the run.
                    long convActiveViewId = 0;
                    try { convActiveViewId = doc.ActiveView?.Id.Value ?? 0; } catch { }

                    // Load the current saved mappings to check against each run's preflight baseline.
                    FentaRel.Models.MappingConfig savedConfig;
                    // A failed load falls back to an empty config, so the hash comparison below
                    // still runs, against an empty mapping list.
                    try
                    {
                        savedConfig = FentaRel.Models.MappingConfig.Load(FentaRel.Models.MappingConfig.DefaultPath);
                    }
                    catch { savedConfig = new FentaRel.Models.MappingConfig(); }
                    var convSvc = new FentaRel.Services.SystemConversion.FullSystemConverterService(doc);
                    var convRunResults = new List<object>();
                    var convRunFailures = new List<object>();
                    foreach (var runId in convRunIds)
                    {
                        // SystemConverterRuns holds the reports cached by preflight. A run id not
                        // found there, whether never issued or already used, fails without
                        // stopping the other runs.
                        if (!SystemConverterRuns.TryGetValue(runId, out var report))
                        {
                            convRunFailures.Add(new { run_id = runId, error = "Unknown or expired run_id; re-run /system_converter/preflight." });
                            continue;
                        }
                        try
                        {
                            var opts = new FentaRel.Services.SystemConversion.FullSystemConvertOptions
                            {
                                Stitch = convStitch,
                                ValidateParts = convValidate,
                                ExcludeIds = convExcludeIds,
                                ActiveViewId = convActiveViewId
                            };
                            var result = convSvc.Convert(report, opts);
                            // Warn when the saved mappings changed since the preflight.
                            if (result != null && !string.IsNullOrEmpty(report.MappingSetHash))
                            {
                                // The hash stored with the preflight report is compared,
                                // case-insensitively, with the hash of the current saved mappings.
                                // A difference adds a warning finding to the result, while the
                                // conversion itself has already used the preflighted mappings. If
                                // the current hash cannot be computed, no warning is added.
                                string current = null;
                                try { current = Commands.FentaRelHubCommand.SystemConverterCurrentMappingHash(report, savedConfig?.Mappings); } catch { }
                                if (current != null && !string.Equals(current, report.MappingSetHash, StringComparison.OrdinalIgnoreCase))
                                    result.Findings.Add(new FentaRel.Services.SystemConversion.ConversionFinding
                                    {
                                        Phase = "Convert",
                                        ElementId = 0,
                                        Code = FentaRel.Services.SystemConversion.FindingCode.MappingsChangedSincePreflight,
                                        Severity = FentaRel.Services.SystemConversion.FindingSeverity.Warn,
                                        Message = "Saved mappings changed since preflight; this run used the preflighted mapping set. Re-run preflight to pick them up.",
                                        FixHint = "Re-run preflight so the current saved mappings (and their probe checks) drive the conversion."
                                    });
                            }
                            // The run is removed only after Convert returns. If Convert throws,
                            // the run stays cached and the same run id can be tried again.
                            SystemConverterRuns.TryRemove(runId, out _);  // one-shot contract
                            convRunResults.Add(ShapeFullSystemConvertResult(result));
                        }
                        catch (Exception ex)
                        {
                            convRunFailures.Add(new { run_id = runId, error = ex.Message });
                        }
                    }
                    return Ok(new { ran = convRunResults.Count, results = convRunResults, failed = convRunFailures });
                }

                case "/export_itm_mesh":
                {
                    // Extract a part's tessellated geometry in the Revit frame plus its connector
                    // data, and write the mesh handoff into destFolder.
                    if (doc == null) return JsonError("No document open.");
                    // elementId and element_id are both accepted, elementId first, and 0 from
                    // either counts as absent.
                    long eimElementId = JLng(b, "elementId", 0);
                    if (eimElementId == 0) eimElementId = JLng(b, "element_id", 0);
                    if (eimElementId == 0) return JsonError("export_itm_mesh: 'elementId' is required.");
                    Element eimElem = doc.GetElement(new ElementId(eimElementId));
                    if (eimElem == null) return JsonError($"export_itm_mesh: element {eimElementId} not found.");
                    // Only FamilyInstances are exported, because the symbol, MEPModel and
                    // connectors used below come from FamilyInstance.
                    if (!(eimElem is FamilyInstance eimFamInst))
                        return JsonError($"export_itm_mesh: element {eimElementId} is a {eimElem.GetType().Name}, not a FamilyInstance.");

                    // detail: "fine" | "medium" | "coarse", or a positive numeric multiplier.
                    double eimMultiplier = 0.85;
                    string eimDetail = JStr(b, "detail", "").Trim().ToLowerInvariant();
                    if (eimDetail == "coarse") eimMultiplier = 0.15;
                    else if (eimDetail == "medium" || eimDetail == "med") eimMultiplier = 0.4;
                    else if (eimDetail == "fine") eimMultiplier = 0.85;
                    else if (!string.IsNullOrEmpty(eimDetail) && double.TryParse(eimDetail, NumberStyles.Float, CultureInfo.InvariantCulture, out double eimNumeric) && eimNumeric > 0)
                        eimMultiplier = eimNumeric;

                    // A null result means no geometry could be read. A mesh with zero triangles
                    // means every solid was dropped. Both are errors, and the second lists the
                    // dropped solids.
                    FentaRel.Services.GltfExporter.RevitFrameMesh eimRevitFrame =
                        FentaRel.Services.GltfExporter.ExtractElementMeshRevitFrame(eimFamInst, eimMultiplier);
                    if (eimRevitFrame == null)
                        return JsonError($"export_itm_mesh: element {eimElementId} has no extractable geometry (get_Geometry returned nothing / threw).");
                    if (eimRevitFrame.TriangleCount == 0)
                        return JsonError($"export_itm_mesh: element {eimElementId} yielded 0 model triangles after clearance filtering. " +
                            $"Dropped: {string.Join(" | ", eimRevitFrame.DroppedSolids)}");

                    // Part identity. The handoff key comes from the instance Mark, then the
                    // caller's "mark", then the element id.
                    string eimPartName = "";
                    try { eimPartName = eimElem.Name ?? ""; } catch { }
                    string eimPartMark = "";
                    try { eimPartMark = eimElem.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? ""; } catch { }
                    if (string.IsNullOrEmpty(eimPartMark)) eimPartMark = JStr(b, "mark", "");
                    string eimFamilyName = "";
                    string eimTypeName = "";
                    try { eimFamilyName = eimFamInst.Symbol?.FamilyName ?? ""; } catch { }
                    try { eimTypeName = eimFamInst.Symbol?.Name ?? ""; } catch { }
                    string eimCategory = "";
                    try { eimCategory = eimElem.Category?.Name ?? ""; } catch { }

                    // The key is the instance Mark if set, else the body's mark, else the element
                    // id. A Mark of "P-12" gives the key P-12. An instance mark of only spaces is
                    // not empty, so it blocks the body mark and then falls through to the element
                    // id. The key also names the default folder when destFolder is blank.
                    string eimPartTag = string.IsNullOrWhiteSpace(eimPartMark) ? eimElementId.ToString() : eimPartMark;
                    string eimDestFolder = JStr(b, "destFolder", "");
                    if (string.IsNullOrWhiteSpace(eimDestFolder))
                        eimDestFolder = FentaRel.Services.ItmMeshHandoff.DefaultDestFolder(eimPartTag);

                    var eimMeta = new FentaRel.Services.ItmMeshHandoff.ElementMeta
                    {
                        Name = eimPartName,
                        Mark = eimPartMark,
                        FamilyName = eimFamilyName,
                        TypeName = eimTypeName,
                        Category = eimCategory,
                        SourceElementId = eimElem.Id.Value,
                        HandoffKey = eimPartTag,
                    };

                    // Type-level descriptors from the family symbol.
                    try
                    {
                        FamilySymbol eimSym = eimFamInst.Symbol;
                        if (eimSym != null)
                        {
                            var eimSpecs = new Dictionary<string, string>();
                            // EimSpec reads one type parameter as display text, trying
                            // AsValueString and then AsString. It stores the text under the given
                            // key only when non-empty, and any failure skips that key. Specs stays
                            // unset when nothing was found.
                            void EimSpec(string eimKey, BuiltInParameter eimBip)
                            {
                                try
                                {
                                    Parameter eimP = eimSym.get_Parameter(eimBip);
                                    if (eimP != null && eimP.HasValue)
                                    {
                                        string eimSv = eimP.AsValueString() ?? eimP.AsString();
                                        if (!string.IsNullOrEmpty(eimSv)) eimSpecs[eimKey] = eimSv;
                                    }
                                }
                                catch { }
                            }
                            EimSpec("manufacturer", BuiltInParameter.ALL_MODEL_MANUFACTURER);
                            EimSpec("model", BuiltInParameter.ALL_MODEL_MODEL);
                            EimSpec("description", BuiltInParameter.ALL_MODEL_DESCRIPTION);
                            EimSpec("typeMark", BuiltInParameter.ALL_MODEL_TYPE_MARK);
                            EimSpec("typeComments", BuiltInParameter.ALL_MODEL_TYPE_COMMENTS);
                            EimSpec("url", BuiltInParameter.ALL_MODEL_URL);
                            if (eimSpecs.Count > 0) eimMeta.Specs = eimSpecs;
                        }
                    }
                    catch { }

                    // Per-connector geometry in the Revit frame: origin, normal, shape and size,
                    // flow direction and system type.
                    try
                    {
                        // Only MEP families have a ConnectorManager. Without one, Connectors stays
                        // unset rather than becoming an empty list.
                        ConnectorManager eimConnMgr = eimFamInst.MEPModel?.ConnectorManager;
                        if (eimConnMgr != null)
                        {
                            eimMeta.Connectors = new List<FentaRel.Services.ItmMeshHandoff.ConnectorDef>();
                            foreach (Connector eimConn in eimConnMgr.Connectors)
                            {
                                try
                                {
                                    // Reference connectors are not ports.
                                    if (eimConn.ConnectorType == ConnectorType.Reference) continue;

                                    // Domain loses its "Domain" prefix, so DomainPiping becomes
                                    // "Piping". Origins and sizes are in feet, and the direction
                                    // is the Z axis of the connector's coordinate system. Each
                                    // property group is read in its own try, so a connector
                                    // missing one value is still written with the rest. A throw
                                    // outside those inner tries drops the connector.
                                    var eimDef = new FentaRel.Services.ItmMeshHandoff.ConnectorDef
                                    {
                                        Index = eimConn.Id,
                                        Type = eimConn.ConnectorType.ToString(),
                                        Domain = eimConn.Domain.ToString().Replace("Domain", ""),
                                    };
                                    XYZ eimOrigin = eimConn.Origin;
                                    eimDef.Ox = eimOrigin.X;
                                    eimDef.Oy = eimOrigin.Y;
                                    eimDef.Oz = eimOrigin.Z;
                                    try
                                    {
                                        XYZ eimN = eimConn.CoordinateSystem.BasisZ;
                                        eimDef.Dx = eimN.X; eimDef.Dy = eimN.Y; eimDef.Dz = eimN.Z;
                                    }
                                    catch { }
                                    try
                                    {
                                        if (eimConn.Shape == ConnectorProfileType.Round)
                                        {
                                            eimDef.Shape = "Round";
                                            eimDef.RadiusFt = eimConn.Radius;
                                        }
                                        else if (eimConn.Shape == ConnectorProfileType.Rectangular)
                                        {
                                            eimDef.Shape = "Rectangular";
                                            eimDef.WidthFt = eimConn.Width;
                                            eimDef.HeightFt = eimConn.Height;
                                        }
                                        else if (eimConn.Shape == ConnectorProfileType.Oval)
                                        {
                                            eimDef.Shape = "Oval";
                                            eimDef.WidthFt = eimConn.Width;
                                            eimDef.HeightFt = eimConn.Height;
                                        }
                                        else eimDef.Shape = eimConn.Shape.ToString();
                                    }
                                    catch { }
                                    try { eimDef.Flow = eimConn.Direction.ToString(); } catch { }
                                    try
                                    {
                                        // SystemType is set only for piping and HVAC connectors.
                                        // Connectors in other domains leave it unset.
                                        if (eimConn.Domain == Domain.DomainPiping) eimDef.SystemType = eimConn.PipeSystemType.ToString();
                                        else if (eimConn.Domain == Domain.DomainHvac) eimDef.SystemType = eimConn.DuctSystemType.ToString();
                                    }
                                    catch { }
                                    eimMeta.Connectors.Add(eimDef);
                                }
                                catch { }
                            }
                        }
                    }
                    catch { }

                    try
                    {
                        // Write produces the mesh file and the JSON handoff. The counts and inch
                        // bounding box in the response come from its result, and a write failure
                        // is returned as an error.
                        var eimHandoff = FentaRel.Services.ItmMeshHandoff.Write(eimRevitFrame, eimMeta, eimDestFolder);
                        return Ok(new
                        {
                            success = true,
                            ffmesh_path = eimHandoff.FfmeshPath,
                            handoff_path = eimHandoff.JsonPath,
                            vertices = eimHandoff.VertexCount,
                            triangles = eimHandoff.TriangleCount,
                            connectors = eimHandoff.ConnectorCount,
                            detail_multiplier = eimMultiplier,
                            bbox_inches = new { x = eimHandoff.BboxInchesX, y = eimHandoff.BboxInchesY, z = eimHandoff.BboxInchesZ },
                            dropped_solids = eimHandoff.DroppedSolids,
                            element_id = eimElem.Id.Value,
                            name = eimPartName,
                            mark = eimPartMark,
                            family_name = eimFamilyName,
                            type_name = eimTypeName,
                            category = eimCategory,
                        });
                    }
                    catch (Exception ex)
                    {
                        return JsonError("export_itm_mesh: write failed: " + ex.Message);
                    }
                }

                // Any path not matched above returns an error that names the path.
                default:
                    return JsonError("Unknown POST endpoint: " + path);
            }
        }
    }
}
