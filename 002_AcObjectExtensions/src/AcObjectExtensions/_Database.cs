/*
 * Extends the Teigha drawing Database with helpers used inside a running BricsCAD session. They
 * look up and create symbol table records, collect the ids of every entity and attribute across
 * all block table records, import blocks, symbols and plot settings from other DWG files, purge
 * unused records, and detach xrefs, raster images and PDF/DWF/DGN underlays. Most methods work
 * through the caller's Transaction, so their changes commit or roll back with it; a few start
 * their own transaction or open objects with ObjectId.Open. The name-to-table switch in
 * dtGetTableRecord backs the block, layer and text style getters. dtGetAllObjectIds builds on
 * dtGetAllBlockTableRecordsAndLayouts and feeds the removal, detach and merge methods. Overloads
 * that take a file name read it into a side database and pass it to the database-to-database
 * overloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Teigha.Runtime;
using Teigha.Colors;
using Teigha.Geometry;
using Teigha.DatabaseServices;
using Teigha.GraphicsInterface;
using Bricscad.ApplicationServices;
using Bricscad.EditorInput;
using BcAppExtensions;

namespace AcObjectExtensions
{
    /// <summary>
    /// Erweiterungen der Klasse <b>Database</b> 
    /// </summary>
    internal static class _Database
    {

        #region Löschen

        /// <summary>
        /// Löschen nicht verwendeter PDF-Definitions. 
        /// </summary>
        /// <param name="_db"></param>
        public static void dtRemoveNotReferecedPDFs(this Teigha.DatabaseServices.Database _db, Teigha.DatabaseServices.Transaction _tr)
        {
            // Finds PDF underlay definitions that no PdfReference points to, removes them from
            // their definition dictionary and erases them. The dictionary id is kept in a local so
            // that the read pass and the later delete pass reopen the same dictionary.
            ObjectId PdfDictId = ObjectId.Null;
            List<ObjectId> PdfDefIds = new List<ObjectId>();

            // The named objects dictionary is opened for write because the PDF definition
            // dictionary is created when it is absent. Calling this on a drawing that has never
            // held a PDF therefore leaves an empty PDF definition dictionary behind.
            using (DBDictionary dict = _tr.GetObject(_db.NamedObjectsDictionaryId, OpenMode.ForWrite) as DBDictionary)
            {
                // GetDictionaryKey returns the key under which PdfDefinition objects are filed in
                // the named objects dictionary, so the code does not hard-code that key.
                string key = UnderlayDefinition.GetDictionaryKey(typeof(PdfDefinition));
                if (!dict.Contains(key))
                {
                    // Create the PDF definition dictionary: It doesn't currently exist.
                    using (DBDictionary newDict = new DBDictionary())
                    {
                        dict.SetAt(key, newDict);
                        // AddNewlyCreatedDBObject hands the new dictionary to the transaction, so
                        // creating it is committed or undone together with the rest of the
                        // caller's work.
                        _tr.AddNewlyCreatedDBObject(newDict, true);
                    }
                }
                // GetAt runs after the create branch, so the id is valid whether the dictionary
                // already existed or was just made.
                PdfDictId = dict.GetAt(key);
            }
            using (DBDictionary dict = _tr.GetObject(PdfDictId, OpenMode.ForRead) as DBDictionary)
            {
                foreach (Teigha.DatabaseServices.DBDictionaryEntry entry in dict)
                {
                    // Every entry value is a definition id; the keys are not needed here because
                    // removal later works by id.
                    PdfDefIds.Add(entry.Value);
                }
            }
            // no pdf definitions in the drawing -> nothing to remove
            if (PdfDefIds.Count == 0) return;

            // dtGetAllObjectIds compares exact runtime types, so only objects whose type is
            // exactly PdfReference are returned, taken from model space, layouts and block
            // definitions alike.
            ObjectIdCollection ids = _db.dtGetAllObjectIds(_tr, new List<Type> { typeof(PdfReference) });
            foreach (ObjectId id in ids)
            {
                // The fourth argument opens references on locked layers as well; without it a
                // reference on a locked layer would fail to open and its definition could end up
                // erased.
                PdfReference obj = _tr.GetObject(id, OpenMode.ForRead, false, true) as PdfReference;
                try
                {
                    // A definition leaves the candidate list at the first reference that uses it.
                    // Example: definitions A, B and C with references to A, A and C leave only B,
                    // which is then erased.
                    if (PdfDefIds.Contains(obj.DefinitionId))
                    {
                        PdfDefIds.Remove(obj.DefinitionId);
                    }
                }
                finally { if (obj != null) obj.Dispose(); }
            }
            // Whatever is still in the list has no reference anywhere in the drawing; each one is
            // unhooked from the dictionary and then erased.
            foreach (ObjectId delId in PdfDefIds)
            {
                PdfDefinition obj = _tr.GetObject(delId, OpenMode.ForWrite) as PdfDefinition;
                try
                {
                    // The definition dictionary is reopened for write for each definition, so the
                    // loop works whether zero, one or many definitions remain.
                    DBDictionary dict = _tr.GetObject(PdfDictId, OpenMode.ForWrite) as DBDictionary;
                    // Removing by id detaches the entry whatever its key is; the entry has to go
                    // from the dictionary as well as the object being erased.
                    try { dict.Remove(delId); }
                    finally { if (dict != null) dict.Dispose(); }
                    // Erase(true) marks the definition as erased inside the caller's transaction,
                    // so aborting that transaction brings it back.
                    obj.Erase(true);
                }
                finally { if (obj != null) obj.Dispose(); }
            }
            return;
        }

        /// <summary>
        /// Löschen nicht verwendeter Rasterbilddefinitionen.
        /// </summary>
        /// <param name="_db"></param>
        public static void dtRemoveNotReferecedImages(this Teigha.DatabaseServices.Database _db, Teigha.DatabaseServices.Transaction _tr)
        {
            // Unlike the PDF variant, the image dictionary is only looked up, by a
            // case-insensitive key scan of the named objects dictionary, and is never created. A
            // drawing without it returns at once with nothing changed.
            ObjectId RasterImgDictId = _db.dtGetDBDictionary(_tr, "ACAD_IMAGE_DICT");  
            if (RasterImgDictId == ObjectId.Null) return;

            // Candidates start as every raster image definition; references found below strike
            // them off one by one.
            List<ObjectId> RasterImageDefIds = new List<ObjectId>();
            using (DBDictionary dict = _tr.GetObject(RasterImgDictId, OpenMode.ForRead) as DBDictionary)
            {
                foreach (Teigha.DatabaseServices.DBDictionaryEntry entry in dict)
                {
                    // Only the definition ids are kept; the dictionary keys are not needed because
                    // removal is by id.
                    RasterImageDefIds.Add(entry.Value);
                }
            }
            // no raster image definitions in the drawing -> nothing to remove
            if (RasterImageDefIds.Count == 0) return;

            // Only objects whose type is exactly RasterImage are collected, across all block table
            // records including layouts and block definitions.
            ObjectIdCollection ids = _db.dtGetAllObjectIds(_tr, new List<Type> { typeof(RasterImage) });
            foreach (ObjectId id in ids)
            {
                // Images on locked layers are opened too (fourth argument true), so their
                // definitions count as used.
                RasterImage obj = _tr.GetObject(id, OpenMode.ForRead, false, true) as RasterImage;
                try
                {
                    // Each image strikes its definition off once. Example: definitions D1 and D2
                    // with three images all using D1 leave D2 as the only one to delete.
                    if (RasterImageDefIds.Contains(obj.ImageDefId))
                    {
                        RasterImageDefIds.Remove(obj.ImageDefId);
                    }
                }
                finally { if (obj != null) obj.Dispose(); }
            }
            // Each remaining definition is first removed from the image dictionary, then erased,
            // all inside the caller's transaction.
            foreach (ObjectId delId in RasterImageDefIds)
            {
                RasterImageDef obj = _tr.GetObject(delId, OpenMode.ForWrite) as RasterImageDef;
                try
                {
                    DBDictionary dict = _tr.GetObject(RasterImgDictId, OpenMode.ForWrite) as DBDictionary;
                    try{dict.Remove(delId);}
                    finally { if (dict != null) dict.Dispose(); }
                    // Erasing after the dictionary removal leaves no dictionary entry pointing to
                    // an erased definition.
                    obj.Erase(true);
                }
                finally { if (obj != null) obj.Dispose(); }
            }
            return;
        }

        #endregion

        #region TableInfos

        /// <summary>
        /// Prüfen ob der Layer in der _LayerTable vorhanden ist.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_Name"></param>
        /// <param name="_ExactMatch">true exakte Suche wird durchgeführt/andernfalls ohne Beachtung der Groß- und Kleinschreibung</param>
        /// <returns></returns>
        internal static bool dtLayerExists(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _Name, bool _ExactMatch = true)
        {
            // Passes the layer table id to dtTableObjectExist; with the default exact match the
            // result comes from the table's own indexer.
            return dtTableObjectExist(_db, _tr, _db.LayerTableId, _Name, _ExactMatch);
        }

        /// <summary>
        /// Prüfen ob der Block in der _BlockTable vorhanden ist ("Exakter Match" wird durchgeführt).
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_Name"></param>
        /// <param name="_ExactMatch"></param>
        /// <returns></returns>
        internal static bool dtBlockExists(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _Name, bool _ExactMatch = true)
        {
            // Same lookup as dtLayerExists but on the block table, so names of anonymous and
            // layout blocks are found too if passed exactly.
            return dtTableObjectExist(_db, _tr, _db.BlockTableId, _Name, _ExactMatch);
        }

        /// <summary>
        /// - Prüfen ob der Linientyp in der _LineTypeTable vorhanden ist.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_Name"></param>
        /// <param name="_ExactMatch"></param>
        /// <returns></returns>
        internal static bool dtLineTypeExists(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _Name, bool _ExactMatch = true)
        {
            // Same lookup on the linetype table.
            return dtTableObjectExist(_db, _tr, _db.LinetypeTableId, _Name, _ExactMatch);
        }

        /// <summary>
        /// - Prüfen ob die Beschriftungsart in der _TextsytleTable vorhanden ist.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_Name"></param>
        /// <param name="_ExactMatch"></param>
        /// <returns></returns>
        internal static bool dtTextsytleExists(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _Name, bool _ExactMatch = true)
        {
            // Same lookup on the text style table.
            return dtTableObjectExist(_db, _tr, _db.TextStyleTableId, _Name, _ExactMatch);
        }

        /// <summary>
        /// - Prüfen ob ein Eintrag in der Symboltabelle vorhanden ist (exakt oder ohne Beachtung der Groß- und Kleinschreibung).
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_Name"></param>
        /// <param name="_ExactMatch"></param>
        /// <returns></returns>
        private static bool dtTableObjectExist(Teigha.DatabaseServices.Database _db, Transaction _tr, ObjectId _TableId, string _Name, bool _ExactMatch)
        {
            // The result starts as false, so a name the indexer rejects and a name absent from a
            // full scan both report false.
            bool exist = false;
            // Open the symbol table for read
            using (SymbolTable table = _tr.GetObject(_TableId, OpenMode.ForRead) as SymbolTable)
            {
                // The exact path asks the indexer directly; it throws for unknown names, and the
                // empty catch turns that exception into a false result instead of passing it on.
                if (_ExactMatch)
                {
                    try
                    {
                        // A returned id that equals ObjectId.Null also counts as not found.
                        ObjectId objid = table[_Name];
                        if (objid != ObjectId.Null) exist = true;
                    }
                    catch { }
                }
                else
                {
                    // The non-exact path opens every record and compares upper-cased names, so
                    // "layer1" matches a record named "LAYER1". The loop does not stop at a hit,
                    // so its cost is one open per record in the table.
                    foreach (ObjectId id in table)
                    {
                        using (SymbolTableRecord record = _tr.GetObject(id, OpenMode.ForRead) as SymbolTableRecord)
                        {
                            // ToUpper uses the current culture, so the comparison follows that
                            // culture's casing rules.
                            if (record.Name.ToUpper() == _Name.ToUpper())
                            {
                                exist = true;
                            }
                        }
                    }
                }
            }
            return exist;
        }

        #endregion

        #region Info wichtiger Objekte der Datenbank ..

        /// <summary>
        /// - Abrufen aller BlockTableRecordids inklusive Modelspace und Layoutblöcken
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <returns></returns>
        internal static ObjectIdCollection dtGetAllBlockTableRecordsAndLayouts(this Teigha.DatabaseServices.Database _db, Transaction _tr)
        {
            // Starts from all block table records including anonymous ones; model space and the
            // layout records are then added only when not already present, so each id appears once
            // even when the lists overlap.
            ObjectIdCollection btrs = _db.dtGetBlockTableRecords(_tr,true);

            // Add Model Space
            using (BlockTableRecord modelSpace = _db.dtGetModelSpace(_tr))
            {
                // dtGetModelSpace resolves the model space record by name through
                // dtGetTableRecord; only its ObjectId is used here.
                if (!btrs.Contains(modelSpace.ObjectId))
                {
                    btrs.Add(modelSpace.ObjectId);
                }
            }

            // Add block table records accessible from layouts
            ObjectIdCollection layoutBtrs = _db.dtGetLayoutsBlockTableRecords(_tr);
            // Contains on an ObjectIdCollection is a linear scan, so this merge step grows with
            // the product of both list sizes.
            foreach (ObjectId btrId in layoutBtrs)
            {
                if (!btrs.Contains(btrId))
                {
                    btrs.Add(btrId);
                }
            }

            // Order of the result: block table records first, then model space if new, then any
            // layout records that were not yet present.
            return btrs;
        }

        /// <summary>
        /// - Metode zum Abrufen aller ObjectIds in der Datenbank (Model und Paper).
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <returns></returns>
        internal static ObjectIdCollection dtGetAllObjectIds(this Teigha.DatabaseServices.Database _db, Transaction _tr)
        {
            // Calling the GetAllObjectIds overload with an empty type list
            // so all objects are collected
            return dtGetAllObjectIds(_db, _tr, new List<Type>());
        }

        /// <summary>
        /// - Metode zum Abrufen der ObjectIds der Objekte der angegebenen Typen in der Datenbank (Model und Paper).
        /// - Die AttributeReferences gehören zu BlockReferences und werden nur bei leerer Typliste
        ///   oder angegebenem Typ AttributeReference mitgeliefert.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="OfTypeList"></param>
        /// <returns></returns>
        internal static ObjectIdCollection dtGetAllObjectIds(this Teigha.DatabaseServices.Database _db, Transaction _tr, List<Type> _ofTypeList)
        {
            // Walks each record returned by dtGetAllBlockTableRecordsAndLayouts and opens every
            // contained object for read; an empty type list means every object is taken.
            ObjectIdCollection oids = new ObjectIdCollection(); 
            foreach (ObjectId recordId in _db.dtGetAllBlockTableRecordsAndLayouts(_tr))
            {
                using (BlockTableRecord record =
                    (BlockTableRecord)_tr.GetObject(recordId, OpenMode.ForRead))
                {
                    foreach (ObjectId id in record)
                    {
                        using (DBObject dbObj = _tr.GetObject(id, OpenMode.ForRead))
                        {
                            // Matching is by exact runtime type through List.Contains on Type, so
                            // base types do not match subclasses. Example: a list holding only
                            // Entity returns no ids at all, because no object's runtime type is
                            // exactly Entity.
                            if (_ofTypeList.Count == 0 || _ofTypeList.Contains(dbObj.GetType()))
                            {
                                oids.Add(id);
                            }
                            // wegen Unterstützung von Layouts und Blöcken
                            if (dbObj.GetType() == typeof(BlockReference))
                            {
                                // zur Vollständigkeit
                                if (_ofTypeList.Count == 0 || _ofTypeList.Contains(typeof(AttributeReference)))
                                {
                                    // Attribute eines Blockes sind ebenso Teil des records
                                    AttributeCollection attCol = ((BlockReference)dbObj).AttributeCollection;
                                    // Attribute references are not enumerated by the block table
                                    // record, so they are pulled from each plain BlockReference's
                                    // AttributeCollection; this runs only when the list is empty
                                    // or names AttributeReference.
                                    if (attCol != null && attCol.Count > 0)
                                    {
                                        foreach (ObjectId attId in attCol)
                                        {
                                            using (AttributeReference attRef = _tr.GetObject(attId, OpenMode.ForRead) as AttributeReference)
                                            {
                                                oids.Add(attId);
                                            }
                                        }
                                    }
                                }
                            }
                        } // usingDBObj
                    } // using record ids
                } // using recordid
            }// each 
            // Ids come back per record in record order, with each block reference's attributes
            // directly after it; the same entity never appears twice because each lives in one
            // record.
            return oids;
        }

        #endregion

        #region BlockTableRecord und CurrentSpace

        /// <summary>
        /// - Abrufen des ModelSpace.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <returns></returns>
        internal static BlockTableRecord dtGetModelSpace(this Teigha.DatabaseServices.Database _db, Transaction _tr)
        {
            // Looks the model space record up by its reserved name through dtGetTableRecord with
            // _AsObject true, which opens the record for write; the result is null if the name is
            // not found.
            return (Teigha.DatabaseServices.BlockTableRecord)_db.dtGetBlockTableRecord( _tr, BlockTableRecord.ModelSpace);
        }

        /// <summary>
        /// Current Space (Model oder Paper).
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <returns></returns>
        internal static BlockTableRecord dtGetCurrentSpace(this Teigha.DatabaseServices.Database _db, Transaction _tr)
        {
            // When CurrentSpaceId is Null, CTAB is switched to "Model" and back to the layout that
            // was active before, which makes the host set the current space again before it is
            // opened below.
            if (_db.CurrentSpaceId == ObjectId.Null)
            {
                // Ungwöhnliches, interessantes Ereignis trat bei mehrfachen Starten der DLL ein (BricsCAD19 RUS)
                // alle Einträge waren valide. So bliebs bis zum *lisp CTAB Wechsel. Evtl wird CurrentSpaceId nicht resumed
                string actLay = (string)Bricscad.ApplicationServices.Application.GetSystemVariable("CTAB");
                Bricscad.ApplicationServices.Application.SetSystemVariable("CTAB", "Model");
                Bricscad.ApplicationServices.Application.SetSystemVariable("CTAB", actLay);
            }
            // The current space record is opened for write so callers can append entities straight
            // away.
            return _tr.GetObject(_db.CurrentSpaceId, OpenMode.ForWrite) as Teigha.DatabaseServices.BlockTableRecord;
        }

        #endregion

        #region Symboltables

        /// <summary>
        /// - Metode zum Abrufen der Symboltable als Typ SymbolTable
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_SymbolTableName"></param>
        /// <returns></returns>
        internal static SymbolTable dtGetTable(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _SymbolTableName)
        {
            // An unmatched name leaves tableId as ObjectId.Null, which is passed on to GetObject
            // unchanged.
            ObjectId tableId = ObjectId.Null;
            // The switch maps short table names case-insensitively, e.g. "layer" and "LAYER" both
            // select LayerTableId; "LTYP" is the spelling for the linetype table.
            switch (_SymbolTableName.ToUpper())
            {
                case "LAYER":
                    tableId = _db.LayerTableId;
                    break;
                case "BLOCK":
                    tableId = _db.BlockTableId;
                    break;
                case "STYLE":
                    tableId = _db.TextStyleTableId;
                    break;
                case "LTYP":
                    tableId = _db.LinetypeTableId;
                    break;
                case "APPID":
                    tableId = _db.RegAppTableId;
                    break;
                case "DIMSTYLE":
                    tableId = _db.DimStyleTableId;
                    break;
                case "VIEWPORT":
                    tableId = _db.ViewportTableId;
                    break;
                case "VIEW":
                    tableId = _db.ViewTableId;
                    break;
                case "UCS":
                    tableId = _db.UcsTableId;
                    break;
            }

            // The table is opened for read through the caller's transaction and handed back open;
            // disposing it is left to the caller or the transaction.
            SymbolTable table = _tr.GetObject(tableId, OpenMode.ForRead) as SymbolTable;

            // The caller gets the base SymbolTable type and casts it to the concrete table type it
            // asked for.
            return table;
        }

        /// <summary>
        /// - Zum Hinzufügen eine namhaften BlockTableRecords.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_BlockName"></param>
        /// <returns></returns>
        internal static ObjectId dtAddNamedBlock(this Teigha.DatabaseServices.Database _db, Teigha.DatabaseServices.Transaction _tr, string _BlockName)
        {
            // Adds an empty block table record under the given name and returns the id that the
            // table assigns on Add.
            BlockTable bt = (BlockTable)_tr.GetObject(_db.BlockTableId, OpenMode.ForWrite);
            BlockTableRecord btr = new BlockTableRecord();
            // The name is set before Add because the block table files records by name.
            btr.Name = _BlockName;
            // Add returns the new record's id, which is the method's result.
            ObjectId ret = bt.Add(btr);
            btr.Close();
            bt.Close();
            return ret;
        }

        /// <summary>
        /// - Zum Hinzufügen eine namhaften BlockTableRecords mit hinzufügen von Entities.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_BlockName"></param>
        /// <returns></returns>
        internal static ObjectId dtAddNamedBlock(this Teigha.DatabaseServices.Database _db, Teigha.DatabaseServices.Transaction _tr, string _BlockName, List<Entity> _ToAddEntities, Point3d _BasePoint)
        {
            // Creates a named block and fills it with the given entities, moved so that the base
            // point becomes the block origin.
            BlockTable bt = (BlockTable)_tr.GetObject(_db.BlockTableId, OpenMode.ForWrite);
            BlockTableRecord btr = new BlockTableRecord();
            btr.Name = _BlockName;
            // A plane through the base point with the Z axis as normal; WorldToPlane maps world
            // coordinates into it. Example: base point (10,5,0) sends an entity point at (12,5,0)
            // to (2,0,0) inside the block.
            Plane pln = new Plane(_BasePoint, Vector3d.ZAxis);
            Matrix3d mtx = Matrix3d.WorldToPlane(pln);
            // The record is added to the table before any entity is appended, so it has an id and
            // belongs to the database when dtAppendEntity runs.
            ObjectId ret = bt.Add(btr);
            // Each entity is transformed in place, so the caller's entity objects keep the shifted
            // geometry afterwards.
            foreach (Entity ent in _ToAddEntities)
            {
                // Any exception for one entity is swallowed and the loop goes on, so a failing
                // entity is left out of the block without any report while the rest are added.
                try
                {
                    ent.TransformBy(mtx);
                    btr.dtAppendEntity(_tr, ent);
                    // Close runs only after the append succeeded; an entity that threw is not
                    // closed here.
                    ent.Close();
                }
                catch { }
            }
            btr.Close();
            bt.Close();
            return ret;
        }

        /// <summary>
        /// - Zum Hinzufügen eine unnamhaften BlockTableRecords.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_BlockName"></param>
        /// <returns></returns>
        internal static ObjectId dtAddUnnamedBlock(this Teigha.DatabaseServices.Database _db, Teigha.DatabaseServices.Transaction _tr, string _KennBuchstabe)
        {
            // Like dtAddNamedBlock, but the name is "*" followed by the given letters, e.g. "U"
            // gives "*U".
            BlockTable bt = (BlockTable)_tr.GetObject(_db.BlockTableId, OpenMode.ForWrite);
            BlockTableRecord btr = new BlockTableRecord();
            // The leading "*" is the form the platform uses for anonymous block names, which also
            // makes the block count as anonymous for the IsAnonymous filters used elsewhere in
            // this class.
            btr.Name = "*" + _KennBuchstabe;
            ObjectId ret = bt.Add(btr);
            btr.Close();
            bt.Close();
            return ret;
        }

        /// <summary>
        /// - Zum Hinzufügen eine unnamhaften BlockTableRecords mit hinzufügen von Entities.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_BlockName"></param>
        /// <returns></returns>
        internal static ObjectId dtAddUnnamedBlock(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _KennBuchstabe, List<Entity> _ToAddEntities, Point3d _BasePoint)
        {
            // Anonymous-block counterpart of the entity overload of dtAddNamedBlock: same
            // base-point shift, same swallowed per-entity failures, with using blocks in place of
            // explicit Close calls.
            ObjectId retObj = ObjectId.Null;
            using (BlockTable bt = (BlockTable)_tr.GetObject(_db.BlockTableId, OpenMode.ForWrite))
            {
                using (BlockTableRecord btr = new BlockTableRecord())
                {
                    btr.Name = "*" + _KennBuchstabe;
                    Plane pln = new Plane(_BasePoint, Vector3d.ZAxis);
                    // WorldToPlane of a plane at the base point with Z normal shifts geometry by
                    // minus the base point; base (0,0,0) leaves entities unchanged.
                    Matrix3d mtx = Matrix3d.WorldToPlane(pln);

                    // The id is taken on Add, before entities are appended, and is returned even
                    // if every entity fails.
                    retObj = bt.Add(btr);
                    foreach (Entity ent in _ToAddEntities)
                    {
                        try
                        {
                            // TransformBy changes the caller's entity in place before it is
                            // appended.
                            ent.TransformBy(mtx);
                            btr.dtAppendEntity(_tr, ent);
                        }
                        catch { }
                    }
                }
            }
            return retObj;
        }

        /// <summary>
        /// - Metode zum Abrufen der Xref-BlockTableRecords. 
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <returns></returns>
        internal static ObjectIdCollection dtGetXrefs(this Teigha.DatabaseServices.Database _db, Transaction _tr)
        {
            // Opens the block table for read and returns what the BlockTable extension dtGetXrefs
            // yields; the empty collection created first is replaced by that result.
            ObjectIdCollection ret = new ObjectIdCollection();
            using (BlockTable bt = (BlockTable)_tr.GetObject(_db.BlockTableId, OpenMode.ForRead))
            {
                ret = bt.dtGetXrefs(_tr);
            }
            return ret;
        }

        /// <summary>
        /// - Metode zum Abrufen der BlockTableRecords eines Layouts.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <returns></returns>
        internal static ObjectIdCollection dtGetLayoutsBlockTableRecords(this Teigha.DatabaseServices.Database _db, Transaction _tr)
        {
            // Opens the block table for read and returns the BlockTable extension dtGetLayouts
            // result; dtGetAllBlockTableRecordsAndLayouts merges these ids into its list.
            ObjectIdCollection ret = new ObjectIdCollection();
            using (BlockTable bt = (BlockTable)_tr.GetObject(_db.BlockTableId, OpenMode.ForRead))
            {
                ret = bt.dtGetLayouts(_tr);
            }
            return ret;
        }

        /// <summary>
        /// - Metode zum Abrufen der BlockTableRecords einer Zeichnungsdatenbank
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_IncludeAnonym"></param>
        /// <returns></returns>
        internal static ObjectIdCollection dtGetBlockTableRecords(this Teigha.DatabaseServices.Database _db, Transaction _tr, bool _IncludeAnonym)
        {
            // Opens the block table for read and passes the anonymous flag on to the BlockTable
            // extension dtGetBlocks.
            ObjectIdCollection ret = new ObjectIdCollection();
            using (BlockTable bt = (BlockTable)_tr.GetObject(_db.BlockTableId, OpenMode.ForRead))
            {
                ret = bt.dtGetBlocks(_tr, _IncludeAnonym);
            }
            return ret;
        }

        /// <summary>
        /// - Metode zum Abrufen der vorhandenen BlockNamen einer Zeichnungsdatenbank.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_IncludeAnonym"></param>
        /// <returns></returns>
        internal static List<string> dtGetBlockNames(this Teigha.DatabaseServices.Database _db, Transaction _tr, bool _IncludeAnonym)
        {
            // Same delegation for block names, with an explicit Close in place of a using block.
            BlockTable bt = (BlockTable)_tr.GetObject(_db.BlockTableId, OpenMode.ForRead);
            List<string> ret = bt.dtGetBlockNames(_tr, _IncludeAnonym);
            bt.Close();
            return ret;
        }

        /// <summary>
        /// - Metode zum Abrufen des namhaften BlockTableRecords.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_Name"></param>
        /// <returns></returns>
        internal static BlockTableRecord dtGetBlockTableRecord(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _Name)
        {
            // _AsObject true makes dtGetTableRecord return the record opened for write, or null
            // when the name is unknown, so callers test for null before use.
            return (BlockTableRecord)dtGetTableRecord(_db, _tr, "BLOCK", _Name, true);
        }

        /// <summary>
        /// - Metode zum Abrufen der Objektid des namhaften BlockTableRecords.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_Name"></param>
        /// <returns></returns>
        internal static ObjectId dtGetBlockTableRecordId(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _Name)
        {
            // _AsObject false returns a boxed ObjectId, ObjectId.Null when the name is unknown,
            // which is unboxed here.
            return (ObjectId)dtGetTableRecord(_db, _tr, "BLOCK", _Name, false);
        }

        /// <summary>
        /// - Metode zum Abrufen des namhaften LayerTableRecords.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_Name"></param>
        /// <returns></returns>
        internal static LayerTableRecord dtGetLayerTableRecord(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _Name)
        {
            // Layer record opened for write through dtGetTableRecord, or null for an unknown name.
            return (LayerTableRecord)dtGetTableRecord(_db, _tr, "LAYER", _Name, true);
        }

        /// <summary>
        /// - Metode zum Abrufen der Objektid des namhaften LayerTableRecords.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_Name"></param>
        /// <returns></returns>
        internal static ObjectId dtGetLayerTableRecordId(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _Name)
        {
            // Layer record id, or ObjectId.Null for an unknown name.
            return (ObjectId)dtGetTableRecord(_db, _tr, "LAYER", _Name, false);
        }

        /// <summary>
        /// - Metode zum Abrufen der Objektid des namhaften LayerTableRecords.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_Name"></param>
        /// <param name="_CreateIfDoesntExist"></param> 
        /// <returns></returns>
        internal static ObjectId dtGetLayerTableRecord(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _Name, bool _CreateIfDoesntExist)
        {
            // Lookup comes first; a new layer is made only when the name is missing and
            // _CreateIfDoesntExist is true, otherwise an unknown name returns ObjectId.Null.
            ObjectId ret = (ObjectId)dtGetTableRecord(_db, _tr, "LAYER", _Name, false);
            if (ret == ObjectId.Null)
            {
                if (_CreateIfDoesntExist)
                {
                    // Open the layer table for write
                    LayerTable lt = (LayerTable)_tr.GetObject(_db.LayerTableId, OpenMode.ForWrite);

                    // Create our new layer
                    LayerTableRecord nTLtr = new LayerTableRecord();
                    nTLtr.Name = _Name;
                    // Add puts the record into the layer table and assigns its ObjectId; it has to
                    // run before the record is handed to the transaction.
                    lt.Add(nTLtr);
                    // AddNewlyCreatedDBObject makes the transaction own the record, so the new
                    // layer is undone if the caller aborts.
                    _tr.AddNewlyCreatedDBObject(nTLtr, true);
                    // The id is read after Add, when it exists.
                    ret = nTLtr.ObjectId;
                    nTLtr.Close();
                    lt.Close();
                }
            }
            return ret;
        }

        /// <summary>
        /// - Metode zum Abrufen der Objektid des namhaften LayerTableRecords.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_Name"></param>
        /// <param name="_CreateIfDoesntExist"></param>
        /// <param name="_AcCol"></param>
        /// <returns></returns>
        internal static ObjectId dtGetLayerTableRecord(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _Name, bool _CreateIfDoesntExist, Teigha.Colors.Color _AcCol)
        {
            // Same create-on-demand lookup as the two-argument overload, additionally setting the
            // colour on a new layer; an existing layer keeps its own colour.
            ObjectId ret = (ObjectId)dtGetTableRecord(_db, _tr, "LAYER", _Name, false);
            if (ret == ObjectId.Null)
            {
                if (_CreateIfDoesntExist)
                {
                    // Open the layer table for write
                    LayerTable lt = (LayerTable)_tr.GetObject(_db.LayerTableId, OpenMode.ForWrite);

                    // Create our new layer
                    LayerTableRecord nTLtr = new LayerTableRecord();
                    nTLtr.Name = _Name;
                    // Colour is set before Add, so the layer is stored with it from the start.
                    nTLtr.Color = _AcCol;
                    lt.Add(nTLtr);
                    _tr.AddNewlyCreatedDBObject(nTLtr, true);
                    ret = nTLtr.ObjectId;
                    nTLtr.Close();
                    lt.Close();
                }
            }
            return ret;
        }

        /// <summary>
        /// - Metode zum Abrufen der Objektid des namhaften LayerTableRecords.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_Name"></param>
        /// <param name="_CreateIfDoesntExist"></param>
        /// <param name="_AcCol"></param>
        /// <param name="_LineTypeId"></param>
        /// <returns></returns>
        internal static ObjectId dtGetLayerTableRecord(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _Name, bool _CreateIfDoesntExist, Teigha.Colors.Color _AcCol, ObjectId _LineTypeId)
        {
            // "*" and ":" are removed from the name before both the lookup and the creation, so
            // the same cleaned name is used in both. Example: "A*B:C" is looked up and created as
            // "ABC".
            ObjectId ret = (ObjectId)dtGetTableRecord(_db, _tr, "LAYER", _Name.Replace("*","").Replace(":",""), false);
            if (ret == ObjectId.Null)
            {
                if (_CreateIfDoesntExist)
                {
                    // Open the layer table for write
                    LayerTable lt = (LayerTable)_tr.GetObject(_db.LayerTableId, OpenMode.ForWrite);

                    // Create our new layer
                    LayerTableRecord nTLtr = new LayerTableRecord();
                    // Creation uses the same cleaned name as the lookup, so a second call with
                    // "A*B:C" finds the layer made by the first.
                    nTLtr.Name = _Name.Replace("*", "").Replace(":", "");
                    nTLtr.Color = _AcCol;
                    // The given line type id is assigned as it is, without a lookup or check here.
                    nTLtr.LinetypeObjectId = _LineTypeId;
                    lt.Add(nTLtr);
                    _tr.AddNewlyCreatedDBObject(nTLtr, true);
                    ret = nTLtr.ObjectId;
                    nTLtr.Close();
                    lt.Close();
                }
            }
            return ret;
        }

        /// <summary>
        /// - Metode zum Abrufen des namhaften TextStyleTableRecords.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_Name"></param>
        /// <returns></returns>
        internal static TextStyleTableRecord dtGetTextStyleTableRecord(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _Name)
        {
            // Text style record opened for write through dtGetTableRecord, or null for an unknown
            // name.
            return (TextStyleTableRecord)dtGetTableRecord(_db, _tr, "STYLE", _Name, true);
        }

        /// <summary>
        /// - Metode zum Abrufen der Objektid des namhaften TextStyleTableRecords.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_Name"></param>
        /// <returns></returns>
        internal static ObjectId dtGetTextStyleTableRecordId(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _Name)
        {
            // Text style id, or ObjectId.Null for an unknown name.
            return (ObjectId)dtGetTableRecord(_db, _tr, "STYLE", _Name, false);
        }

        /// <summary>
        /// - Metode zum Abrufen der Objektid des namhaften TextStyleTableRecords.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_Name"></param>
        /// <param name="_font"></param>
        /// <param name="_AddIfNotExist"></param>
        /// <returns></returns>
        internal static ObjectId dtGetTextStyleTableRecordId(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _Name, string _font, bool _AddIfNotExist)
        {
            // Single quotes are removed from the name and the font first. Example: "'Standard'" is
            // looked up as "Standard" and a font "'Arial'" becomes "Arial".
            _Name = _Name.Replace("'", "");
            _font = _font.Replace("'", "");
            ObjectId objId = (ObjectId)dtGetTableRecord(_db, _tr, "STYLE", _Name, false);
            if (objId != ObjectId.Null)
            {
                // An existing style is returned as found; its font is not compared with or changed
                // to _font.
                return objId;
            }
            else if (_AddIfNotExist)
            {
                // With _AddIfNotExist false an unknown style leaves objId at ObjectId.Null, which
                // is returned.
                using (TextStyleTable acStStyTbl = (TextStyleTable)_tr.GetObject(_db.TextStyleTableId, OpenMode.ForWrite))
                {
                    using (TextStyleTableRecord ttr = new TextStyleTableRecord())
                    {
                        ttr.Name = _Name;
                        // FontDescriptor takes the typeface with bold and italic off and character
                        // set and pitch-and-family both 0.
                        ttr.Font = new FontDescriptor(_font, false, false, 0, 0);
                        acStStyTbl.Add(ttr);
                        // The new style is added to the table before the transaction takes
                        // ownership, so the id read next is valid.
                        _tr.AddNewlyCreatedDBObject(ttr, true);
                        objId = ttr.ObjectId;
                    };
                };
            }
            return objId;
        }

        /// <summary>
        /// - Metode zum Abrufen des namhaften TableRecord einer Symboltable.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_SymbolTableName"></param>
        /// <param name="_Name"></param>
        /// <param name="_AsObject"></param>
        /// <returns></returns>
        internal static object dtGetTableRecord(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _SymbolTableName, string _Name, bool _AsObject)
        {
            // Same name-to-table switch as dtGetTable; an unmatched name leaves tableId as
            // ObjectId.Null.
            ObjectId tableId = ObjectId.Null;
            switch (_SymbolTableName.ToUpper())
            {
                case "LAYER":
                    tableId = _db.LayerTableId;
                    break;
                case "BLOCK":
                    tableId = _db.BlockTableId;
                    break;
                case "STYLE":
                    tableId = _db.TextStyleTableId;
                    break;
                case "LTYP":
                    tableId = _db.LinetypeTableId;
                    break;
                case "APPID":
                    tableId = _db.RegAppTableId;
                    break;
                case "DIMSTYLE":
                    tableId = _db.DimStyleTableId;
                    break;
                case "VIEWPORT":
                    tableId = _db.ViewportTableId;
                    break;
                case "VIEW":
                    tableId = _db.ViewTableId;
                    break;
                case "UCS":
                    tableId = _db.UcsTableId;
                    break;
            }

            ObjectId _recordId = ObjectId.Null;
            // The table is only read here; the record, when wanted, is opened afterwards in the
            // mode the caller gets.
            using (SymbolTable table = _tr.GetObject(tableId,OpenMode.ForRead) as SymbolTable)
            {
                try
                {
                    // The indexer throws for unknown names; the empty catch leaves _recordId at
                    // ObjectId.Null, which both result forms pass on.
                    _recordId = table[_Name];
                }
                catch { }
            }

            // The return type depends on _AsObject: a SymbolTableRecord opened for write, or a
            // boxed ObjectId. Each wrapper above pairs the flag with the matching cast.
            if (_AsObject)
            {
                // When the name was not found, the id here is still null, and so is the record.
                return _recordId.IsNull ? null : _tr.GetObject(_recordId, OpenMode.ForWrite) as SymbolTableRecord;
            }
            else
            {
                // The id is returned boxed as object, so callers unbox it with an ObjectId cast.
                return _recordId;
            }
        }

        #endregion

        #region Importieren eines Symbols vom Harddisk in die Dtataspaces

        /// <summary>
        /// - Metode zum exportieren namhafter Blöcke vom Quellstamm in den Zielstamm.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_SourceFileName"></param>
        /// <param name="_BlockNameForExport"></param>
        /// <returns></returns>
        internal static bool dtExportBlocks(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _TargetFileName, string _BlockNameForExport)
        {
            // Copies one block from this drawing into an existing DWG file on disk. The target
            // file is read into a side database, the block is imported into it from _db, and the
            // file is saved only when the import reports success.
            bool ret = false;
            // A target file that does not exist returns false without creating one.
            if (File.Exists(_TargetFileName))
            {
                // Database(false, false) starts without default drawing contents and without a
                // document; ReadDwgFile fills it from the file.
                Teigha.DatabaseServices.Database WorkingDb = new Teigha.DatabaseServices.Database(false, false);
                try
                {
                    // The file is read with ReadWrite sharing, code page conversion allowed and an
                    // empty password.
                    WorkingDb.ReadDwgFile(_TargetFileName, FileShare.ReadWrite, true, "");
                    using (Teigha.DatabaseServices.Transaction TransWorkingDb = WorkingDb.TransactionManager.StartTransaction())
                    {
                        // Direction matters: WorkingDb is the receiving database and _db is the
                        // source, so the block definition travels from this drawing into the file.
                        ret = WorkingDb.dtImportBlocks(TransWorkingDb, _db, new List<string>() { _BlockNameForExport });
                        TransWorkingDb.Commit();
                    }
                    if (ret)
                    {
                        // SaveAs overwrites the target file in the current DWG format, and only
                        // after a successful import.
                        WorkingDb.SaveAs(_TargetFileName, DwgVersion.Current);
                    }
                    // Any exception from reading, importing or saving turns the result into false;
                    // the side database is disposed in every case.
                    WorkingDb.CloseInput(true);
                }
                catch { ret = false; }
                finally { WorkingDb.Dispose(); }
            }
            return ret;
        }

        /// <summary>
        /// - Metode zum importieren namhafter Blöcke vom Quellstamm in den Zielstamm.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_SourceFileName"></param>
        /// <param name="_BlockNameForImport"></param>
        /// <returns></returns>
        internal static bool dtImportBlocks(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _SourceFileName, string _BlockNameForImport)
        {
            // Wraps the single name into a list, so only that block is imported; an empty list
            // would import every eligible block instead.
            return _db.dtImportBlocks(_tr, _SourceFileName, new List<string>() { _BlockNameForImport });
        }

        /// <summary>
        /// - Metode zum importieren namhafter Blöcke vom Quellstamm in den Zielstamm.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_SourceFileName"></param>
        /// <param name="_BlockNamesForImport">leer -> alle Bl?cke werden kopiert - Liste-> Namen der kopierten Bl?cke -> so wenig wie m?glicht kopieren, da in Quelldatei pr?fen notwendig ist.</param>
        /// <returns></returns>
        internal static bool dtImportBlocks(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _SourceFileName, List<string> _BlockNamesForImport)
        {
            // A missing source file returns false without an exception; otherwise the file is read
            // into a side database and passed to the database overload.
            bool retBool = false;
            if (File.Exists(_SourceFileName))
            {
                using (Teigha.DatabaseServices.Database _BlockDb = new Teigha.DatabaseServices.Database(true, true))
                {
                    // The source is opened with Read sharing, so other programs can keep reading
                    // the file meanwhile.
                    _BlockDb.ReadDwgFile(_SourceFileName, FileShare.Read, true, "");
                    retBool = _db.dtImportBlocks(_tr, _BlockDb, _BlockNamesForImport);
                    // CloseInput runs after the import, while the using block still holds the side
                    // database.
                    _BlockDb.CloseInput(true);
                }
            }
            return retBool;
        }

        /// <summary>
        /// - Metode zum importieren von allen Blöcke vom Quellstamm in den Zielstamm.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_SourceFileName"></param>
        /// <returns></returns>
        internal static bool dtImportBlocks(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _SourceFileName)
        {
            // Imports every eligible block by passing an empty name list to the database overload.
            bool retBool = false;
            if (File.Exists(_SourceFileName))
            {
                using (Teigha.DatabaseServices.Database _BlockDb = new Teigha.DatabaseServices.Database(true, true))
                {
                    _BlockDb.ReadDwgFile(_SourceFileName, FileShare.Read, true, "");
                    // The empty list switches the database overload into import-all mode.
                    retBool = _db.dtImportBlocks(_tr, _BlockDb, new List<string>());
                    _BlockDb.CloseInput(true);
                }
            }
            return retBool;
        }

        /// <summary>
        /// - Metode zum importieren von namhafter Blöcke vom Quellstamm in den Zielstamm.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_sourceDb"></param>
        /// <param name="_BlockNamesForImport">leer -> alle Bl?cke werden kopiert - Liste-> Namen der kopierten Bl?cke -> so wenig wie m?glicht kopieren, da in Quelldatei pr?fen notwendig ist.</param>
        /// <returns></returns>
        internal static bool dtImportBlocks(this Teigha.DatabaseServices.Database _db, Transaction _tr, Teigha.DatabaseServices.Database _sourceDb, List<string> _BlockNamesForImport)
        {
            // An empty name list means "import every ordinary block"; otherwise only the named
            // blocks are taken.
            bool importAll = (_BlockNamesForImport.Count == 0);
            bool allesKorrekt = false;

            // Names are upper-cased once here so the comparison with upper-cased record names
            // below ignores case.
            List<string> BlockNamesForImport = new List<string>();
            foreach (string item in _BlockNamesForImport)
            {
                BlockNamesForImport.Add(item.ToUpper());
            }
            try
            {
                ObjectIdCollection blockIds = new ObjectIdCollection();
                // The source is read in its own transaction on _sourceDb; the caller's _tr belongs
                // to the target and takes no part in reading the source.
                using (Transaction sourceTr = _sourceDb.TransactionManager.StartTransaction())
                {
                    BlockTable sourceBt = (BlockTable)sourceTr.GetObject(_sourceDb.BlockTableId, OpenMode.ForRead, false);
                    foreach (ObjectId id in sourceBt)
                    {
                        BlockTableRecord btr = (BlockTableRecord)sourceTr.GetObject(id, OpenMode.ForRead, false);
                        // Named blocks are taken whatever kind of record they are. In import-all
                        // mode anonymous, proxy, erased, xref, overlay and layout records are
                        // skipped. Example: "*Model_Space" and "*U12" are skipped while "DOOR" is
                        // taken.
                        if (BlockNamesForImport.Contains(btr.Name.ToUpper()))
                        {
                            blockIds.Add(id);
                        }
                        else if (importAll && !btr.IsAnonymous && !btr.IsAProxy && !btr.IsErased && !btr.IsFromExternalReference && !btr.IsFromOverlayReference && !btr.IsLayout)
                        {
                            blockIds.Add(id);
                        }
                        btr.Close();
                    }
                    sourceBt.Close();

                    // No matching blocks leaves allesKorrekt false, so a list of names that are
                    // all absent from the source reports failure.
                    if (blockIds.Count > 0)
                    {
                        // Each block gets its own WblockCloneObjects call, so one failing block
                        // does not stop the others.
                        foreach (ObjectId id in blockIds)
                        {
                            ObjectIdCollection _blocktorunIds = new ObjectIdCollection();
                            _blocktorunIds.Add(id);
                            try
                            {
                                using (IdMapping mapping = new IdMapping())
                                {
                                    // DuplicateRecordCloning.Replace overwrites a block definition
                                    // of the same name in the target; the clones are placed into
                                    // the target's block table.
                                    _sourceDb.WblockCloneObjects(_blocktorunIds, _db.BlockTableId, mapping, DuplicateRecordCloning.Replace, false);
                                    // Any successful clone sets the flag, so in import-all mode
                                    // the result is true as soon as one block copied.
                                    allesKorrekt = true;
                                }
                            }
                            catch
                            {
                                // In named mode a failure clears the flag, but a later success
                                // sets it again, so the last named block's outcome decides the
                                // result. In import-all mode failures leave the flag unchanged.
                                if (!importAll)
                                {
                                    allesKorrekt = false;
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Errors outside the per-block clone, such as reading the source table, are
                // reported through AcMain.ErrorHandler.PrintError, and the flag as it stands is
                // returned.
                AcMain.ErrorHandler.PrintError(new System.Exception("\nBeim Import ist ein Fehler aufgetreten (" + ex.Message + ")"));
            }
            return allesKorrekt;
        }

        /// <summary>
        /// - Metode zum importieren von Symbolen vom Quellstamm in den Zielstamm.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_SourceFileName"></param>
        /// <param name="_SymTableClassName"></param>
        /// <param name="_SymbolNamesForImport"></param>
        /// <returns></returns>
        internal static bool dtImportSymbols(this Teigha.DatabaseServices.Database _db, string _SourceFileName, string _SymTableClassName, List<string> _SymbolNamesForImport)
        {
            // A missing source file returns false; otherwise the file is read into a side database
            // and passed to the database overload.
            bool retBool = false;
            if (File.Exists(_SourceFileName))
            {
                using (Teigha.DatabaseServices.Database _sourceDb = new Teigha.DatabaseServices.Database(true, true))
                {
                    // The side database is opened with Read sharing and an empty password.
                    _sourceDb.ReadDwgFile(_SourceFileName, FileShare.Read, true, "");
                    retBool = _db.dtImportSymbols(_sourceDb, _SymTableClassName, _SymbolNamesForImport);
                    _sourceDb.CloseInput(true);
                }
            }
            return retBool;
        }

        /// <summary>
        /// - Metode zum importieren von Symbolen vom Quellstamm in den Zielstamm.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_sourceDb"></param>
        /// <param name="_SymTableClassName"></param>
        /// <param name="_SymbolNamesForImport"></param>
        /// <returns></returns>
        internal static bool dtImportSymbols(this Teigha.DatabaseServices.Database _db, Teigha.DatabaseServices.Database _sourceDb, string _SymTableClassName, List<string> _SymbolNamesForImport)
        {
            // Copies the named records of one symbol table from _sourceDb into the table of the
            // same class in _db.
            bool retBool = false;
            // The class name is completed with "Table" when it does not already end with it,
            // compared without case. Example: "Layer" becomes "LayerTable", while "linetypetable"
            // stays as it is.
            if (!_SymTableClassName.ToUpper().EndsWith("TABLE")) _SymTableClassName += "Table";
            List<string> SymbolNamesForImport = new List<string>();
            // Names are upper-cased for a case-insensitive comparison with the record names.
            foreach (string item in _SymbolNamesForImport)
            {
                SymbolNamesForImport.Add(item.ToUpper());
            }
            try
            {
                ObjectIdCollection SymbolIds = new ObjectIdCollection();
                // Both table ids are found by class name through reflection, so any table class
                // the Database exposes works without a switch.
                ObjectId sourceTableId = _sourceDb.GetSymbolTableByClassName(_SymTableClassName);
                ObjectId destTableId = _db.GetSymbolTableByClassName(_SymTableClassName);
                using (Transaction tr = _sourceDb.TransactionManager.StartTransaction())
                {
                    SymbolTable sourceTable = (SymbolTable)tr.GetObject(sourceTableId, OpenMode.ForRead, false);
                    foreach (ObjectId id in sourceTable)
                    {
                        SymbolTableRecord symbolRecord = (SymbolTableRecord)tr.GetObject(id, OpenMode.ForRead, false);
                        // Only listed names are taken; unlike the block import, an empty list
                        // imports nothing and returns false.
                        if (SymbolNamesForImport.Contains(symbolRecord.Name.ToUpper()))
                        {
                            SymbolIds.Add(id);
                        }
                        symbolRecord.Close();
                    }
                    sourceTable.Close();
                }
                if (SymbolIds.Count > 0)
                {
                    IdMapping mapping = new IdMapping();
                    try
                    {
                        // A first attempt uses Replace, overwriting same-named records in the
                        // target.
                        _sourceDb.WblockCloneObjects(SymbolIds, destTableId, mapping, DuplicateRecordCloning.Replace, false);
                        retBool = true;
                    }
                    catch
                    {
                        // If Replace throws, the same ids are cloned again with Ignore, keeping
                        // existing target records and adding only new names; an exception from
                        // this retry goes to the outer catch and is reported.
                        _sourceDb.WblockCloneObjects(SymbolIds, destTableId, mapping, DuplicateRecordCloning.Ignore, false);
                        retBool = true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Errors are printed, not rethrown, so a caller learns of a failure only through
                // the false result.
                AcMain.ErrorHandler.PrintError(new System.Exception("\nBeim Import ist ein Fehler aufgetreten (" + ex.Message + ")"));
            }
            return retBool;
        }

        /// <summary>
        /// Finds the id of the symbol table whose runtime class name equals _SymTableClassName,
        /// ignoring case, by reading every public ObjectId property of the Database through
        /// reflection and opening each id in a fresh transaction; ObjectId.Null comes back when
        /// none match.
        /// </summary>
        internal static ObjectId GetSymbolTableByClassName(this Teigha.DatabaseServices.Database _cdb, string _SymTableClassName)
        {
            ObjectId ret = ObjectId.Null;
            // The property list is the same for every database, but the values are read from _cdb,
            // so the ids belong to that drawing.
            PropertyInfo[] pifs = typeof(Teigha.DatabaseServices.Database).GetProperties();
            ObjectIdCollection SymTableIds = new ObjectIdCollection();
            foreach (PropertyInfo pif in pifs)
            {
                // Only ObjectId-typed properties are read; getters that throw are skipped and Null
                // ids are left out.
                if (pif.PropertyType == typeof(ObjectId))
                {
                    try
                    {
                        ObjectId sourceTableId = (ObjectId)pif.GetValue(_cdb, null);
                        if (sourceTableId != ObjectId.Null)
                            SymTableIds.Add(sourceTableId);
                    }
                    catch { }
                }
            }

            // The transaction is disposed without Commit; only reads happen inside it, so nothing
            // is lost when it ends.
            using (Transaction tr = _cdb.TransactionManager.StartTransaction())
            {
                foreach (ObjectId symId in SymTableIds)
                {
                    try
                    {
                        SymbolTable table = tr.GetObject(symId, OpenMode.ForRead) as SymbolTable;
                        // Non-table ids give null from the "as" cast and are skipped.
                        // GetType().Name is the short class name, e.g. "LayerTable", compared
                        // upper-cased; when several ids match, the last one wins.
                        if (table != null && table.GetType().Name.ToUpper() == _SymTableClassName.ToUpper())
                        {
                                ret = symId;
                                table.Close();
                        }
                    }
                    catch { }
                }
            }
            return ret;
        }

        #endregion

        #region Block

        /// <summary>
        /// - Metode zum Abrufen einer lokalisierten BlockTableRecordId aus eigenem Pfad anhang ihres Dateinamens.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_Blockdatei"></param>
        /// <param name="_BtrId"></param>
        /// <returns></returns>
        internal static bool dtImportBlockDWG(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _Blockdatei, out ObjectId _BtrId)
        {
            // _BtrId is set to Null first so the out parameter is defined on every path, including
            // a missing file.
            _BtrId = ObjectId.Null;
            bool ret = false;

            FileInfo blockfi = new FileInfo(_Blockdatei);
            // The block name is the file name without its last four characters, i.e. the ".dwg"
            // extension. Example: "Door.dwg" gives the block name "Door".
            string BlockName = blockfi.Name.Substring(0, blockfi.Name.Length - 4);

            // A missing file returns false with _BtrId left at ObjectId.Null.
            if (File.Exists(_Blockdatei))
            {
                // Database(false, true) starts without default drawing contents and without a
                // document; ReadDwgFile fills it from the file.
                using (Teigha.DatabaseServices.Database newDB = new Teigha.DatabaseServices.Database(false, true))
                {
                    try
                    {
                        newDB.ReadDwgFile(_Blockdatei, FileShare.Read, true, null);
                        // Insert turns the whole source drawing into a block definition named
                        // BlockName in this database; its last argument false sets the
                        // preserveSourceDatabase flag to false.
                        _db.Insert(BlockName, newDB, false);
                        ret = true;
                    }
                    catch (Teigha.Runtime.Exception ex)
                    {
                        // Only Teigha runtime exceptions are caught; they are shown in an alert
                        // box with the prefix "006 - " and the method returns false. Other
                        // exception types propagate.
                        Bricscad.ApplicationServices.Application.ShowAlertDialog("006 - " + ex.Message);
                    }
                }
            }
            if (ret)
            {
                // After a successful insert the new block's id is found by name through the
                // caller's transaction.
                _BtrId = _db.dtGetBlockTableRecordId(_tr, BlockName);
            }
            return ret;
        }

        #endregion

        #region Plotsettings

        /// <summary>
        ///  - Methode zum importieren einer Plotsettings aus einer anderer Datei ins Zuel
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_SourceFileName"></param>
        /// <param name="_PlottSettingsName"></param>
        internal static void dtImportPlotSettings(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _SourceFileName, string _PlotSettingsName)
        {
            // A missing source file does nothing; otherwise the file is read into a side database
            // and the database overload does the copying.
            if (File.Exists(_SourceFileName))
            {
                using (Teigha.DatabaseServices.Database _sourceDb = new Teigha.DatabaseServices.Database(true, true))
                {
                    _sourceDb.ReadDwgFile(_SourceFileName, FileShare.Read, true, "");
                    _db.dtImportPlotSettings(_tr, _sourceDb, _PlotSettingsName);
                    _sourceDb.CloseInput(true);
                }
            }
        }

        /// <summary>
        /// - Methode zum importieren einer Plotsettings aus einer anderer Datei ins Zuel
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_dbSource"></param>
        /// <param name="_PlottSettingsName"></param>
        internal static void dtImportPlotSettings(this Teigha.DatabaseServices.Database _db, Transaction _tr, Teigha.DatabaseServices.Database _dbSource, string _PlottSettingsName)
        {
            // Reads the source's plot settings dictionary in a transaction on the source database
            // and copies every entry whose name matches _PlottSettingsName into _db.
            ObjectIdCollection oidCol = new ObjectIdCollection();
            using (Transaction ttr = _dbSource.TransactionManager.StartTransaction())
            {
                // An empty name copies nothing.
                if (_PlottSettingsName != "")
                {
                    ObjectId oidDicPlottSetings = _dbSource.PlotSettingsDictionaryId;
                    DBDictionary diPlottSetingsSource = (DBDictionary)ttr.GetObject(oidDicPlottSetings, OpenMode.ForRead, false, false);
                    foreach (DBDictionaryEntry entry in diPlottSetingsSource)
                    {
                        ObjectId id = entry.Value;
                        // Entries are opened with id.Open outside the transaction, so each has to
                        // be closed explicitly, matching or not.
                        PlotSettings psSourceTmp = (PlotSettings)id.Open(OpenMode.ForRead);
                        // The comparison is exact and case-sensitive; every entry with that name
                        // is copied, not only the first.
                        if (psSourceTmp.PlotSettingsName == _PlottSettingsName)
                        {
                            // PlotSettings(false) creates a settings object for paper space;
                            // CopyFrom then takes over the source's values.
                            PlotSettings psNewTmp = new PlotSettings(false);
                            psNewTmp.CopyFrom(psSourceTmp);
                            // AddToPlotSettingsDictionary files the copy under its name in the
                            // target's plot settings dictionary.
                            psNewTmp.AddToPlotSettingsDictionary(_db);
                            psNewTmp.Close();
                            oidCol.Add(id);
                        }
                        psSourceTmp.Close();
                    }
                    diPlottSetingsSource.Close();
                }
            }
        }

        /// <summary>
        /// - Methode zum Listen aller Plotsettings aus dem Zeichnungsstamm
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <returns></returns>
        internal static Dictionary<string, Dictionary<string, object>> dtPlotSettingsList(this Teigha.DatabaseServices.Database _db,Transaction _tr)
        {
            Helper.GetPrinters();
            Helper.GetPlotStyleSheets();
            // Dictionary für Rückgabe an befehl. 
            // key:name, value: dictionary pagesetupvars, value: properties
            Dictionary<string, Dictionary<string, object>> OutPl = new Dictionary<string, Dictionary<string, object>>();
            ObjectId oidPltSetMgr = _db.PlotSettingsDictionaryId; // datenbank zuweisung
            // The dictionary is opened for read through the caller's transaction; each entry below
            // is opened with id.Open and closed again in the same loop pass.
            DBDictionary pstDic = (DBDictionary)_tr.GetObject(oidPltSetMgr, OpenMode.ForRead, false, false);

            
            foreach (DBDictionaryEntry entry in pstDic)
            {
                // One inner dictionary per plot settings entry, keyed by the German labels that
                // callers read back; the value types differ per key (strings, doubles and enums).
                Dictionary<string, object> SetInfo = new Dictionary<string, object>(); // Dictionary für Werte, body, single Name key
                ObjectId id = entry.Value;
                PlotSettings psTmp = (PlotSettings)id.Open(OpenMode.ForRead);
                // PlotConfigurationName is the device (printer or .pc3) name and
                // CanonicalMediaName the paper size as the device names it.
                SetInfo.Add("Druckername", psTmp.PlotConfigurationName);
                SetInfo.Add("Papierformat (Medium)", psTmp.CanonicalMediaName);
                SetInfo.Add("Name der Plotansicht (nur Plotten Ansicht)",psTmp.PlotViewName);
                SetInfo.Add("Name der cbt Datei",psTmp.CurrentStyleSheet);
                // Margins come from the PlotPaperMargins extents: MinPoint gives left and bottom,
                // MaxPoint right and top.
                SetInfo.Add("Papierrand links",psTmp.PlotPaperMargins.MinPoint.X);
                SetInfo.Add("Papierrand unten", psTmp.PlotPaperMargins.MinPoint.Y);
                SetInfo.Add("Papierrand rechts", psTmp.PlotPaperMargins.MaxPoint.X);
                SetInfo.Add("Papierrand oben", psTmp.PlotPaperMargins.MaxPoint.Y);
                SetInfo.Add("Papierbreite",psTmp.PlotPaperSize.X);
                SetInfo.Add("PapierHöhe",psTmp.PlotPaperSize.Y);
                SetInfo.Add("Plotursprung X",psTmp.PlotOrigin.X);
                SetInfo.Add("Plotursprung Y", psTmp.PlotOrigin.Y);
                // The plot window uses PlotWindowArea in the same way: MinPoint is left and
                // bottom, MaxPoint right and top.
                SetInfo.Add("PlotFenster links (nur Plotten Fenster)", psTmp.PlotWindowArea.MinPoint.X);
                SetInfo.Add("PlotFenster unten (nur Plotten Fenster)", psTmp.PlotWindowArea.MinPoint.Y);
                SetInfo.Add("Papiereinheiten beim Plotten", psTmp.PlotPaperUnits);
                SetInfo.Add("Plotdrehung (0=90, 1=180, ..)",psTmp.PlotRotation);
                SetInfo.Add("Plottyp (0=Ansicht,1=Extents, 2=Limits,3=View, 4=Window)", psTmp.PlotType);
                SetInfo.Add("Skalierung (16=1:1)", psTmp.StdScaleType);
                SetInfo.Add("PlotFenster rechts (nur Plotten Fenster)", psTmp.PlotWindowArea.MaxPoint.X);
                SetInfo.Add("PlotFenster oben (nur Plotten Fenster)", psTmp.PlotWindowArea.MaxPoint.Y);
                // CustomPrintScale is a numerator/denominator pair, e.g. 1 and 100 for a 1:100
                // scale.
                SetInfo.Add("Druckmasstab Zähler (Papier)", psTmp.CustomPrintScale.Numerator);
                SetInfo.Add("Druckmasstab Nenner (Medium)", psTmp.CustomPrintScale.Denominator);

                // Entries are keyed by PlotSettingsName; Dictionary.Add throws ArgumentException
                // if two entries share that name.
                OutPl.Add(psTmp.PlotSettingsName, SetInfo);
                psTmp.Close();
            }
            // The dictionary is closed and disposed after the loop.
            pstDic.Close();
            pstDic.Dispose();

            return OutPl;
        }

        /// <summary>
        /// - Methode zum erstellen einer neuen PlotSettings
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_Name"></param>
        /// <param name="_PlotModelType"></param>
        /// <param name="_PlotConfigurationName"></param>
        /// <param name="_MediaName"></param>
        /// <param name="_PlotViewName"></param>
        /// <param name="_cStyleSheetName"></param>
        /// <param name="_Origin"></param>
        /// <param name="_WindowArea"></param>
        /// <param name="_PlotPaperUnit"></param>
        /// <param name="_PlotRotation"></param>
        /// <param name="_PlotType"></param>
        /// <param name="_StdScaleType"></param>
        /// <param name="_CustomScale"></param>
        internal static void dtCreateNewPlotSettings(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _Name, string _PlotModelType ,string _PlotConfigurationName, string _MediaName, string _PlotViewName, string _cStyleSheetName, Point2d _Origin, Extents2d _WindowArea, PlotPaperUnit _PlotPaperUnit, PlotRotation _PlotRotation, PlotType _PlotType, StdScaleType _StdScaleType, CustomScale _CustomScale,bool OverwriteIfExists)
        {
            // First pass: looks for an existing entry with the same name, ignoring case.
            ObjectId oidPltSetMgr = _db.PlotSettingsDictionaryId; // datenbank zuweisung
            DBDictionary pstDic = (DBDictionary)_tr.GetObject(oidPltSetMgr, OpenMode.ForRead, false, false);
            bool exist = false;
            foreach (DBDictionaryEntry entry in pstDic)
            {
                ObjectId id = entry.Value;
                PlotSettings psTmp = (PlotSettings)id.Open(OpenMode.ForRead);
                // Names are compared upper-cased, so "A3 Plan" and "a3 plan" count as the same
                // settings.
                if (_Name.ToUpper() == psTmp.PlotSettingsName.ToUpper())
                {
                    exist = true;
                    // With overwrite set, the existing entry is erased and removed from the
                    // dictionary and exist is reset, so the create branch below builds the
                    // settings anew.
                    if (OverwriteIfExists)
                    {
                        psTmp.UpgradeOpen();
                        psTmp.Erase();
                        pstDic.UpgradeOpen();
                        pstDic.Remove(id);
                        exist = false;
                    }
                    psTmp.Close();
                    // The loop stops at the first matching name.
                    break;
                }
                psTmp.Close();
            }
            pstDic.Close();
            // Create branch: a new PlotSettings is model-type only when _PlotModelType equals
            // "Modell" in any case; any other value, e.g. "Layout", gives paper-space settings.
            // Without overwrite, an existing name leaves everything untouched.
            if (!exist)
            {
                // 1st: obtain PlotSettingsValidator
                PlotSettingsValidator psValidator = PlotSettingsValidator.Current;

                // 2nd: create a plot settings
                PlotSettings ps = new PlotSettings(_PlotModelType.ToUpper() == "MODELL");
                ps.PlotSettingsName = _Name;
                try
                {
                    // The device is set first, together with the media, because the later setters
                    // apply to that device. When the name as given is rejected, it is tried again
                    // with ".pc3" added, e.g. "Plotter" becomes "Plotter.pc3".
                    psValidator.SetPlotConfigurationName(ps, _PlotConfigurationName, _MediaName);
                }
                catch
                {
                    try
                    {
                        psValidator.SetPlotConfigurationName(ps, _PlotConfigurationName + ".pc3", _MediaName);
                    }
                    catch { }
                }
                try
                {
                    // Each validator setter sits in its own try, so one rejected value leaves that
                    // property at its previous value while the remaining ones are still applied.
                    psValidator.SetPlotViewName(ps, _PlotViewName);
                }
                catch { }
                try
                {
                    // The style sheet name goes to the validator unchanged, without a lookup here.
                    psValidator.SetCurrentStyleSheet(ps,_cStyleSheetName);
                }
                catch { }
                try
                {
                    // The plot origin and window area apply in the plot paper units set a few
                    // steps further down.
                    psValidator.SetPlotOrigin(ps, _Origin);
                }
                catch { }
                try
                {
                    psValidator.SetPlotWindowArea(ps,_WindowArea);
                }
                catch { }

                try{ psValidator.SetPlotPaperUnits(ps,_PlotPaperUnit);}
                catch { }
                
                try{psValidator.SetPlotRotation(ps, _PlotRotation);}
                catch { }
                
                try{ psValidator.SetPlotType(ps,_PlotType);}
                catch { }
                try{ psValidator.SetStdScaleType(ps, _StdScaleType);}
                catch { }
                try{ psValidator.SetCustomPrintScale(ps, _CustomScale);}
                catch { }
                // 7th add to the Db then refresh the list
                try
                {
                    // The settings are added to this database's dictionary and the validator lists
                    // are refreshed for them; any exception is swallowed, so the caller gets no
                    // sign of failure.
                    ps.AddToPlotSettingsDictionary(_db);
                    psValidator.RefreshLists(ps);
                    ps.Close();
                }
                catch { }
            }
            else if(OverwriteIfExists)
            {
                // Edit
                PlotSettings ps = null;
                // Reopens the dictionary and walks its entries, opening each for write;
                // non-matching entries are closed, and the loop stops with ps holding the matching
                // one.
                pstDic = (DBDictionary)_tr.GetObject(oidPltSetMgr, OpenMode.ForRead, false, false);
                foreach (DBDictionaryEntry entry in pstDic)
                {
                    ObjectId id = entry.Value;
                    ps = (PlotSettings)id.Open(OpenMode.ForWrite);
                    // Same case-insensitive name comparison as in the first pass.
                    if (_Name.ToUpper() == ps.PlotSettingsName.ToUpper())
                    {
                        exist = true;
                        break;
                    }
                    ps.Close();
                }
                pstDic.Close();

                // 1st: obtain PlotSettingsValidator
                PlotSettingsValidator psValidator = PlotSettingsValidator.Current;
             
                try
                {
                    // Same setter sequence as in the create branch, applied to the existing entry:
                    // device first with a ".pc3" retry, then each property in its own try.
                    psValidator.SetPlotConfigurationName(ps, _PlotConfigurationName, _MediaName);
                }
                catch
                {
                    try
                    {
                        psValidator.SetPlotConfigurationName(ps, _PlotConfigurationName + ".pc3", _MediaName);
                    }
                    catch { }
                }
                try
                {
                    psValidator.SetPlotViewName(ps, _PlotViewName);
                }
                catch { }
                try
                {
                    psValidator.SetCurrentStyleSheet(ps, _cStyleSheetName);
                }
                catch { }
                try
                {
                    psValidator.SetPlotOrigin(ps, _Origin);
                }
                catch { }
                try
                {
                    psValidator.SetPlotWindowArea(ps, _WindowArea);
                }
                catch { }

                try { psValidator.SetPlotPaperUnits(ps, _PlotPaperUnit); }
                catch { }

                try { psValidator.SetPlotRotation(ps, _PlotRotation); }
                catch { }

                try { psValidator.SetPlotType(ps, _PlotType); }
                catch { }
                try { psValidator.SetStdScaleType(ps, _StdScaleType); }
                catch { }
                try { psValidator.SetCustomPrintScale(ps, _CustomScale); }
                catch { }
                // 7th refresh the list
                try
                {
                    // Only the lists are refreshed here; the entry is already in the dictionary,
                    // so it is not added again.
                    psValidator.RefreshLists(ps);
                    ps.Close();
                }
                catch { }
                
            }
        }

        #endregion

        #region Layer 

        /// <summary>
        /// Metode zum hinzufügen eines Layers wenn nicht vorhanden
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_LayerName"></param>
        /// <returns></returns>
        internal static ObjectId dtAddLayer(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _LayerName)
        {
            // Open the layer table for write
            LayerTable lt = (LayerTable)_tr.GetObject(_db.LayerTableId, OpenMode.ForWrite);

            // The lookup uses the LayerTable extension dtGetLayerTableRecordId; an existing
            // layer's id is returned without any change to the layer.
            ObjectId layerId = lt.dtGetLayerTableRecordId(_tr, _LayerName);
            if (layerId == ObjectId.Null)
            {
                // Create our new layer
                LayerTableRecord nTLtr = new LayerTableRecord();
                // ValidateCompatibleSymbolName returns ErrorStatus.OK for an acceptable name; on
                // any other status the else branch still tries to create the layer.
                ErrorStatus isValid0 = SymbolUtilityServices.ValidateCompatibleSymbolName(_LayerName, true, false, false);
                if (isValid0 == ErrorStatus.OK)
                {
                    nTLtr.Name = _LayerName;
                    lt.Add(nTLtr);
                    // The transaction takes ownership of the new layer after Add, so it is undone
                    // if the caller aborts.
                    _tr.AddNewlyCreatedDBObject(nTLtr, true);
                    layerId = nTLtr.ObjectId;
                    nTLtr.Close();
                }
                else
                {
                    // Here the name failed validation; the add is tried anyway and any exception
                    // is swallowed, leaving layerId at ObjectId.Null.
                    try
                    {
                        nTLtr.Name = _LayerName;
                        lt.Add(nTLtr);
                        _tr.AddNewlyCreatedDBObject(nTLtr, true);
                        layerId = nTLtr.ObjectId;
                        nTLtr.Close();
                    }
                    catch { }
                }
            }
            // The table is closed before the id is returned, whether or not a layer was created.
            lt.Close();
            return layerId;
        }

        /// <summary>
        /// Metode zum hinzufügen eines Layers wenn nicht vorhanden
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_LayerName"></param>
        /// <returns></returns>
        internal static ObjectId dtAddLayer(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _LayerName,bool _PlottAble)
        {
            // Open the layer table for write
            LayerTable lt = (LayerTable)_tr.GetObject(_db.LayerTableId, OpenMode.ForWrite);

            // Returns the existing layer's id unchanged, its plot flag included; only a newly
            // created layer gets _PlottAble.
            ObjectId layerId = lt.dtGetLayerTableRecordId(_tr, _LayerName);
            if (layerId == ObjectId.Null)
            {
                // Create our new layer
                LayerTableRecord nTLtr = new LayerTableRecord();
                // Unlike the one-flag-less overload, an invalid name creates nothing here and
                // ObjectId.Null is returned without an attempt.
                ErrorStatus isValid0 = SymbolUtilityServices.ValidateCompatibleSymbolName(_LayerName, true, false, false);
                if (isValid0 == ErrorStatus.OK)
                {
                    nTLtr.Name = _LayerName;
                    // IsPlottable is set before Add, so the layer is stored with it.
                    nTLtr.IsPlottable = _PlottAble;

                    lt.Add(nTLtr);
                    _tr.AddNewlyCreatedDBObject(nTLtr, true);
                    layerId = nTLtr.ObjectId;
                    nTLtr.Close();
                }
            }
            lt.Close();
            return layerId;
        }

        /// <summary>
        /// Creates the layer with the given colour when the name is missing and passes validation;
        /// an existing layer keeps its own colour and its id is returned as it is.
        /// </summary>
        internal static ObjectId dtAddLayer(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _LayerName, Color _color)
        {
            // Open the layer table for write
            LayerTable lt = (LayerTable)_tr.GetObject(_db.LayerTableId, OpenMode.ForWrite);

            ObjectId layerId = lt.dtGetLayerTableRecordId(_tr, _LayerName);
            if (layerId == ObjectId.Null)
            {
                // Create our new layer
                LayerTableRecord nTLtr = new LayerTableRecord();
                ErrorStatus isValid0 = SymbolUtilityServices.ValidateCompatibleSymbolName(_LayerName, true, false, false);
                if (isValid0 == ErrorStatus.OK)
                {
                    nTLtr.Name = _LayerName;
                    nTLtr.Color = _color;
                    lt.Add(nTLtr);
                    _tr.AddNewlyCreatedDBObject(nTLtr, true);
                    layerId = nTLtr.ObjectId;
                    nTLtr.Close();
                }
            }
            lt.Close();
            return layerId;
        }

        /// <summary>
        /// Maps an integer width to a LineWeight member, e.g. 25 gives LineWeight025 and 211 gives
        /// LineWeight211; any value not listed, such as 26, keeps LineWeight000. A missing layer is
        /// then created with that weight and colour, without a name check; an existing layer is
        /// returned unchanged.
        /// </summary>
        internal static ObjectId dtAddLayer(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _LayerName, Color _color,int _width)
        {
            LineWeight wgr = LineWeight.LineWeight000;
            switch (_width)
            {
                case 0:
                    wgr = LineWeight.LineWeight000;
                    break;
                case 5:
                    wgr = LineWeight.LineWeight005;
                    break;
                case 7:
                    wgr = LineWeight.LineWeight070;
                    break;
                case 9:
                    wgr = LineWeight.LineWeight009;
                    break;
                case 13:
                    wgr = LineWeight.LineWeight013;
                    break;
                case 15:
                    wgr = LineWeight.LineWeight015;
                    break;
                case 18:
                    wgr = LineWeight.LineWeight018;
                    break;
                case 20:
                    wgr = LineWeight.LineWeight020;
                    break;
                case 25:
                    wgr = LineWeight.LineWeight025;
                    break;
                case 30:
                    wgr = LineWeight.LineWeight030;
                    break;
                case 35:
                    wgr = LineWeight.LineWeight035;
                    break;
                case 40:
                    wgr = LineWeight.LineWeight040;
                    break;
                case 50:
                    wgr = LineWeight.LineWeight050;
                    break;
                case 53:
                    wgr = LineWeight.LineWeight053;
                    break;
                case 60:
                    wgr = LineWeight.LineWeight060;
                    break;
                case 70:
                    wgr = LineWeight.LineWeight070;
                    break;
                case 80:
                    wgr = LineWeight.LineWeight080;
                    break;
                case 90:
                    wgr = LineWeight.LineWeight090;
                    break;
                case 100:
                    wgr = LineWeight.LineWeight100;
                    break;
                case 106:
                    wgr = LineWeight.LineWeight106;
                    break;
                case 120:
                    wgr = LineWeight.LineWeight120;
                    break;
                case 140:
                    wgr = LineWeight.LineWeight140;
                    break;
                case 158:
                    wgr = LineWeight.LineWeight158;
                    break;
                case 200:
                    wgr = LineWeight.LineWeight200;
                    break;
                case 211:
                    wgr = LineWeight.LineWeight211;
                    break;
            }
            // The mapping above runs before the lookup, so it happens even when the layer already
            // exists.
            LayerTable lt = (LayerTable)_tr.GetObject(_db.LayerTableId, OpenMode.ForWrite);
            ObjectId layerId = lt.dtGetLayerTableRecordId(_tr, _LayerName);
            if (layerId == ObjectId.Null)
            {
                // Create our new layer
                LayerTableRecord nTLtr = new LayerTableRecord();
                nTLtr.Name = _LayerName;
                nTLtr.Color = _color;
                nTLtr.LineWeight = wgr;
                // No name validation happens in this overload; an unacceptable name goes straight
                // to Add.
                lt.Add(nTLtr);
                _tr.AddNewlyCreatedDBObject(nTLtr, true);
                layerId = nTLtr.ObjectId;
            }
            return layerId;
        }       

        /// <summary>
        /// Creates a missing layer, or opens an existing one for write, and in both cases sets the
        /// colour and the line type. Unlike the other overloads, an existing layer is updated here.
        /// </summary>
        internal static ObjectId dtAddLayer(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _LayerName, Color _color, string _LintypeName)
        {
            // Open the layer table for write
            LayerTable lt = (LayerTable)_tr.GetObject(_db.LayerTableId, OpenMode.ForWrite);

            ObjectId layerId = lt.dtGetLayerTableRecordId(_tr, _LayerName);
            LayerTableRecord layInfo = null;
            if (layerId == ObjectId.Null)
            {
                // Create our new layer
                layInfo = new LayerTableRecord();
                // With an unacceptable name nothing is added to the table and layerId stays
                // ObjectId.Null, which is what the caller gets back.
                ErrorStatus isValid0 = SymbolUtilityServices.ValidateCompatibleSymbolName(_LayerName, true, false, false);
                if (isValid0 == ErrorStatus.OK)
                {
                    layInfo.Name = _LayerName;
                    lt.Add(layInfo);
                    _tr.AddNewlyCreatedDBObject(layInfo, true);
                    layerId = layInfo.ObjectId;
                }
            }
            else
            {
                // An existing layer is opened for write so the colour and line type below can be
                // changed.
                layInfo = (LayerTableRecord)_tr.GetObject(layerId, OpenMode.ForWrite);
            }
            if(layInfo!= null )
            {
                layInfo.Color = _color;
                try
                {
                    // The line type is looked up by name in this database only; an unknown name
                    // makes the indexer throw, which is printed, and the layer keeps its current
                    // line type while the colour is already set.
                    LinetypeTable lta = _tr.GetObject(_db.LinetypeTableId, OpenMode.ForRead) as LinetypeTable;
                    ObjectId lineTypeId = lta[_LintypeName];
                    layInfo.LinetypeObjectId = lineTypeId;
                }
                catch (Teigha.Runtime.Exception ex)
                {
                    AcMain.ErrorHandler.PrintError(new System.Exception("\nBei Zuweisung des Linientyps ist ein Fehler aufgetreten (" + ex.Message + ")"));
                }
                catch (System.Exception ex)
                {
                    AcMain.ErrorHandler.PrintError(new System.Exception("\nBei Zuweisung des Linientyps ist ein Fehler aufgetreten (" + ex.Message + ")"));
                }
                layInfo.Close();
            }
            // de allok
            lt.Close();
            return layerId;
        }

        /// <summary>
        /// Methode zum erstellen id zurückgeben / aktualiseren eines namhaften Layers
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_color"></param>
        /// <param name="_iUpdate"></param>
        /// <returns></returns>
        internal static ObjectId dtAddLayer_DB(this Teigha.DatabaseServices.Database _db, Transaction _tr, bool _update, string _LayerName, bool _incXref, Color _color, bool _PlottAble, string _LineTypeFileName, string _LintypeName, string _LineWeightName, int _Transparenz, string _LayerDescription)
        {

            // Four cases by lookup and _update: missing and not update creates the layer; found
            // and update modifies it; found and not update returns the id untouched; missing and
            // update changes nothing and returns ObjectId.Null.
            LayerTable lt = (LayerTable)_tr.GetObject(_db.LayerTableId, OpenMode.ForWrite);

            ObjectId layerId = lt.dtGetLayerTableRecordId(_tr, _LayerName);
            LayerTableRecord ObjInfo = null;

            if (layerId == ObjectId.Null && !_update)
            {
                // Create our new layer
                ObjInfo = new LayerTableRecord();
                // Validation is called with the last argument true here, unlike the false passed
                // in the other overloads; a rejected name closes the table and returns
                // ObjectId.Null.
                ErrorStatus isValid0 = SymbolUtilityServices.ValidateCompatibleSymbolName(_LayerName, true, false, true);
                if (isValid0 == ErrorStatus.OK)
                {
                    ObjInfo.Name = _LayerName;
                    // The description is set on creation and again in the shared block below.
                    ObjInfo.Description = _LayerDescription;
                    lt.Add(ObjInfo);
                    _tr.AddNewlyCreatedDBObject(ObjInfo, true);
                    layerId = ObjInfo.ObjectId;
                }
                else
                {
                    lt.Close();
                    return ObjectId.Null;
                }
            }
            else if (_update && layerId != ObjectId.Null)
            {
                ObjInfo = (LayerTableRecord)_tr.GetObject(layerId, OpenMode.ForWrite);

                // Layers that come from an xref carry a "|" in their name, e.g. "Plan|Walls"; they
                // are left untouched unless _incXref is true, and their id is still returned.
                if (ObjInfo.Name.Contains("|") && !_incXref)
                {
                    if (ObjInfo != null)
                    {
                        ObjInfo.Close();
                        lt.Close();
                    }
                    return layerId;
                }
            }
            else if (layerId != ObjectId.Null)
            {
                // Found and not update: the id is returned without opening the layer.
                return layerId;
            }

            if (ObjInfo != null)
            {
                try
                {
                    // Turns a percentage transparency into an alpha byte with integer arithmetic,
                    // (100 - T) * 255 / 100. Examples: T = 0 gives 255 (opaque), T = 30 gives 178,
                    // T = 100 gives 0. T = -1 gives 257, which Convert.ToByte rejects with an
                    // OverflowException that is printed, leaving the transparency unchanged.
                    byte aldeTransLayer = System.Convert.ToByte(((100 - _Transparenz) * 255) / 100);
                    ObjInfo.Transparency = new Transparency(aldeTransLayer);
                }
                catch (Teigha.Runtime.Exception ex)
                {
                    AcMain.ErrorHandler.PrintError(new System.Exception("\nBei Zuweisung der Transparenz ist ein Fehler aufgetreten (" + ex.Message + ")"));
                }
                catch (System.Exception ex)
                {
                    AcMain.ErrorHandler.PrintError(new System.Exception("\nBei Zuweisung der Transparenz ist ein Fehler aufgetreten (" + ex.Message + ")"));
                }
                try
                {
                    // The description is set again so that the update case receives it as well.
                    ObjInfo.Description = _LayerDescription;
                }
                catch (Teigha.Runtime.Exception ex)
                {
                    AcMain.ErrorHandler.PrintError(new System.Exception("\nBei Zuweisung der Beschreibung ist ein Fehler aufgetreten (" + ex.Message + ")"));
                }
                catch (System.Exception ex)
                {
                    AcMain.ErrorHandler.PrintError(new System.Exception("\nBei Zuweisung der FarBeschreibung ist ein Fehler aufgetreten (" + ex.Message + ")"));
                }
                try
                {
                    ObjInfo.Color = _color;
                }
                catch (Teigha.Runtime.Exception ex)
                {
                    AcMain.ErrorHandler.PrintError(new System.Exception("\nBei Zuweisung der Farbe ist ein Fehler aufgetreten (" + ex.Message + ")"));
                }
                catch (System.Exception ex)
                {
                    AcMain.ErrorHandler.PrintError(new System.Exception("\nBei Zuweisung der Farbe ist ein Fehler aufgetreten (" + ex.Message + ")"));
                }
                // IsPlottable is set outside any try, so an exception here is not caught by this
                // method.
                ObjInfo.IsPlottable = _PlottAble;


                try
                {
                    // Enum.Parse expects a LineWeight member name such as "LineWeight025" with
                    // exact case; a numeric string like "25" parses to the member with that value.
                    // Anything else throws, is printed, and the weight is left unchanged.
                    ObjInfo.LineWeight = ((LineWeight)Enum.Parse(typeof(LineWeight), _LineWeightName));
                }
                catch (Teigha.Runtime.Exception ex)
                {
                    AcMain.ErrorHandler.PrintError(new System.Exception("\nBei Zuweisung der Linienstärke ist ein Fehler aufgetreten (" + ex.Message + ")"));
                }
                catch (System.Exception ex)
                {
                    AcMain.ErrorHandler.PrintError(new System.Exception("\nBei Zuweisung der Linienstärke ist ein Fehler aufgetreten (" + ex.Message + ")"));
                }
                try
                {
                    LinetypeTable lta = _tr.GetObject(_db.LinetypeTableId, OpenMode.ForRead) as LinetypeTable;
                    ObjectId ltlayerTypeId = ObjectId.Null;
                    try
                    {
                        // The indexer throws for an unknown name; the empty catch leaves the id at
                        // ObjectId.Null so the file load below is tried.
                        ltlayerTypeId = lta[_LintypeName];
                    }
                    catch
                    {
                    }
                    if (ltlayerTypeId == ObjectId.Null)
                    {
                        // The line type file is located through FindFile, which searches the
                        // host's support paths relative to this database; the named line type is
                        // then loaded from that file.
                        string fileName = HostApplicationServices.Current.
                                 FindFile(_LineTypeFileName, _db, FindFileHint.Default);
                        _db.LoadLineTypeFile(_LintypeName, fileName);
                    }
                    try
                    {
                        // A second lookup after the load; if the load did not supply the name, the
                        // id stays ObjectId.Null.
                        ltlayerTypeId = lta[_LintypeName];
                    }
                    catch
                    {
                    }
                    // The line type is assigned only when found, so a name that stays unknown
                    // leaves the layer's current line type.
                    if (ltlayerTypeId != ObjectId.Null)
                    {
                        ObjInfo.LinetypeObjectId = ltlayerTypeId;
                    }
                }
                catch (Teigha.Runtime.Exception ex)
                {
                    AcMain.ErrorHandler.PrintError(new System.Exception("\nBei Zuweisung des Linientyps ist ein Fehler aufgetreten (" + ex.Message + ")"));
                }
                catch (System.Exception ex)
                {
                    AcMain.ErrorHandler.PrintError(new System.Exception("\nBei Zuweisung des Linientyps ist ein Fehler aufgetreten (" + ex.Message + ")"));
                }
                ObjInfo.Close();

            }
            lt.Close();

            return layerId;
        }

        /// <summary>
        /// Entsperren aller Layer. Rückgabe: die Namen der Layer, die zuvor gesperrt waren.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <returns></returns>
        internal static List<string> dtLayerUnlockAll(this Teigha.DatabaseServices.Database _db, Transaction _tr)
        {
            // Collects the names of the layers that were locked before, so the caller can lock
            // exactly those again later; dtXRefsBind does so.
            List<string> retLayStr = new List<string>();
            Dictionary<string, ObjectId> layerDict = _db.dtGetLayers(_tr);
            foreach (string layerkey in layerDict.Keys)
            {
                ObjectId layerId = layerDict[layerkey];
                using (LayerTableRecord layInfo = _tr.GetObject(layerId, OpenMode.ForRead) as LayerTableRecord)
                {
                    if (layInfo.IsLocked)
                    {
                        // The layer is upgraded to write only when it is locked, so unlocked
                        // layers stay open for read only.
                        layInfo.UpgradeOpen();
                        layInfo.IsLocked = false;
                        retLayStr.Add(layerkey);
                    }
                }
            }
            return retLayStr;
        }

        /// <summary>
        /// Metode zum (Ent)sperren der Layerliste in der Zeichnung
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_LayerToLock"></param>
        internal static void dtLayerLock(this Teigha.DatabaseServices.Database _db, Transaction _tr, List<string> _LayerToLock)
        {
            // Passes true, and the flag is written straight to IsLocked, so this overload locks
            // the listed layers.
            dtLayerLock(_db, _tr, _LayerToLock, true);
        }

        /// <summary>
        /// Metode zum (Ent)sperren der Layerliste in der Zeichnung
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_LayerToLock"></param>
        internal static void dtLayerLock(this Teigha.DatabaseServices.Database _db, Transaction _tr, List<string> _LayerToLock, bool _Unlock)
        {
            Dictionary<string, ObjectId> layerDict = _db.dtGetLayers(_tr);
            foreach (string layerlockedkey in _LayerToLock)
            {
                // Names go through an exact key lookup in the dictionary from dtGetLayers; names
                // not found are skipped without notice.
                if (layerDict.ContainsKey(layerlockedkey))
                {
                    ObjectId layerId = layerDict[layerlockedkey];
                    LayerTableRecord layInfo = _tr.GetObject(layerId, OpenMode.ForWrite) as LayerTableRecord;
                    // The boolean is assigned directly: true locks, false unlocks.
                    layInfo.IsLocked = _Unlock;
                    layInfo.Close();
                }
            }
        }

        /// <summary>
        /// Metode zum einfrieren der Layerliste in der Zeichnung
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_LayerToLock"></param>
        internal static void dtLayerFreeze(this Teigha.DatabaseServices.Database _db, Transaction _tr, List<string> _LayerToLock)
        {
            // Passes false, and IsFrozen is set to its negation, so this overload freezes the
            // listed layers.
            dtLayerFreeze(_db, _tr, _LayerToLock, false);
        }

        /// <summary>
        /// Metode zum einfrieren der Layerliste in der Zeichnung
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_LayerToLock"></param>
        internal static void dtLayerFreeze(this Teigha.DatabaseServices.Database _db, Transaction _tr, List<string> _LayerToLock, bool _Tauen)
        {
            Dictionary<string, ObjectId> layerDict = _db.dtGetLayers(_tr);
            foreach (string layerlockedkey in _LayerToLock)
            {
                if (layerDict.ContainsKey(layerlockedkey))
                {
                    ObjectId layerId = layerDict[layerlockedkey];
                    LayerTableRecord layInfo = _tr.GetObject(layerId, OpenMode.ForWrite) as LayerTableRecord;
                    // true thaws, false freezes.
                    layInfo.IsFrozen = (!_Tauen);
                    layInfo.Close();
                }
            }
        }

        /// <summary>
        /// Metode zum deaktivieren der Layerliste in der Zeichnung
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_LayerToLock"></param>
        internal static void dtLayerOff(this Teigha.DatabaseServices.Database _db, Transaction _tr, List<string> _LayerToLock)
        {
            // Passes false, and IsOff is set to its negation, so this overload switches the listed
            // layers off.
            dtLayerOff(_db, _tr, _LayerToLock, false);
        }

        /// <summary>
        /// Metode zum deaktivieren der Layerliste in der Zeichnung
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_LayerToLock"></param>
        internal static void dtLayerOff(this Teigha.DatabaseServices.Database _db, Transaction _tr, List<string> _LayerToLock, bool _On)
        {
            Dictionary<string, ObjectId> layerDict = _db.dtGetLayers(_tr);
            foreach (string layerlockedkey in _LayerToLock)
            {
                if (layerDict.ContainsKey(layerlockedkey))
                {
                    ObjectId layerId = layerDict[layerlockedkey];
                    LayerTableRecord layInfo = _tr.GetObject(layerId, OpenMode.ForWrite) as LayerTableRecord;
                    // true switches on, false switches off.
                    layInfo.IsOff = (!_On);
                    layInfo.Close();
                }
            }
        }

        /// <summary>
        /// Methode zum Abrufen der LayerListe aus Fremdzeichnung, Bezugszeichnung
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <returns></returns>
        internal static Dictionary<string, ObjectId> dtGetLayers(this Teigha.DatabaseServices.Database _db, Transaction _tr)
        {
            // Opens the layer table for read and returns what the LayerTable extension
            // dtGetLayerTableRecord builds; name keys map to layer ids.
            Dictionary<string, ObjectId> retDict = new Dictionary<string, ObjectId>();
            using (LayerTable lt = (LayerTable)_tr.GetObject(_db.LayerTableId, OpenMode.ForRead))
            {
                retDict = lt.dtGetLayerTableRecord(_tr);
            }
            return retDict;
        }

        /// <summary>
        /// Methode zum Abrufen der LayerListe aus Fremdzeichnung, Bezugszeichnung mit oder ohne Xref
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <returns></returns>
        internal static Dictionary<string, ObjectId> dtGetLayers(this Teigha.DatabaseServices.Database _db, Transaction _tr, bool _OhneXRefLayer)
        {
            // Open the layer table for read
            LayerTable lt = (LayerTable)_tr.GetObject(_db.LayerTableId, OpenMode.ForRead);
            // Same as the overload above, with the flag passed on to the LayerTable extension.
            Dictionary<string, ObjectId> layerDict = lt.dtGetLayerTableRecord(_tr, _OhneXRefLayer);
            lt.Close();
            return layerDict;
        }

        /// <summary>
        /// Methode zum Abrufen der LayerListe aus Fremdzeichnung, Bezugszeichnung
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <returns></returns>
        internal static Dictionary<string, ObjectId> dtGetLayers(this Teigha.DatabaseServices.Database _db, Transaction _tr, bool _IncludeXRefLayers, bool _OnlyXRefLayers)
        {
            // Open the layer table for read
            LayerTable lt = (LayerTable)_tr.GetObject(_db.LayerTableId, OpenMode.ForRead);

            // Both xref flags are passed on to the LayerTable extension, which decides how they
            // combine.
            Dictionary<string, ObjectId> layerDict = lt.dtGetLayerTableRecord(_tr, _IncludeXRefLayers, _OnlyXRefLayers);
            lt.Close();
            return layerDict;
        }

        /// <summary>
        /// Methode zum Anzeigen eines Layerwählers
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_Message"></param>
        /// <returns></returns>
        internal static string dtSelectLayerDialog(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _Message)
        {
            // Default selection: _IncludeXRefLayers and _OnlyXRefLayers are both false.
            return dtSelectLayerDialog(_db, _tr, _Message, false, false);
        }

        /// <summary>
        /// Methode zum Anzeigen eines Layerwählers (ohne Xrefs)
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_Message"></param>
        /// <returns></returns>
        internal static string dtSelectLayerDialog(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _Message, bool _OhneXRefLayers)
        {
            // The flag is inverted on the way through: _OhneXRefLayers true means
            // _IncludeXRefLayers false.
            return dtSelectLayerDialog(_db, _tr, _Message, !_OhneXRefLayers, false);
        }

        /// <summary>
        /// Methode zum Anzeigen eines Layerwählers mit optionalen Xrefs und OnlyXref
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_Message"></param>
        /// <returns></returns>
        internal static string dtSelectLayerDialog(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _Message, bool _IncludeXRefLayers, bool _OnlyXRefLayers)
        {
            string retLayName = "";

            // distribute names to list
            List<string> layerNames = new List<string>();
            foreach (string name in _db.dtGetLayers(_tr, _IncludeXRefLayers, _OnlyXRefLayers).Keys)
            {
                layerNames.Add(name);
            }
            // With no layers the result is null, not the empty string that retLayName starts with.
            if (layerNames.Count == 0) return null;

            // das Layerwählerfenster öffnen 
            if (layerNames.Count > 1)
            {
                // The selection dialog opens only when there are at least two names; a single
                // layer is returned without asking the user.
                frmsExtensions.SelectListItemDialog _Sndl = new frmsExtensions.SelectListItemDialog("Layer wählen", _Message, layerNames);
                _Sndl.ShowDialog();
                // The chosen name is read from the dialog's _StyleName field after ShowDialog
                // returns.
                retLayName = _Sndl._StyleName;
            }
            else
            {
                retLayName = layerNames[0];
            }
            return retLayName;
        }
        #endregion

        #region Holt Datenbankobjekt (als ObjectId) anhand des Auto CAD Handles 

        /// <summary>
        /// Methode zum Abrufen der ObjectID anhand einers Handles. Am ehesten wird mit dieser Methode versucht auch gelöschte Objekte zurückzuholen.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_HandleStr"></param>
        /// <returns></returns>
        internal static ObjectId dtHandleToObjectId(this Teigha.DatabaseServices.Database _db, string _HandleStr)
        {
            try
            {
                // The handle string is read as hexadecimal, e.g. "1A3" gives 419; a string that is
                // not hexadecimal throws, which is caught and yields ObjectId.Null.
                long hndlLID = System.Convert.ToInt64(_HandleStr, 16);
                Teigha.DatabaseServices.Handle hndlAcadItem = new Handle(hndlLID);
                // GetObjectId is called with createIfNotFound false and index 0, so an unknown
                // handle does not create a new id.
                ObjectId aRetId = _db.GetObjectId(false, hndlAcadItem, 0);
                return aRetId;
            }
            catch { }
            return ObjectId.Null;
        }

        #endregion

        #region Zeichnung PURGE

        /// <summary>
        /// Runs dtPurgeTable over nine symbol tables in a fixed order, blocks first, and repeats
        /// the whole sequence three times (i = 0, 1, 2).
        /// </summary>
        internal static void dtPurge(this Teigha.DatabaseServices.Database _db, Transaction _tr)
        {
            // mehrfach durchlaufen, damit auch Einträge entfernt werden,
            // die erst nach einem vorherigen Durchgang nicht mehr verwendet werden (z.B. verschachtelte Blöcke)
            for (int i = 0; i <= 2; i++)
            {
                _db.dtPurgeTable(_tr, "BLOCK");
                _db.dtPurgeTable(_tr, "LAYER");
                _db.dtPurgeTable(_tr, "STYLE");
                _db.dtPurgeTable(_tr, "LTYP");
                _db.dtPurgeTable(_tr, "APPID");
                _db.dtPurgeTable(_tr, "DIMSTYLE");
                _db.dtPurgeTable(_tr, "VIEWPORT");
                _db.dtPurgeTable(_tr, "VIEW");
                _db.dtPurgeTable(_tr, "UCS");
                
             }
       }

        /// <summary>
        /// Methode zum Bereinigen nicht benötigter Einträge einer Symboltabelle
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_SymbolTableName"></param>
        internal static void dtPurgeTable(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _SymbolTableName)
        {
            // Same name-to-table switch as dtGetTable; an unmatched name leaves tableId as
            // ObjectId.Null.
            ObjectId tableId = ObjectId.Null;
            switch (_SymbolTableName.ToUpper())
            {
                case "LAYER":
                    tableId = _db.LayerTableId;
                    break;
                case "BLOCK":
                    tableId = _db.BlockTableId;
                    break;
                case "STYLE":
                    tableId = _db.TextStyleTableId;
                    break;
                case "LTYP":
                    tableId = _db.LinetypeTableId;
                    break;
                case "APPID":
                    tableId = _db.RegAppTableId;
                    break;
                case "DIMSTYLE":
                    tableId = _db.DimStyleTableId;
                    break;
                case "VIEWPORT":
                    tableId = _db.ViewportTableId;
                    break;
                case "VIEW":
                    tableId = _db.ViewTableId;
                    break;
                case "UCS":
                    tableId = _db.UcsTableId;
                    break;
            }

            using (SymbolTable table = _tr.GetObject(tableId, OpenMode.ForRead) as SymbolTable)
            {
                // Every record id of the table is gathered, and Database.Purge removes from the
                // collection those still in use, leaving only the purgeable ones.
                ObjectIdCollection oids = new ObjectIdCollection();
                foreach (ObjectId id in table)
                {
                    oids.Add(id);
                }
                _db.Purge(oids);
                // Erases what Purge left, gathers the remaining records again, purges again, and
                // repeats until Purge leaves nothing. Example: block A used only inside unused
                // block B goes in the second round, after B is erased in the first.
                while (oids.Count > 0)
                {
                    foreach (ObjectId id in oids)
                    {
                        using (SymbolTableRecord tableRecord = _tr.GetObject(id, OpenMode.ForWrite) as SymbolTableRecord)
                        {
                            // Erase(true) inside the caller's transaction, so aborting it restores
                            // the records.
                            tableRecord.Erase(true);
                        }
                    }
                    // A new collection is built for each round, holding only records that are not
                    // erased yet.
                    oids = new ObjectIdCollection();
                    foreach (ObjectId id in table)
                    {
                        // Erased records are skipped, so they are not offered to Purge a second
                        // time.
                        if (!id.IsErased)
                        {
                            oids.Add(id);
                        }
                    }
                    _db.Purge(oids);
                }
            }
        }

        /// <summary>
        /// Same three rounds over the same nine tables as dtPurge, appending the id of every purged
        /// record to the caller's collection; the records are also erased in the caller's
        /// transaction.
        /// </summary>
        internal static void dtPurgeGetToPurgeableItems(this Teigha.DatabaseServices.Database _db, Transaction _tr, ref ObjectIdCollection _purgeableObjects)
        {
            // The collection is never cleared, so ids the caller passed in stay at its start.
            for (int i = 0; i <= 2; i++)
            {
                _db.dtPurgeTableGetToPurgeItems(_tr, "BLOCK",ref _purgeableObjects);
                _db.dtPurgeTableGetToPurgeItems(_tr, "LAYER", ref _purgeableObjects);
                _db.dtPurgeTableGetToPurgeItems(_tr, "STYLE", ref _purgeableObjects);
                _db.dtPurgeTableGetToPurgeItems(_tr, "LTYP", ref _purgeableObjects);
                _db.dtPurgeTableGetToPurgeItems(_tr, "APPID", ref _purgeableObjects);
                _db.dtPurgeTableGetToPurgeItems(_tr, "DIMSTYLE", ref _purgeableObjects);
                _db.dtPurgeTableGetToPurgeItems(_tr, "VIEWPORT", ref _purgeableObjects);
                _db.dtPurgeTableGetToPurgeItems(_tr, "VIEW", ref _purgeableObjects);
                _db.dtPurgeTableGetToPurgeItems(_tr, "UCS", ref _purgeableObjects);
            }
        }
        /// <summary>
        /// Same loop as dtPurgeTable, with each purged id appended to _PurgeableObjects before its
        /// record is erased.
        /// </summary>
        internal static void dtPurgeTableGetToPurgeItems(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _SymbolTableName, ref ObjectIdCollection _PurgeableObjects)
        {
            ObjectId tableId = ObjectId.Null;
            switch (_SymbolTableName.ToUpper())
            {
                case "LAYER":
                    tableId = _db.LayerTableId;
                    break;
                case "BLOCK":
                    tableId = _db.BlockTableId;
                    break;
                case "STYLE":
                    tableId = _db.TextStyleTableId;
                    break;
                case "LTYP":
                    tableId = _db.LinetypeTableId;
                    break;
                case "APPID":
                    tableId = _db.RegAppTableId;
                    break;
                case "DIMSTYLE":
                    tableId = _db.DimStyleTableId;
                    break;
                case "VIEWPORT":
                    tableId = _db.ViewportTableId;
                    break;
                case "VIEW":
                    tableId = _db.ViewTableId;
                    break;
                case "UCS":
                    tableId = _db.UcsTableId;
                    break;
            }

            using (SymbolTable table = _tr.GetObject(tableId, OpenMode.ForRead) as SymbolTable)
            {
                ObjectIdCollection _ObjToPurge = new ObjectIdCollection();
                foreach (ObjectId id in table)
                {
                    _ObjToPurge.Add(id);
                }
                _db.Purge(_ObjToPurge);
                while (_ObjToPurge.Count > 0)
                {
                    foreach (ObjectId id in _ObjToPurge)
                    {
                        // Ids are appended in the order they are erased, round by round.
                        _PurgeableObjects.Add(id);
                        SymbolTableRecord tableRecord = _tr.GetObject(id, OpenMode.ForWrite) as SymbolTableRecord;
                        tableRecord.Erase(true);
                        tableRecord.Close();
                    }
                    _ObjToPurge = new ObjectIdCollection();
                    foreach (ObjectId id in table)
                    {
                        if (!id.IsErased)
                        {
                            _ObjToPurge.Add(id);
                        }
                    }
                    _db.Purge(_ObjToPurge);
                }
            }
        }  

        #endregion

        #region XREF Lösen und XRefBind

        /// <summary>
        /// - Binden aller Xrefs dieser Zeichnung.
        /// - Gesperrte Layer werden vorher entsperrt und danach wieder gesperrt.
        /// - Rückgabe: die Namen der Xrefs.
        /// </summary>
        /// <param name="_db"></param>
        /// <returns></returns>
        internal static List<string> dtXRefsBind(this Teigha.DatabaseServices.Database _db)
        {
            // Four transaction steps: unlock all layers and commit; collect the xref records;
            // reload and bind each xref in its own transaction; lock the layers that were unlocked
            // again and commit.
            ObjectIdCollection blkIds = new ObjectIdCollection();
            List<string> retXrefNames = new List<string>();
            List<string> LayerUnlockedlist = new List<string>();
            using (Transaction trAlTask = _db.TransactionManager.StartTransaction())
            {
                // Layers are unlocked before binding, and the names of the ones that were locked
                // are kept for the final step.
                LayerUnlockedlist = _db.dtLayerUnlockAll(trAlTask);
                trAlTask.Commit();
            }
            using (Transaction tr = _db.TransactionManager.StartTransaction())
            {
                // This transaction only reads the xref ids and ends without Commit.
                blkIds = _db.dtGetXrefs(tr);
            }

            // jede Referenz einzeln neu laden und binden
            foreach (ObjectId blkId in blkIds)
            {
                using (Transaction ltr = _db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord btr =
                    (BlockTableRecord)ltr.GetObject(blkId, OpenMode.ForWrite);

                    // The name is recorded before the bind is attempted, so a failed bind still
                    // appears in the returned list.
                    retXrefNames.Add(btr.Name);
                    // The bind runs only when the record is flagged as coming from an external or
                    // overlay reference.
                    bool isResolved = (btr.IsFromExternalReference || btr.IsFromOverlayReference);
                    // The record is closed before ReloadXrefs and BindXrefs act on it.
                    btr.Close();

                    ObjectIdCollection xrefId = new ObjectIdCollection();
                    xrefId.Add(blkId);
                    if (isResolved)
                    {
                        try
                        {
                            // Each xref is reloaded before it is bound, and BindXrefs receives
                            // true as its bind-mode argument; any exception for this xref is
                            // swallowed and the next one follows.
                            _db.ReloadXrefs(xrefId);
                            _db.BindXrefs(xrefId, true);
                        }
                        catch { }
                    }
                    ltr.Commit();
                }
            }
            using (Transaction trAlTask = _db.TransactionManager.StartTransaction())
            {
                // dtLayerLock's default locks exactly the names collected at the start.
                _db.dtLayerLock(trAlTask, LayerUnlockedlist);
                trAlTask.Commit();
            }
            return retXrefNames;
        }

        /// <summary>
        /// - Löst (entfernt) alle Xrefs, die direkt an dieser Zeichnung hängen.
        /// </summary>
        internal static void dtXrefLösen(this Teigha.DatabaseServices.Database _db)
        {
            // GetHostDwgXrefGraph(true) builds the xref graph of this drawing; only the direct
            // children of the root node are collected, i.e. xrefs attached to this drawing itself.
            XrefGraph xRefGraph = _db.GetHostDwgXrefGraph(true);
            ObjectIdCollection blkRefidCol = new ObjectIdCollection();
            // über den XrefGraph alle in der aktuellen Zeicnung aktiven Xbezüge listen
            for (int j = 0; j < xRefGraph.RootNode.NumOut; j++)
            {
                // Each child node's BlockTableRecordId is the xref's block definition, which
                // DetachXref takes.
                XrefGraphNode childNode = xRefGraph.RootNode.Out(j) as XrefGraphNode;
                blkRefidCol.Add(childNode.BlockTableRecordId);
            }
            // Xrefs lösen
            foreach (ObjectId blkId in blkRefidCol)
            {
                // Detaching happens after the loop over the graph, so the graph is not read while
                // xrefs are being removed.
                _db.DetachXref(blkId);
            }
            // falls es etwas aufzulösen gibt
            _db.ResolveXrefs(false, false);
        }

        /// <summary>
        /// - löse Bildobjekte von der Zeichnung.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        internal static void dtImageLösen(this Teigha.DatabaseServices.Database _db, Transaction _tr)
        {
            // The image dictionary is looked up by case-insensitive key; when it is missing,
            // nothing happens.
            ObjectId RasterImgDictId = _db.dtGetDBDictionary( _tr, "ACAD_IMAGE_DICT");
            Dictionary<ObjectId, string> RasterImageDefIDs = new Dictionary<ObjectId, string>();
            if(RasterImgDictId != ObjectId.Null)
            {
                using (DBDictionary dict = _tr.GetObject(RasterImgDictId, OpenMode.ForRead) as DBDictionary)
                {
                    foreach (Teigha.DatabaseServices.DBDictionaryEntry entry in dict)
                    {
                        // Each definition id is stored with its dictionary key, so the entries can
                        // later be removed by key and the definitions erased by id.
                        RasterImageDefIDs.Add(entry.Value, entry.Key);
                    }
                }
                // Holt alle Bildreferenzen
                ObjectIdCollection ids = _db.dtGetAllObjectIds(_tr, new List<Type> { typeof(RasterImage) });
                // Every RasterImage entity is erased first, so no image still points to a
                // definition when the definitions are removed.
                foreach (ObjectId Bildid in ids)
                {
                    // Opened with forceOpenOnLockedLayer = true, so images on locked layers go too.
                    RasterImage img = _tr.GetObject(Bildid, OpenMode.ForWrite, false, true) as RasterImage;
                    using (img)
                    {
                        img.Erase(true);
                    }
                }
                using(DBDictionary dict = _tr.GetObject(RasterImgDictId,OpenMode.ForWrite) as DBDictionary)
                {
                    // Entries are removed from the dictionary by key before the definitions are
                    // erased.
                    foreach(string str in RasterImageDefIDs.Values)
                    {
                        dict.Remove(str);
                    }
                    foreach(ObjectId rasterImgId in RasterImageDefIDs.Keys)
                    {
                        // Each definition is opened for write and erased inside the caller's
                        // transaction.
                        RasterImageDef rasterdef = _tr.GetObject(rasterImgId, OpenMode.ForWrite) as RasterImageDef;
                        using(rasterdef)
                        {
                            rasterdef.Erase();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// - Löst die Dwf-Referenzen wenn vorhanden.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        internal static void dtDwfLösen(this Teigha.DatabaseServices.Database _db, Transaction _tr)
        {
            // Find all DWF references
            ObjectId DwfDictId = ObjectId.Null;
            // Detaches every DWF underlay: references are erased first, then the definitions are
            // removed from their dictionary and erased.
            Dictionary<ObjectId, string> DwfDefIDs = new Dictionary<ObjectId, string>();
            // The named objects dictionary is opened for write because the DWF definition
            // dictionary is created when it is missing.
            using (DBDictionary dict = _tr.GetObject(_db.NamedObjectsDictionaryId, OpenMode.ForWrite) as DBDictionary)
            {
                string key = UnderlayDefinition.GetDictionaryKey(typeof(DwfDefinition));
                if (!dict.Contains(key))
                {
                    // Create the DWF definition dictionary: It doesn't currently exist.
                    using (DBDictionary newDict = new DBDictionary())
                    {
                        dict.SetAt(key, newDict);
                        // The new dictionary is handed to the transaction so it is undone if the
                        // caller aborts.
                        _tr.AddNewlyCreatedDBObject(newDict, true);
                    }
                }
                // GetAt after the create branch yields a valid id either way.
                DwfDictId = dict.GetAt(key);
            }
            if (DwfDictId != ObjectId.Null)
            {
                using (DBDictionary dict = _tr.GetObject(DwfDictId, OpenMode.ForRead) as DBDictionary)
                {
                    foreach (Teigha.DatabaseServices.DBDictionaryEntry entry in dict)
                    {
                        DwfDefinition defObj = _tr.GetObject(entry.Value, OpenMode.ForRead) as DwfDefinition;

                        using (defObj)
                        {
                            // Definition ids are stored with their keys for removal by key and
                            // erasing by id.
                            DwfDefIDs.Add(entry.Value, entry.Key);
                        }
                    }
                }
                // Only objects whose type is exactly DwfReference are collected, from every block
                // table record.
                ObjectIdCollection ids = _db.dtGetAllObjectIds(_tr, new List<Type> { typeof(DwfReference) });
                foreach (ObjectId id in ids)
                {
                    // Opened with forceOpenOnLockedLayer = true, so references on locked layers go too.
                    DBObject obj = _tr.GetObject(id, OpenMode.ForWrite, false, true);
                    using (obj)
                    {
                        obj.Erase(true);
                    }
                }
                using (DBDictionary dict = _tr.GetObject(DwfDictId, OpenMode.ForWrite) as DBDictionary)
                {
                    foreach (string str in DwfDefIDs.Values)
                    {
                        // Keys are removed first, then each definition is erased by id.
                        dict.Remove(str);
                    }
                    foreach (ObjectId objId in DwfDefIDs.Keys)
                    {
                        DBObject obj = _tr.GetObject(objId, OpenMode.ForWrite);
                        using (obj)
                        {
                            obj.Erase();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// - Löse Pdf-Referenzen wenn vorhanden.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        internal static void dtPdfLösen(this Teigha.DatabaseServices.Database _db, Transaction _tr)
        {
            // Find all PDF references
            ObjectId PdfDictId = ObjectId.Null;
            // Detaches every PDF underlay in the same steps as dtDwfLösen: create the definition
            // dictionary if missing, collect definitions, erase references, then remove and erase
            // the definitions.
            Dictionary<ObjectId, string> DEFobjects = new Dictionary<ObjectId, string>();

            // Opened for write because the PDF definition dictionary may have to be created.
            using (DBDictionary dict = _tr.GetObject(_db.NamedObjectsDictionaryId, OpenMode.ForWrite) as DBDictionary)
            {
                string key = UnderlayDefinition.GetDictionaryKey(typeof(PdfDefinition));
                if (!dict.Contains(key))
                {
                    // Create the PDF definition dictionary: It doesn't currently exist.
                    using (DBDictionary newDict = new DBDictionary())
                    {
                        dict.SetAt(key, newDict);
                        _tr.AddNewlyCreatedDBObject(newDict, true);
                    }
                }
                PdfDictId = dict.GetAt(key);
            }
            if (PdfDictId != ObjectId.Null)
            {
                using (DBDictionary dict = _tr.GetObject(PdfDictId, OpenMode.ForRead) as DBDictionary)
                {
                    foreach (Teigha.DatabaseServices.DBDictionaryEntry entry in dict)
                    {
                        // Each definition id is stored with its key for the two removal steps
                        // below.
                        DEFobjects.Add(entry.Value, entry.Key);
                    }
                }
                // Exact-type match: only PdfReference objects are erased.
                ObjectIdCollection ids = _db.dtGetAllObjectIds(_tr, new List<Type> { typeof(PdfReference) });
                foreach (ObjectId id in ids)
                {
                    // Opened with forceOpenOnLockedLayer = true, so references on locked layers go too.
                    DBObject obj = _tr.GetObject(id, OpenMode.ForWrite, false, true);
                    using (obj)
                    {
                        obj.Erase(true);
                    }
                }
                using (DBDictionary dict = _tr.GetObject(PdfDictId, OpenMode.ForWrite) as DBDictionary)
                {
                    // Dictionary entries are removed by key before the definitions themselves are
                    // erased.
                    foreach (string str in DEFobjects.Values)
                    {
                        dict.Remove(str);
                    }
                    foreach (ObjectId objId in DEFobjects.Keys)
                    {
                        DBObject obj = _tr.GetObject(objId, OpenMode.ForWrite);
                        using (obj)
                        {
                            obj.Erase();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// - Löst die Dgn-Referenzen wenn vorhanden.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        internal static void dtDgnLösen(this Teigha.DatabaseServices.Database _db, Transaction _tr)
        {
            // Find all DGN references
            ObjectId PdfDictId = ObjectId.Null;
            // Detaches every DGN underlay in the same steps as dtPdfLösen; the local named
            // PdfDictId holds the DGN definition dictionary id here.
            Dictionary<ObjectId, string> DEFobjects = new Dictionary<ObjectId, string>();
            using (DBDictionary dict = _tr.GetObject(_db.NamedObjectsDictionaryId, OpenMode.ForWrite) as DBDictionary)
            {
                // The key comes from GetDictionaryKey for DgnDefinition, so DGN entries are found
                // under their own key.
                string key = UnderlayDefinition.GetDictionaryKey(typeof(DgnDefinition));
                if (!dict.Contains(key))
                {
                    // Create the DGN definition dictionary: It doesn't currently exist.
                    using (DBDictionary newDict = new DBDictionary())
                    {
                        dict.SetAt(key, newDict);
                        _tr.AddNewlyCreatedDBObject(newDict, true);
                    }
                }
                PdfDictId = dict.GetAt(key);
            }
            if (PdfDictId != ObjectId.Null)
            {
                using (DBDictionary dict = _tr.GetObject(PdfDictId, OpenMode.ForRead) as DBDictionary)
                {
                    foreach (Teigha.DatabaseServices.DBDictionaryEntry entry in dict)
                    {
                        DEFobjects.Add(entry.Value, entry.Key);
                    }
                }
                // Exact-type match: only DgnReference objects are erased.
                ObjectIdCollection ids = _db.dtGetAllObjectIds(_tr, new List<Type> { typeof(DgnReference) });
                foreach (ObjectId id in ids)
                {
                    // Opened with forceOpenOnLockedLayer = true, so references on locked layers go too.
                    DBObject obj = _tr.GetObject(id, OpenMode.ForWrite, false, true);
                    using (obj)
                    {
                        obj.Erase(true);
                    }
                }
                using (DBDictionary dict = _tr.GetObject(PdfDictId, OpenMode.ForWrite) as DBDictionary)
                {
                    // Entries are removed by key, then the definitions are erased by id.
                    foreach (string str in DEFobjects.Values)
                    {
                        dict.Remove(str);
                    }
                    foreach (ObjectId objId in DEFobjects.Keys)
                    {
                        DBObject obj = _tr.GetObject(objId, OpenMode.ForWrite);
                        using (obj)
                        {
                            obj.Erase();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Methode zum Lösen aller Bezüge der Datenbank
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        internal static void dtLöseAllRefs(this Teigha.DatabaseServices.Database _db, Transaction _tr)
        {
            // Detaches in the order PDF, DWF, raster images, DGN, all in the caller's transaction,
            // then xrefs, which dtXrefLösen handles without a transaction argument.
            _db.dtPdfLösen(_tr);
            _db.dtDwfLösen(_tr);
            _db.dtImageLösen(_tr);
            _db.dtDgnLösen(_tr);
            _db.dtXrefLösen();
        }

        #endregion

        #region Sonstiges

        /// <summary>
        /// Methode zum Abrufen aller vorhanden DBDictionares - Database Dictionaries
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <returns></returns>
        internal static List<ObjectId> dtGetDBDictionaries(this Teigha.DatabaseServices.Database _db, Transaction _tr)
        {
            // Returns the value ids of the top-level entries of the named objects dictionary, in
            // the dictionary's order.
            List<ObjectId> retDictIds = new List<ObjectId>();
            using (DBDictionary nod = (DBDictionary)_tr.GetObject(_db.NamedObjectsDictionaryId, OpenMode.ForWrite, false))
            {
                foreach (Teigha.DatabaseServices.DBDictionaryEntry entry in nod)
                {
                    retDictIds.Add(entry.Value);
                }
                nod.Close();
            }
            return retDictIds;
        }

        /// <summary>
        /// Methode zum Abrufen der DBDictionares von der Datenbank
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <returns></returns>
        internal static ObjectId dtGetDBDictionary(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _Key)
        {
            ObjectId retDictId = ObjectId.Null; 
                    
            // Scans every top-level entry and compares keys upper-cased, e.g. "acad_image_dict"
            // finds "ACAD_IMAGE_DICT"; the scan does not stop at a hit, and an unknown key returns
            // ObjectId.Null.
            using (DBDictionary nod = (DBDictionary)_tr.GetObject(_db.NamedObjectsDictionaryId, OpenMode.ForWrite, false))
            {
                foreach (Teigha.DatabaseServices.DBDictionaryEntry entry in nod)
                {
                    if (entry.Key.ToUpper()== _Key.ToUpper())
                    {
                        retDictId = entry.Value;
                    }
                }
                nod.Close();
            }
            return retDictId;
        }

        /// <summary>
        /// Methode zum Setzen des aktuellen Layouts (CTAB)
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_LayoutName"></param>
        internal static void dtSetLayoutToCurrent(this Teigha.DatabaseServices.Database _db, string _LayoutName)
        {
            // CTAB is set while a transaction is open and then committed; the transaction itself
            // opens no objects.
            using (Transaction tr = _db.TransactionManager.StartTransaction())
            {
                Bricscad.ApplicationServices.Application.SetSystemVariable("CTAB", _LayoutName);
                tr.Commit();
            }
        }

        /// <summary>
        /// Methode zum Setzen des aktuellen Layouts (CTAB)
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_LayoutName"></param>
        internal static void dtSetLayoutToCurrent(this Teigha.DatabaseServices.Database _db, ObjectId _LayoutId, bool _IdIsBlocktableRecordId)
        {
            using (Transaction tr = _db.TransactionManager.StartTransaction())
            {
                ObjectId layoutId = _LayoutId;
                // When the id is a block table record id, the record's LayoutId is used. Example:
                // a paper space record id leads to its Layout object, whose name then goes to
                // CTAB.
                if (_IdIsBlocktableRecordId)
                {
                    BlockTableRecord btr = tr.GetObject(_LayoutId, OpenMode.ForRead) as BlockTableRecord;
                    layoutId = btr.LayoutId;
                    btr.Close();
                }
                // The layout is opened only to read its name; CTAB selects layouts by name.
                Layout layout = (Layout)tr.GetObject(layoutId, OpenMode.ForRead);
                string layoutName = layout.LayoutName;
                layout.Close();
                Bricscad.ApplicationServices.Application.SetSystemVariable("CTAB", layoutName);
                tr.Commit();
            }
        }

        /// <summary>
        /// Calls DrawingProperties.dtSetCostumProperties for one name and value inside a
        /// transaction it starts and commits.
        /// </summary>
        internal static void dtSetDwgProperty(this Teigha.DatabaseServices.Database _db, string _PropertyName, string _PropertyValue, bool _Overwrite)
        {
            using (Transaction tr = _db.TransactionManager.StartTransaction())
            {
                DrawingProperties.dtSetCostumProperties(_db, _PropertyName, _PropertyValue,_Overwrite);
                tr.Commit();
            }
        }
        /// <summary>
        /// All pairs are written in list order inside one transaction, committed once at the end.
        /// </summary>
        internal static void dtSetDwgProperties(this Teigha.DatabaseServices.Database _db, List<KeyValuePair<string, string>> _Properties, bool _Overwrite)
        {
            using (Transaction tr = _db.TransactionManager.StartTransaction())
            {
                foreach (KeyValuePair<string, string> kVP in _Properties)
                {
                    DrawingProperties.dtSetCostumProperties(_db, kVP.Key, kVP.Value, _Overwrite);
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Wraps one tag in a list and uses the must-have-all overload.
        /// </summary>
        internal static List<string> dtGetBlocksWithAttribute(this Teigha.DatabaseServices.Database _db, string _Attribute)
        {
            List<string> _Attributes = new List<string>();
            _Attributes.Add(_Attribute);
            return dtGetBlocksWithAttribute(_db, _Attributes);
        }
        /// <summary>
        /// Wraps one tag in a list and passes _MustHaveAll on.
        /// </summary>
        internal static List<string> dtGetBlocksWithAttribute(this Teigha.DatabaseServices.Database _db, string _Attribute, bool _MustHaveAll)
        {
            List<string> _Attributes = new List<string>();
            _Attributes.Add(_Attribute);
            return dtGetBlocksWithAttribute(_db, _Attributes,_MustHaveAll);
        }
        /// <summary>
        /// Returns the names of block table records, anonymous ones included, whose contents hold
        /// an AttributeDefinition for every requested tag. Tags compare without case, and a request
        /// ending in "*" matches by prefix. Example: requests "NAME" and "POS*" list a block with
        /// tags NAME and POS1 but not one with NAME alone.
        /// </summary>
        internal static List<string> dtGetBlocksWithAttribute(this Teigha.DatabaseServices.Database _db, List<string> _Attributes)
        {
            Dictionary<string, bool> _AttributeHitDictionary = new Dictionary<string, bool>();
            foreach (string _Att in _Attributes)
            {
                // Requests are stored upper-cased, so Dictionary.Add throws on two requests that
                // differ only in case, e.g. "Pos" and "POS".
                _AttributeHitDictionary.Add(_Att.ToUpper(), false);    
            }

            List<string> _BlockWithRequittedAtts = new List<string>();

            using (Transaction tr = _db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId banz in _db.dtGetBlockTableRecords(tr, true))
                {
                    // Every block table record from dtGetBlockTableRecords is scanned, in its own
                    // read-only open.
                    BlockTableRecord btre = tr.GetObject(banz, OpenMode.ForRead) as BlockTableRecord;
                    string _Blockname = btre.Name;
                    foreach (ObjectId attribDefId in btre)
                    {
                        // Each contained object is cast to Entity and its type compared exactly,
                        // so only plain AttributeDefinition objects are checked.
                        Entity ent = (Entity)tr.GetObject(attribDefId, OpenMode.ForRead);
                        if (ent.GetType() == typeof(AttributeDefinition))
                        {
                            // An exact tag match marks that request as found for the current
                            // block.
                            if (_AttributeHitDictionary.ContainsKey(((AttributeDefinition)ent).Tag.ToUpper()))
                            {
                                    _AttributeHitDictionary[((AttributeDefinition)ent).Tag.ToUpper()] = true;
                            }
                            else
                            {
                                foreach (string _WildCardString in _Attributes)
                                {
                                    // A pattern ending in "*" is a prefix match. For example,
                                    // "POS*" matches the tags "POS1" and "POSNR". The pattern
                                    // itself counts as found in this block.
                                    string _WildCardStringImDoubt = _WildCardString.Substring(0, _WildCardString.Length - 1);
                                    if (_WildCardString.EndsWith("*") && ((AttributeDefinition)ent).Tag.ToUpper().StartsWith(_WildCardStringImDoubt.ToUpper()))
                                    {
                                        _AttributeHitDictionary[_WildCardString.ToUpper()] = true;
                                        break;
                                    }
                                }
                            }
                        }
                        // Every contained entity is closed after its check, matched or not.
                        ent.Close();
                    }
                    btre.Close();

                    bool _BlockHatAlleAttribute = true;
                    // Every exact tag and every pattern must have been found, and every flag is
                    // reset before the next block.
                    foreach (string _Att in _Attributes)
                    {
                        // Checking and resetting happen in the same pass over the requests, so
                        // each block starts with all flags false.
                        if (!_AttributeHitDictionary[_Att.ToUpper()])
                        {
                            _BlockHatAlleAttribute = false;
                        }
                        _AttributeHitDictionary[_Att.ToUpper()] = false;
                    }
                    // A block is listed only when it has every exact tag and a match for every
                    // pattern.
                    if (_BlockHatAlleAttribute)
                    {
                        // The block is listed under the name read before its contents were
                        // scanned.
                        _BlockWithRequittedAtts.Add(_Blockname);
                    }
                }
                tr.Commit();
            }
            return _BlockWithRequittedAtts;
        } // _MustHaveAll ist true
        /// <summary>
        /// With _MustHaveAll true this hands over to the all-tags overload. Otherwise a block is
        /// listed when it holds at least one requested tag exactly; there is no "*" handling here,
        /// so "POS*" only matches a tag literally named "POS*".
        /// </summary>
        internal static List<string> dtGetBlocksWithAttribute(this Teigha.DatabaseServices.Database _db, List<string> _Attributes, bool _MustHaveAll)
        {
            if (_MustHaveAll)
            {
                return dtGetBlocksWithAttribute(_db, _Attributes);
            }
            
            Dictionary<string, bool> _AttributeHitDictionary = new Dictionary<string, bool>();
            foreach (string _Att in _Attributes)
            {
                _AttributeHitDictionary.Add(_Att.ToUpper(), false);    
            }

            List<string> _BlockWithRequittedAtts = new List<string>();

            using (Transaction tr = _db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId banz in _db.dtGetBlockTableRecords(tr, true))
                {
                    BlockTableRecord btre = tr.GetObject(banz, OpenMode.ForRead) as BlockTableRecord;
                    string _Blockname = btre.Name;
                    foreach (ObjectId attribDefId in btre)
                    {
                        Entity ent = (Entity)tr.GetObject(attribDefId, OpenMode.ForRead);
                        // A match needs a plain AttributeDefinition whose upper-cased tag is a
                        // requested key.
                        if (ent.GetType() == typeof(AttributeDefinition) &&  _AttributeHitDictionary.ContainsKey(((AttributeDefinition)ent).Tag.ToUpper()))
                        {
                            _AttributeHitDictionary[((AttributeDefinition)ent).Tag.ToUpper()] = true;
                        }
                        ent.Close();
                    }
                    btre.Close();

                    // Starts false and turns true at the first found request, so one matching tag
                    // is enough to list the block.
                    bool _BlockHatAlleAttribute = false;
                    foreach (string _Att in _Attributes)
                    {
                        if (_AttributeHitDictionary[_Att.ToUpper()])
                        {
                            _BlockHatAlleAttribute = true;
                        }
                        // Flags are reset for every request in the same loop, before the next
                        // block is scanned.
                        _AttributeHitDictionary[_Att.ToUpper()] = false;
                    }
                    if (_BlockHatAlleAttribute)
                    {
                        _BlockWithRequittedAtts.Add(_Blockname);
                    }
                }
                tr.Commit();
            }
            return _BlockWithRequittedAtts;
        } // _MustHaveAll ist false
        #endregion

        #region erbe's

        /// <summary>
        /// Methode zum Abrufen des CurrentSpace
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_om"></param>
        /// <returns></returns>
        internal static BlockTableRecord dtGetCurrentSpace(this Teigha.DatabaseServices.Database _db, OpenMode _om)
        {
            // Opens the block table with ObjectId.Open, outside any transaction; TileMode true
            // selects model space, false the paper space record, opened in the requested mode.
            BlockTable bt = null;
            BlockTableRecord ms = null;
            try
            {
                ObjectId id = _db.BlockTableId;
                bt = (BlockTable)id.Open(OpenMode.ForRead);
                if (_db.TileMode == true)
                {
                    ObjectId Mid = bt[BlockTableRecord.ModelSpace];
                    // The returned record is open outside any transaction, so the caller has to
                    // close it.
                    ms = (BlockTableRecord)Mid.Open(_om);
                }
                else
                {
                    ObjectId Pid = bt[BlockTableRecord.PaperSpace];
                    ms = (BlockTableRecord)Pid.Open(_om);
                }
            }
            catch { }
            finally
            {
                // The block table is closed in finally, whatever happened above.
                if (bt != null)
                    bt.Close();
            }
            return ms;
        }

        /// <summary>
        /// Methode zum Prüfen ob ein Blockname vorhanden ist. Wenn nicht vorhanden und _ShowMessage ist <b>true</b> wird eine Meldung darüber eingeblendet.
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_ed"></param>
        /// <param name="Blockname"></param>
        /// <param name="_showMessage"></param>
        /// <returns></returns>
        internal static bool dtBlockExist(this Teigha.DatabaseServices.Database _db, Bricscad.EditorInput.Editor _ed, string Blockname, bool _showMessage)
        {
            // Builds the message "\nBlock "name" " and inserts " NICHT " when the block is
            // missing, so the user sees "found" or "not found" in German.
            string Return = "\nBlock \"" + Blockname + "\" ";
            bool _blockExist = false;

            BlockTable bt = null;
            try
            {
                ObjectId id = _db.BlockTableId;
                bt = (BlockTable)id.Open(OpenMode.ForRead);
                // The indexer throws for unknown names; the catch leaves _blockExist false.
                ObjectId btrid = bt[Blockname];
                if (!btrid.IsNull)
                {
                    _blockExist = true;    
                }
            }
            catch { }
            finally
            {
                if (bt != null)
                    bt.Close();
            }

            if (!_blockExist)
            {
                Return += " NICHT ";
            }
            Return += "gefunden.";
            if (_showMessage)
            {
                // The message goes to the editor only when _showMessage is true; the return value
                // is the same either way.
                _ed.WriteMessage(Return);
            }
            return _blockExist;
        }

        /// <summary>
        /// Verschieben der Entities eines Layers auf einen anderen Layer
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_vonLayer"></param>
        /// <param name="_nachLayer"></param>
        internal static void dtMergeLayer(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _vonLayer, string _nachLayer)
        {
            // Uses every object id in the drawing as candidates, attribute references included, so
            // the whole drawing is searched.
            _db.dtMergeLayer(_tr, _vonLayer, _nachLayer, _db.dtGetAllObjectIds(_tr));
        }

        /// <summary>
        /// Verschieben der Entities eines Layers auf einen anderen Layer
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_vonLayer"></param>
        /// <param name="_nachLayer"></param>
        internal static void dtMergeLayer(this Teigha.DatabaseServices.Database _db, Transaction _tr, string _vonLayer, string _nachLayer,  ObjectIdCollection _EntityIdsForChangeLayer)
        {
            // dtGetLayerTableRecord opens the source layer for write and gives null for an unknown
            // name; the move itself is done by the LayerTableRecord extension dtLayerMergeTo,
            // limited to the given ids.
            LayerTableRecord _vonLayerInfo = _db.dtGetLayerTableRecord(_tr, _vonLayer);
            _vonLayerInfo.dtLayerMergeTo(_tr, _nachLayer, _EntityIdsForChangeLayer);
            _vonLayerInfo.Close();
        }

        /// <summary>
        /// Verschieben der Entities eines Layers auf einen anderen Layer
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_vonLayer"></param>
        /// <param name="_nachLayer"></param>
        internal static void dtMergeLayer(this Teigha.DatabaseServices.Database _db, Transaction _tr, ObjectId _vonLayerId, ObjectId _nachLayerId)
        {
            // Uses every object id in the drawing as candidates and goes on by layer id.
            _db.dtMergeLayer(_tr, _vonLayerId, _nachLayerId, _db.dtGetAllObjectIds(_tr));
        }

        /// <summary>
        /// Verschieben der Entities eines Layers auf einen anderen Layer
        /// </summary>
        /// <param name="_db"></param>
        /// <param name="_tr"></param>
        /// <param name="_vonLayer"></param>
        /// <param name="_nachLayer"></param>
        internal static void dtMergeLayer(this Teigha.DatabaseServices.Database _db, Transaction _tr, ObjectId _vonLayerId, ObjectId _nachLayerId,  ObjectIdCollection _EntityIdsForChangeLayer)
        {
            // The source layer is opened for read here, unlike the by-name overload, and passed to
            // dtLayerMergeTo with the target layer id.
            LayerTableRecord _vonLayerInfo = (LayerTableRecord)_tr.GetObject(_vonLayerId, OpenMode.ForRead);
            _vonLayerInfo.dtLayerMergeTo(_tr, _nachLayerId, _EntityIdsForChangeLayer);
            _vonLayerInfo.Close();
        }

        #endregion
    }
} 
