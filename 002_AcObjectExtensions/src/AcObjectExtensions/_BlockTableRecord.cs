/*
 * Extension methods that add entities and block references to block table records, copy and sync
 * attribute definitions, change draw order, clone block definitions, and collect or count block
 * references. Insert overloads either use the caller's transaction or start and commit their own
 * on the owner's database, and all of them append through dtAppendEntity, which adds only objects
 * that have no ObjectId yet. Reference lookups are built on dtGetBlockreferencies, which the
 * view-state filter, the nested count and the database-wide listing all call. GetOwners walks
 * upward through the block definitions that contain a reference until it reaches a layout or model
 * space. OwnerByBlockreference records the definition, reference and owner ids of one reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AcObjectExtensions
{
    /// <summary>
    /// extend BA BlockTableRecord with some useful methods
    /// </summary>
    internal static class _BlockTableRecord
    {
        #region "Insert Entities and BlockReferenties"

        /// <summary>
        /// append an entity to a blocktablerecordobjekt
        /// </summary>
        /// <param name="_Owner">owner to append to</param>
        /// <param name="_tr">active transaction</param>
        /// <param name="_ent">entity to append</param>
        /// <returns>ObjectID</returns>
        internal static Teigha.DatabaseServices.ObjectId dtAppendEntity(
            this Teigha.DatabaseServices.BlockTableRecord _Owner,
            Teigha.DatabaseServices.Transaction _tr,
            Teigha.DatabaseServices.Entity _ent) {
            // An entity that already has an id is taken as already added, so its existing id is
            // returned unchanged; calling this twice with the same entity appends it only once.
            if (_ent.ObjectId == Teigha.DatabaseServices.ObjectId.Null) {
                _Owner.AppendEntity(_ent);
                // AddNewlyCreatedDBObject binds the new entity to the transaction, so a commit
                // keeps it and an abort drops it; it must come after AppendEntity, which gives the
                // entity its id.
                _tr.AddNewlyCreatedDBObject(_ent, true);
            }
            // After a fresh append this is the newly assigned id; for an entity skipped by the
            // guard it is the id it already had.
            return _ent.ObjectId;
        }

        /// <summary>
        /// append entities to a blocktablerecordobjekt
        /// </summary>
        /// <param name="_OwnerBtr">owner to append to</param>
        /// <param name="_tr">actice transaction</param>
        /// <param name="_ents">entities to append</param>
        /// <returns>Objectids</returns>
        internal static List<Teigha.DatabaseServices.ObjectId> dtAppendEntity(
            this Teigha.DatabaseServices.BlockTableRecord _OwnerBtr, 
            Teigha.DatabaseServices.Transaction _tr, 
            List<Teigha.DatabaseServices.Entity> _ents) {
            // The result matches the input one to one and in the same order; an empty list gives
            // an empty result, and entities already in a database add their existing ids.
            List<Teigha.DatabaseServices.ObjectId> retValue = new List<Teigha.DatabaseServices.ObjectId>();
            foreach (Teigha.DatabaseServices.Entity _ent in _ents) {
                retValue.Add(dtAppendEntity(_OwnerBtr, _tr, _ent));
            }
            return retValue;
        }

        /// <summary>
        /// insert a block reference in the current space (modelspace or zoom space)
        /// in the current database
        /// </summary>
        /// <param name="_ed">current editor to work with</param>
        /// <param name="_tr">active transaction</param>
        /// <param name="_BlockTableRecordId">blocktable to insert</param>
        /// <param name="_AskForRotate">ask for rotation</param>
        /// <returns>ObjetId of inserted block reference</returns>
        internal static Teigha.DatabaseServices.ObjectId dtInsert(
            this Bricscad.EditorInput.Editor _ed,
            Teigha.DatabaseServices.Transaction _tr,
            Teigha.DatabaseServices.ObjectId _BlockTableRecordId,
            bool _AskForRotate) {
            // Delegates to the full overload with no attribute values, so only the attribute
            // defaults from dtAddBlockAttributes apply.
            return dtInsert(_ed,_tr,_BlockTableRecordId,null,_AskForRotate);
        }
        
        /// <summary>
        /// insert a block reference in the current space (modelspace or zoom space)
        /// in the current database
        /// </summary>
        /// <param name="_ed">current editor to work with</param>
        /// <param name="_tr">active transaction</param>
        /// <param name="_BlockTableRecordId">blocktable to insert</param>
        /// <returns>ObjetId of inserted block reference</returns>
        internal static Teigha.DatabaseServices.ObjectId dtInsert(
            this Bricscad.EditorInput.Editor _ed,
            Teigha.DatabaseServices.Transaction _tr,
            Teigha.DatabaseServices.ObjectId _BlockTableRecordId) {
            // Shortest form: no attribute values, and the user is always asked for a rotation.
            return dtInsert(_ed, _tr, _BlockTableRecordId, null, true);
        }
        
        /// <summary>
        /// insert a block reference in the current space (modelspace or zoom space)
        /// in the current database
        /// </summary>
        /// <param name="_ed">current editor to work with</param>
        /// <param name="_tr">active transaction</param>
        /// <param name="_BlockTableRecordId">blocktable to insert</param>
        /// <param name="_NewAttValues">values of existing attributes to change</param>
        /// <param name="_AskForRotate">ask for rotation</param>
        /// <returns>ObjetId of inserted block reference</returns>
        internal static Teigha.DatabaseServices.ObjectId dtInsert(
            this Bricscad.EditorInput.Editor _ed,
            Teigha.DatabaseServices.Transaction _tr,
            Teigha.DatabaseServices.ObjectId _BlockTableRecordId,
            Dictionary<string, string> _NewAttValues,
            bool _AskForRotate) {
            // Stays ObjectId.Null when the placement drag is not confirmed or when anything in the
            // try block throws, because the empty catch swallows it; callers test for Null instead
            // of catching.
            Teigha.DatabaseServices.ObjectId retValue = Teigha.DatabaseServices.ObjectId.Null;
           
            // The target space comes from the database that owns the block definition, not from
            // the editor. It is fetched before the try so the finally block can close it on every
            // path.
            Teigha.DatabaseServices.BlockTableRecord currentSpace = _Database.dtGetCurrentSpace(_BlockTableRecordId.Database, _tr);

            try {
                // start jigging the block
                Teigha.Geometry.Point3d ipt = new Teigha.Geometry.Point3d(0, 0, 0);
                // The reference is built in memory at the origin; the jig moves it to the point
                // the user picks during Drag, so ipt is only a starting value.
                Teigha.DatabaseServices.BlockReference tmpBr = new Teigha.DatabaseServices.BlockReference(
                    ipt, _BlockTableRecordId);
                BlockRefJig JigBlockRef_ = new BlockRefJig(tmpBr);
 
                Bricscad.EditorInput.PromptResult pr = _ed.Drag(JigBlockRef_);
                // A drag that ends with status Other is run once more; if the second attempt also
                // ends Other, or with any status but OK, nothing is inserted and Null is returned.
                if (pr.Status == Bricscad.EditorInput.PromptStatus.Other)
                    pr = _ed.Drag(JigBlockRef_);
                if (pr.Status == Bricscad.EditorInput.PromptStatus.OK) {
                    // jig rotation
                    double markerDegree = 0;

                    // Rotation is optional: if the rotation drag is not confirmed, markerDegree
                    // stays 0 and the block is still inserted, unrotated, instead of the insert
                    // being abandoned.
                    if (_AskForRotate) {
                        // The jig is given the same tmpBr instance that was placed, so it starts
                        // from the picked insertion point; the string is the prompt the jig shows.
                        BlockJigRotate blockJigRotate = new BlockJigRotate(tmpBr, "\nDrehwinkel: ");
                        Bricscad.EditorInput.PromptResult prot = _ed.Drag(blockJigRotate);
                        // set the path
                        if (prot.Status == Bricscad.EditorInput.PromptStatus.OK) {
                            // The jig's final angle is copied out and later assigned to
                            // br.Rotation, so it is used in the units Rotation expects.
                            markerDegree = blockJigRotate.mActualRotation;
                        }
                    }

                    // The reference is appended to the current space before rotation, scale and
                    // attributes are set, so it already has an id and belongs to the caller's
                    // transaction when attribute references are added.
                    currentSpace.dtAppendEntity(_tr, tmpBr);

                    // br is the same object as tmpBr; the using block ends this method's handle on
                    // it, while the appended object stays with the caller's transaction, which has
                    // to be committed for the insert to persist.
                    using (Teigha.DatabaseServices.BlockReference br = tmpBr) {
                        br.Rotation = markerDegree;
                        Teigha.Geometry.Scale3d scale = new Teigha.Geometry.Scale3d(1, 1, 1);
                        // Scale is reset to 1 on every axis whatever the jig left behind, so
                        // placed references always have unit scale.
                        br.ScaleFactors = scale;
 
                        // add the BlockAttributes...
                        br.dtAddBlockAttributes(_tr);

                        // change value of attribute(s) and set it
                        if ((_NewAttValues != null) && (_NewAttValues.Count > 0))
                            _AttributeCollection.dtSetAttributes(br.AttributeCollection, _tr, _NewAttValues);

                        // Set only on the OK path, after attributes are written, so a returned id
                        // means the reference and its attributes were added in the caller's
                        // transaction.
                        retValue = br.Id;
                    }
                }
            }
            catch {
            }
            finally {
                // Runs on success, on cancel and after a swallowed exception, so the current space
                // is closed on every path through the method.
                if (currentSpace != null)
                    currentSpace.Close();
            }

            return retValue;
        }

        /// <summary>
        /// insert a block reference in blocktablerecordspace
        /// </summary>
        /// <param name="_btr">block tablerecord source</param>
        /// <param name="_tr">active transaction</param>
        /// <param name="_ipt">insert point</param>
        /// <returns></returns>
        internal static Teigha.DatabaseServices.BlockReference dtInsert(
            this Teigha.DatabaseServices.BlockTableRecord _btr,
            Teigha.DatabaseServices.Transaction _tr,
            Teigha.Geometry.Point3d _ipt) {
            
            // This overload always targets model space of the definition's database, not the
            // current space, and returns the reference object itself instead of its id.
            Teigha.DatabaseServices.BlockReference retvalue = new Teigha.DatabaseServices.BlockReference(_ipt, _btr.ObjectId);
            Teigha.DatabaseServices.BlockTableRecord btr = _Database.dtGetModelSpace(_btr.Database, _tr);
            // Appended within the caller's transaction; nothing is committed here, so the caller
            // decides whether the insert persists.
            btr.dtAppendEntity(_tr, retvalue);
            btr.Close();
            // Attribute references are added only after the append and after model space is
            // closed, working on the returned reference itself.
            retvalue.dtAddBlockAttributes(_tr);
            return retvalue;
        }

        /// <summary>
        /// insert a blockreference in a blocktablerecord
        /// </summary>
        /// <param name="_btr">block tablerecord source</param>
        /// <param name="_ipt">insertion point</param>
        /// <returns>BlockReference-Id</returns>
        internal static Teigha.DatabaseServices.ObjectId dtInsert(
            this Teigha.DatabaseServices.BlockTableRecord _btr, 
            Teigha.Geometry.Point3d _ipt,
            Teigha.DatabaseServices.BlockTableRecord _Owner) {
            // An empty layer name makes the fuller overload place the reference on the database's
            // current layer.
            return dtInsert(_btr, _ipt, "", _Owner);
        }

        /// <summary>
        /// insert a blockreference in a blocktablerecord
        /// </summary>
        /// <param name="_btr">block tablerecord source</param>
        /// <param name="_ipt">insertion point</param>
        /// <param name="_LayerName">Layername of BlockReference</param>
        /// <returns>BlockReference-Id</returns>
        internal static Teigha.DatabaseServices.ObjectId dtInsert(
            this Teigha.DatabaseServices.BlockTableRecord _btr, 
            Teigha.Geometry.Point3d _ipt,
            string _LayerName,
            Teigha.DatabaseServices.BlockTableRecord _Owner) {

            // This and the following overloads start and commit their own transaction on the
            // owner's database; the source definition and the owner are passed in already open.
            Teigha.DatabaseServices.ObjectId retValue = Teigha.DatabaseServices.ObjectId.Null;
            Teigha.DatabaseServices.BlockReference br = new Teigha.DatabaseServices.BlockReference( _ipt, _btr.ObjectId);
            Teigha.DatabaseServices.Database db = _Owner.Database;

            using (Teigha.DatabaseServices.Transaction _tr = db.TransactionManager.StartTransaction()) {
                Teigha.DatabaseServices.ObjectId lid = Teigha.DatabaseServices.ObjectId.Null;
                // Layer resolution: an empty name uses Clayer; a name that is not found is
                // created; if creation returns Null an error is printed and Clayer is used. For
                // example "WALLS" missing and created gives the new layer's id, and a failed
                // creation falls back to the current layer.
                if (_LayerName == "")
                    lid = db.Clayer;
                else {
                    lid = _Database.dtGetLayerTableRecordId(db, _tr, _LayerName);
                    if (lid == Teigha.DatabaseServices.ObjectId.Null) {
                        lid = _Database.dtAddLayer(db, _tr, _LayerName);
                        if (lid == Teigha.DatabaseServices.ObjectId.Null) {
                            AcMain.ErrorHandler.PrintError(new Exception("Layer konnte nicht erzeugt werden"));
                            lid = db.Clayer;
                        }
                    }
                }
                // The layer is set before the append so the reference is on the right layer when
                // it enters the database.
                br.LayerId = lid;
                // The append runs in this method's transaction, so it is committed together with
                // the attribute references below.
                retValue = _Owner.dtAppendEntity(_tr, br);

                // Attribute references are created after the append and before Commit, so one
                // commit stores the reference and its attributes together.
                br.dtAddBlockAttributes(_tr);
                
                // Without this commit, disposing the transaction at the end of the using block
                // rolls back both the reference and its attributes.
                _tr.Commit();
            }

            return retValue;
        }

        /// <summary>
        /// insert a blockreference in a blocktablerecord
        /// </summary>
        /// <param name="_btr">block tablerecord source</param>
        /// <param name="_ipt">insertion point</param>
        /// <param name="_LayerName">Layername of BlockReference</param>
        /// <param name="_ScaleFActor">Scale Factor</param>
        /// <returns>BlockReference-Id</returns>
        internal static Teigha.DatabaseServices.ObjectId dtInsert(
            this Teigha.DatabaseServices.BlockTableRecord _btr, 
            Teigha.Geometry.Point3d _ipt,
            string _LayerName,
            double _ScaleFActor,
            Teigha.DatabaseServices.BlockTableRecord _Owner) {

            // Same flow as the layer-only overload, with a uniform scale applied before the
            // append.
            Teigha.DatabaseServices.ObjectId retValue = Teigha.DatabaseServices.ObjectId.Null;
            Teigha.DatabaseServices.BlockReference br = new Teigha.DatabaseServices.BlockReference( _ipt, _btr.ObjectId);
            Teigha.DatabaseServices.Database db = _Owner.Database;

            using (Teigha.DatabaseServices.Transaction _tr = db.TransactionManager.StartTransaction()) {
                Teigha.DatabaseServices.ObjectId lid = Teigha.DatabaseServices.ObjectId.Null;
                if (_LayerName == "")
                    lid = db.Clayer;
                else {
                    lid = _Database.dtGetLayerTableRecordId(db, _tr, _LayerName);
                    if (lid == Teigha.DatabaseServices.ObjectId.Null) {
                        lid = _Database.dtAddLayer(db, _tr, _LayerName);
                        if (lid == Teigha.DatabaseServices.ObjectId.Null) {
                            AcMain.ErrorHandler.PrintError(new Exception("Layer konnte nicht erzeugt werden"));
                            lid = db.Clayer;
                        }
                    }
                }
                br.LayerId = lid;
                // Scale3d with one value sets X, Y and Z alike; for example 2.5 gives (2.5, 2.5,
                // 2.5).
                br.ScaleFactors = new Teigha.Geometry.Scale3d(_ScaleFActor);
                retValue = _Owner.dtAppendEntity(_tr, br);

                br.dtAddBlockAttributes(_tr);

                _tr.Commit();
            }

            return retValue;
        }

        /// <summary>
        /// insert a blockreference in a blocktablerecord
        /// </summary>
        /// <param name="_btr">block tablerecord source</param>
        /// <param name="_ipt">insertion point</param>
        /// <param name="_rotation">rotation of blockreference</param>
        /// <returns>BlockReference-Id</returns>
        internal static Teigha.DatabaseServices.ObjectId dtInsert(
            this Teigha.DatabaseServices.BlockTableRecord _btr, 
            Teigha.Geometry.Point3d _ipt,
            double _rotation,
            Teigha.DatabaseServices.BlockTableRecord _Owner) {

            // The rotation overloads do no layer lookup and add no attribute references; they only
            // append the reference and commit.
            Teigha.DatabaseServices.ObjectId oid = Teigha.DatabaseServices.ObjectId.Null;
            Teigha.DatabaseServices.BlockReference br = new Teigha.DatabaseServices.BlockReference( _ipt, _btr.ObjectId);
            // Rotation is set on the in-memory reference before it is added, so no write-open is
            // needed afterwards.
            br.Rotation = _rotation;
            
            Teigha.DatabaseServices.Database db = _Owner.Database;
            using ( Teigha.DatabaseServices.Transaction _tr = db.TransactionManager.StartTransaction()) {
                // dtAppendEntity gives the new id; if the transaction is not committed, that id no
                // longer refers to a stored object.
                oid = _Owner.dtAppendEntity(_tr, br);
                _tr.Commit();
            }
            
            return oid;
        }

        /// <summary>
        /// insert a blockreference in a blocktablerecord
        /// </summary>
        /// <param name="_btr">block tablerecord source</param>
        /// <param name="_ipt">insertion point</param>
        /// <param name="_rotation">rotation of blockreference</param>
        /// <param name="_ScaleFActor">Scale Factor</param>
        /// <returns>BlockReference-Id</returns>
        internal static Teigha.DatabaseServices.ObjectId dtInsert(
            this Teigha.DatabaseServices.BlockTableRecord _btr, 
            Teigha.Geometry.Point3d _ipt,
            double _rotation,
            double _ScaleFActor,
            Teigha.DatabaseServices.BlockTableRecord _Owner) {

            Teigha.DatabaseServices.ObjectId oid = Teigha.DatabaseServices.ObjectId.Null;
            Teigha.DatabaseServices.BlockReference br = new Teigha.DatabaseServices.BlockReference( _ipt, _btr.ObjectId);
            // The same factor is given for each axis, so the scale stays uniform; for example 0.5
            // halves the block in all three directions.
            Teigha.Geometry.Scale3d scale = new Teigha.Geometry.Scale3d(_ScaleFActor, _ScaleFActor, _ScaleFActor);
            br.Rotation = _rotation;
            br.ScaleFactors = scale;
            
            Teigha.DatabaseServices.Database db = _Owner.Database;
            // Rotation and scale are already on the object, so the transaction only covers the
            // append and the commit.
            using (Teigha.DatabaseServices.Transaction _tr = db.TransactionManager.StartTransaction()) {
                oid = _Owner.dtAppendEntity(_tr, br);
                _tr.Commit();
            }
            
            return oid;
        }

        /// <summary>
        /// copys attdefs from _copyByBtr to block table rec
        /// </summary>
        /// <param name="_btr">direction of copy</param>
        /// <param name="_tr">transaction</param>
        /// <param name="_copyByBtrId">direction from copy</param>
        internal static void dtCopyAttributeDefinitionsBy(
            this Teigha.DatabaseServices.BlockTableRecord _btr, 
            Teigha.DatabaseServices.Transaction _tr,
            Teigha.DatabaseServices.ObjectId _copyByBtrId) {            

            // The source record is opened for read through the caller's transaction, handed to the
            // record-based overload, and closed once the copy is done.
            Teigha.DatabaseServices.BlockTableRecord _currBtr = (Teigha.DatabaseServices.BlockTableRecord)_tr.GetObject(_copyByBtrId, Teigha.DatabaseServices.OpenMode.ForRead);

            dtCopyAttributeDefinitionsBy(_btr, _tr, _currBtr);

            _currBtr.Close();
        }

        /// <summary>
        /// copys attdefs from _copyByBtr to block table rec
        /// </summary>
        /// <param name="_btr">direction of copy</param>
        /// <param name="_tr">transaction</param>
        /// <param name="_copyByBtr">direction from copy</param>
        internal static void dtCopyAttributeDefinitionsBy(
            this Teigha.DatabaseServices.BlockTableRecord _btr, 
            Teigha.DatabaseServices.Transaction _tr,
            Teigha.DatabaseServices.BlockTableRecord _copyByBtr) {
 
            // First pass: collect the upper-cased tags of the target's existing attribute
            // definitions, so the copy skips tags the target already has, ignoring case; a target
            // tag "Name" blocks a source tag "NAME".
            List<string> _AttTags = new List<string>();
            Teigha.DatabaseServices.Entity _ent;
            foreach (Teigha.DatabaseServices.ObjectId eid in _btr) {
                _ent = (Teigha.DatabaseServices.Entity)_tr.GetObject(eid, Teigha.DatabaseServices.OpenMode.ForRead);
                // The exact-type comparison counts only objects whose runtime type is exactly
                // AttributeDefinition; derived types are not matched.
                if (_ent.GetType() == typeof(Teigha.DatabaseServices.AttributeDefinition)) {
                    _AttTags.Add(((Teigha.DatabaseServices.AttributeDefinition)_ent).Tag.ToUpper());
                }
                // Each opened entity is closed right after its tag is read, so no target entity
                // stays open during the copy pass.
                _ent.Close();
            }
            Teigha.DatabaseServices.Entity _entX;
            Teigha.DatabaseServices.AttributeDefinition _attDef;
            foreach (Teigha.DatabaseServices.ObjectId eid in _copyByBtr) {
                _entX = (Teigha.DatabaseServices.Entity)_tr.GetObject(eid, Teigha.DatabaseServices.OpenMode.ForRead);
                // The tag list is not extended during this second pass, so two source definitions
                // with the same new tag are both copied.
                if ((_entX.GetType() == typeof(Teigha.DatabaseServices.AttributeDefinition)) &&
                    (!_AttTags.Contains(((Teigha.DatabaseServices.AttributeDefinition)_entX).Tag.ToUpper()))) {
                    // Clone gives an unattached copy with the source's properties and position;
                    // dtAppendEntity then adds it to the target and registers it with the
                    // transaction.
                    _attDef = (Teigha.DatabaseServices.AttributeDefinition)_entX.Clone();
                    _btr.dtAppendEntity(_tr, _attDef);
                    _attDef.Close();
                }
                _entX.Close();
            }
        }

        #endregion

        #region "Block Attributes"

        /// <summary>
        /// collects all AttributeDefinition-Ids and Tags from a blocktablerecord object
        /// </summary>
        /// <param name="_btr">blocktablerecord object</param>
        /// <param name="_tr">active transaction</param>
        /// <returns>Dictionary of Attribute-Ids and Tag values</returns>
        internal static Dictionary<Teigha.DatabaseServices.ObjectId, string> dtGetAttributeDefinitions(
            this Teigha.DatabaseServices.BlockTableRecord _btr, 
            Teigha.DatabaseServices.Transaction _tr) {
            // Delegates with constant attribute definitions included.
            return dtGetAttributeDefinitions(_btr,_tr, true);
        }

        /// <summary>
        /// collects all AttributeDefinition-Ids and Tags from a blocktablerecord object
        /// </summary>
        /// <param name="_btr">blocktablerecord object</param>
        /// <param name="_tr">active transaction</param>
        /// <param name="_IncludeConstantAttributes">include Constant Attributes?</param>
        /// <returns>Dictionary of Attribute-Ids and Tag values</returns>
        internal static Dictionary<Teigha.DatabaseServices.ObjectId, string> dtGetAttributeDefinitions(
            this Teigha.DatabaseServices.BlockTableRecord _btr, 
            Teigha.DatabaseServices.Transaction _tr,
            bool _IncludeConstantAttributes) {

            // Keys are the definitions' ids and values their tags as stored, not upper-cased; an
            // empty record gives an empty dictionary.
            Dictionary<Teigha.DatabaseServices.ObjectId, string> atts = new Dictionary<Teigha.DatabaseServices.ObjectId, string>();
            Teigha.DatabaseServices.Entity ent; 
 
            foreach (Teigha.DatabaseServices.ObjectId eid in _btr) {
                ent = (Teigha.DatabaseServices.Entity)_tr.GetObject(eid, Teigha.DatabaseServices.OpenMode.ForRead);
                try {
                    if (ent.GetType() == typeof(Teigha.DatabaseServices.AttributeDefinition)) {
                        // Constant definitions are added only when the flag is set; non-constant
                        // ones are always added.
                        if (((Teigha.DatabaseServices.AttributeDefinition)ent).Constant) {
                            if (_IncludeConstantAttributes)
                                atts.Add(eid, ((Teigha.DatabaseServices.AttributeDefinition)ent).Tag);
                        }
                        else {
                            atts.Add(eid, ((Teigha.DatabaseServices.AttributeDefinition)ent).Tag);
                        }
                    }
                }
                finally {
                    // Each entity opened in the loop is disposed in finally, so it is released
                    // even if the type check or Add throws.
                    if(ent != null) ent.Dispose();
                }
            }
            return atts;
        }

        #region "TransactionENV"

        /// <summary>
        /// adds attdefs as attributes from a blockrecord into a btr
        /// </summary>
        /// <param name="_btr">btr to get attributes</param>
        /// <param name="_tr">actual transaction</param>
        /// <param name="_AttdefObjects">attribute definition to add to _btr</param>
        internal static void dtAddAttributes(
            this Teigha.DatabaseServices.BlockTableRecord _btr,
            Teigha.DatabaseServices.Transaction _tr, 
            List<Teigha.DatabaseServices.AttributeDefinition> _AttdefObjects) {

            // Input definitions are keyed by upper-case tag; two inputs whose tags differ only in
            // case make Hashtable.Add throw before the record is checked or changed.
            System.Collections.Hashtable attdefsToAdd = new System.Collections.Hashtable();
            foreach (Teigha.DatabaseServices.AttributeDefinition ent in _AttdefObjects) {
                attdefsToAdd.Add(ent.Tag.ToUpper(), ent);
            }

            // criteria tests
            if (((Teigha.DatabaseServices.DBObject)_btr).IsAProxy ||
                ((Teigha.DatabaseServices.DBObject)_btr).IsErased ||
                _btr.IsFromExternalReference ||
                _btr.IsFromOverlayReference ||
                _btr.IsLayout) 
                return;

            // A second table holds the tags still to be added, so tags found in the record can be
            // removed from it while attdefsToAdd stays whole for lookups.
            System.Collections.Hashtable cloneAttsTags = new System.Collections.Hashtable();
            foreach (string key in attdefsToAdd.Keys) {
                cloneAttsTags.Add(key, attdefsToAdd[key]);
            }

            // Every entity in the record is scanned; non-definitions keep an empty tag, and only
            // tags present in the input table are removed from the pending set.
            foreach (Teigha.DatabaseServices.ObjectId id in _btr) {
                Teigha.DatabaseServices.Entity ent = (Teigha.DatabaseServices.Entity)
                    _tr.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead);
                string atttag = "";
                if (ent.GetType() == typeof(Teigha.DatabaseServices.AttributeDefinition)) {
                    atttag = ((Teigha.DatabaseServices.AttributeDefinition)ent).Tag;
                }
                ent.Close();
                if (attdefsToAdd.Contains(atttag.ToUpper()))
                    cloneAttsTags.Remove(atttag.ToUpper());
            }

            // For each tag not yet present, a clone of the input definition is appended and then
            // every reference to this block gets a matching attribute reference, so existing
            // inserts show the new attribute.
            if (cloneAttsTags.Count > 0) {
                foreach (string key in cloneAttsTags.Keys) {
                    Teigha.DatabaseServices.AttributeDefinition newAtt = (Teigha.DatabaseServices.AttributeDefinition)
                        ((Teigha.DatabaseServices.Entity)cloneAttsTags[key]).Clone();
                    _btr.AppendEntity(newAtt);
                    _tr.AddNewlyCreatedDBObject(newAtt, true);

                    // update the BlockReferences
                    Teigha.DatabaseServices.ObjectIdCollection brIds = _btr.GetBlockReferenceIds(false, true);
                    // The reference list is read again for each added definition, so each
                    // reference gets one attribute reference per definition added in this call.
                    foreach (Teigha.DatabaseServices.ObjectId id in brIds) {
                        try {
                            Teigha.DatabaseServices.BlockReference blkRef =
                                (Teigha.DatabaseServices.BlockReference)_tr.GetObject(id, Teigha.DatabaseServices.OpenMode.ForWrite);
                            // create and populate attribt from its definition
                            Teigha.DatabaseServices.AttributeReference attRef = new Teigha.DatabaseServices.AttributeReference();
                            // SetAttributeFromBlock copies the definition's properties transformed
                            // by the reference's block transform; the position is then set to the
                            // definition position transformed the same way.
                            attRef.SetAttributeFromBlock(newAtt, blkRef.BlockTransform);
                            attRef.Position = newAtt.Position.TransformBy(blkRef.BlockTransform);
                            // The attribute reference is appended to the reference first and only
                            // then registered with the transaction.
                            blkRef.AttributeCollection.AppendAttribute(attRef);

                            _tr.AddNewlyCreatedDBObject(attRef, true);
                            // Any failure for one reference is swallowed by the empty catch, so
                            // that reference is skipped and the remaining references are still
                            // updated.
                            blkRef.Close();
                        }
                        catch {
                        }
                    }
                }
            }
        }

        #endregion

        #endregion

        #region "Draw Order"

        /// <summary>
        /// Opens the record's draw order table for write in the given transaction and moves the
        /// given ids to the top, so they are drawn over the rest of the record's entities.
        /// </summary>
        internal static void dtDraworder_ToTop(
            this Teigha.DatabaseServices.BlockTableRecord _btr,
            Teigha.DatabaseServices.Transaction _tr, 
            Teigha.DatabaseServices.ObjectIdCollection _doOids) {
            Teigha.DatabaseServices.DrawOrderTable dot = (Teigha.DatabaseServices.DrawOrderTable)
                _tr.GetObject(_btr.DrawOrderTableId, Teigha.DatabaseServices.OpenMode.ForWrite);

            // The given collection goes to the draw order table unchanged; the caller chooses and
            // orders the ids.
            dot.MoveToTop(_doOids);
            dot.Close();
        }

        /// <summary>
        /// Counterpart of dtDraworder_ToTop: moves the given ids to the bottom, so they are drawn
        /// beneath the rest of the record's entities.
        /// </summary>
        internal static void dtDraworder_ToBottom(
            this Teigha.DatabaseServices.BlockTableRecord _btr,
            Teigha.DatabaseServices.Transaction _tr, 
            Teigha.DatabaseServices.ObjectIdCollection _doOids) {
            Teigha.DatabaseServices.DrawOrderTable dot = (Teigha.DatabaseServices.DrawOrderTable)
                _tr.GetObject(_btr.DrawOrderTableId, Teigha.DatabaseServices.OpenMode.ForWrite);

            dot.MoveToBottom(_doOids);
            dot.Close();
        }

        #endregion

        #region "Block Table Record"

        /// <summary>
        /// clone the block table record
        /// </summary>
        /// <param name="_btr">blocktablerecord object</param>
        /// <param name="_tr">active transaction</param>
        /// <param name="_Name">new Name of cloned record</param>
        /// <returns>ObjectId of new BlockTableRecord</returns>
        internal static Teigha.DatabaseServices.ObjectId dtCloneBlockTableRecord(
            this Teigha.DatabaseServices.BlockTableRecord _btr, 
            Teigha.DatabaseServices.Transaction _tr,
            string _Name) {

            // Wblock writes the record into a temporary database, and Insert brings it back into
            // the same database as a block named _Name; the using block disposes the temporary
            // database after the insert.
            using (Teigha.DatabaseServices.Database newDb = _btr.Database.Wblock(_btr.ObjectId))
                return _btr.Database.Insert(_Name,newDb,false);
        }

        #endregion

        #region "Blockreferencies"

        /// <summary>
        /// collect all blockreferencies from a blocktablerecords object
        /// </summary>
        /// <param name="_btr">blocktablerecord object</param>
        /// <param name="_tr">active transaction</param>
        /// <returns>collection of blockreferencies</returns>
        internal static Teigha.DatabaseServices.ObjectIdCollection dtGetBlockreferencies(
            this Teigha.DatabaseServices.BlockTableRecord _btr, 
            Teigha.DatabaseServices.Transaction _tr,
            bool _IncludeDynamicReferencies) {

            // UpgradeOpen switches the record to write-open before its reference ids are read; it
            // stays write-open after the method returns.
            _btr.UpgradeOpen();

            // Only references that point at this definition directly are collected here;
            // references to its anonymous variants are added below.
            Teigha.DatabaseServices.ObjectIdCollection retValue =
                _btr.GetBlockReferenceIds(true, true);

            // Dynamic references whose properties differ from the definition point at its
            // anonymous variants, so their references are added on request.
            if (_IncludeDynamicReferencies)
                foreach (Teigha.DatabaseServices.ObjectId anonymousId in _btr.GetAnonymousBlockIds())
                    foreach (Teigha.DatabaseServices.ObjectId id in ((Teigha.DatabaseServices.BlockTableRecord)_tr.GetObject(anonymousId, Teigha.DatabaseServices.OpenMode.ForRead)).GetBlockReferenceIds(true, true))
                        retValue.Add(id);
          
            // Static references come first, followed by those of each anonymous variant in turn.
            return retValue;
        }

        /// <summary>
        /// get blockreferenced objectids 
        /// </summary>
        /// <param name="_btr">blocktablerecordobject</param>
        /// <param name="_tr">active transaction</param>
        /// <param name="_ViewState">viewstate to search for</param>
        /// <returns></returns>
        internal static Teigha.DatabaseServices.ObjectIdCollection dtGetBlockReferencesByViewState(
            this Teigha.DatabaseServices.BlockTableRecord _btr,
            Teigha.DatabaseServices.Transaction _tr,
            string _ViewState) {

            // Starts empty, so a block with no matching dynamic references gives an empty
            // collection.
            Teigha.DatabaseServices.ObjectIdCollection retValue = new Teigha.DatabaseServices.ObjectIdCollection();
            // Dynamic references are included, since view state values exist only on dynamic block
            // references.
            Teigha.DatabaseServices.ObjectIdCollection brIds = dtGetBlockreferencies(_btr, _tr, true);
            
            foreach (Teigha.DatabaseServices.ObjectId br in brIds) {
                Teigha.DatabaseServices.DBObject dBObject = _tr.GetObject(br, Teigha.DatabaseServices.OpenMode.ForRead);
                // Only objects that are exactly BlockReference and report IsDynamicBlock are
                // examined; all others are skipped.
                if ((dBObject.GetType() == typeof(Teigha.DatabaseServices.BlockReference)) &&
                    (((Teigha.DatabaseServices.BlockReference)dBObject).IsDynamicBlock)) {
                    Teigha.DatabaseServices.BlockReference br1 = (Teigha.DatabaseServices.BlockReference)dBObject;
                    Teigha.DatabaseServices.DynamicBlockReferencePropertyCollection dpc = 
                        br1.DynamicBlockReferencePropertyCollection;
                    for (int index = 0; index < dpc.Count; index++) {
                        Teigha.DatabaseServices.DynamicBlockReferenceProperty prop = dpc[index];
                        // Only properties with type code 5 are read, and their value is cast to
                        // string; the match ignores case, so "open" matches "OPEN".
                        if (prop.PropertyTypeCode == 5) {
                            string VS = (string)prop.Value;
                            // A reference is added once for each matching property, so one
                            // reference with two matching properties appears twice.
                            if (_ViewState.ToUpper() == VS.ToUpper())
                                retValue.Add(br);
                        }
                    }
                }
            }
            return retValue;
        }


        /// <summary>
        /// recursive function to get block reference count
        /// </summary>
        /// <param name="_btr">actual block tablerecord</param>
        /// <param name="_tr">active transaction</param>
        /// <param name="_db">database</param>
        /// <param name="_IncludeLayouts">include owner is layoutblock tablerecord boundary</param>
        /// <param name="_IncludeDynamicReferencies">include dynamic block references</param>
        /// <returns>blockreference count</returns>
        internal static int dtGetBlockReferencesCountIncludeNested(
            this Teigha.DatabaseServices.BlockTableRecord _btr,
            Teigha.DatabaseServices.Transaction _tr,
            Teigha.DatabaseServices.Database _db,
            bool _IncludeLayouts,
            bool _IncludeDynamicReferencies) {
            // Every direct reference adds one, plus one for each reference found along its chain
            // of containing blocks up to a layout.
            int retValue = 0;

            // Stop set for the upward walk: the layouts from dtGetLayouts, plus model space if it
            // is not already in the list.
            List<Teigha.DatabaseServices.ObjectId> _Layouts = _Layout.dtGetLayouts(_db, _tr, true);
            Teigha.DatabaseServices.ObjectId oid = Teigha.DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(_db);
            if (!_Layouts.Contains(oid))
                _Layouts.Add(oid);

            // Example: block A placed twice inside block B, and B placed once in model space. Each
            // A reference collects {A ref, B ref}, giving 2 each and 4 in total.
            Teigha.DatabaseServices.ObjectIdCollection brIds = dtGetBlockreferencies(_btr, _tr, _IncludeDynamicReferencies);
            foreach (Teigha.DatabaseServices.ObjectId id in brIds) {
                Teigha.DatabaseServices.ObjectIdCollection _oids = new Teigha.DatabaseServices.ObjectIdCollection();
                using (Teigha.DatabaseServices.BlockReference br = (Teigha.DatabaseServices.BlockReference)
                    _tr.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead)) {
                    _oids.Add(id);
                    // _oids is built anew for each reference, so shared parent references are
                    // counted again for every child reference.
                    GetOwners(_tr,br,_Layouts,ref _oids);
                }
                // Counts are summed per reference, not as unique ids across the whole result.
                retValue = retValue + _oids.Count;
            }
            return retValue;
        }

        /// <summary>
        /// Recursive helper: if the reference's owner is not a layout or model space, it adds every
        /// reference to that owner block, including dynamic ones, and climbs from each of them.
        /// </summary>
        private static void GetOwners(Teigha.DatabaseServices.Transaction _tr, 
            Teigha.DatabaseServices.BlockReference _br, 
            List<Teigha.DatabaseServices.ObjectId> _Layouts, 
            ref Teigha.DatabaseServices.ObjectIdCollection _oids) {
            // Stops the recursion when the owner is in the stop set, so references placed directly
            // in a layout or model space add nothing more.
            if (!_Layouts.Contains(_br.OwnerId)) {
                Teigha.DatabaseServices.ObjectIdCollection retValue = new Teigha.DatabaseServices.ObjectIdCollection();
                using (Teigha.DatabaseServices.BlockTableRecord btr = (Teigha.DatabaseServices.BlockTableRecord)
                    _tr.GetObject(_br.OwnerId,Teigha.DatabaseServices.OpenMode.ForRead)) {
                    // The owner record is fully read before the using block ends, so only its
                    // reference ids are kept afterwards.
                    retValue = dtGetBlockreferencies(btr, _tr, true);
                }
                foreach (Teigha.DatabaseServices.ObjectId id in retValue) { 
                    // Ids already in _oids are skipped, so a reference reached by two paths is
                    // counted once per top-level reference and a self-nested block cannot recurse
                    // forever.
                    if(!_oids.Contains(id)){
                        _oids.Add(id);
                        using (Teigha.DatabaseServices.BlockReference br = (Teigha.DatabaseServices.BlockReference)
                            _tr.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead)) {
                            GetOwners(_tr, br, _Layouts, ref _oids);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Goes through the block table records that dtGetBlockTableRecords returns and adds one
        /// OwnerByBlockreference entry for each direct, non-dynamic reference to each of them.
        /// </summary>
        internal static OwnersByBlockreference dtGetBlockReferencesCountAll(
            this Teigha.DatabaseServices.Database _db,
            Teigha.DatabaseServices.Transaction _tr) {
            OwnersByBlockreference retValue = new OwnersByBlockreference();

            foreach (Teigha.DatabaseServices.ObjectId oid in _Database.dtGetBlockTableRecords(_db, _tr, true)) {
                using (Teigha.DatabaseServices.BlockTableRecord btr = (Teigha.DatabaseServices.BlockTableRecord)_tr.GetObject(oid, Teigha.DatabaseServices.OpenMode.ForRead)) {
                    // Dynamic variants are not merged here; any reference to an anonymous variant
                    // is recorded only when that variant's own record is visited.
                    foreach (Teigha.DatabaseServices.ObjectId id in dtGetBlockreferencies(btr, _tr, false)) {
                        using (Teigha.DatabaseServices.BlockReference br = (Teigha.DatabaseServices.BlockReference)_tr.GetObject(id, Teigha.DatabaseServices.OpenMode.ForRead)) {
                            // The entry copies the ids while the reference is open, so nothing in
                            // the result holds an open object after the using block ends.
                            retValue.Add(new OwnerByBlockreference(br));
                        }
                    }
                }
            }
            return retValue;
        }

        #endregion
    }
    /// <summary>
    /// Holds three ids for one block reference: the definition it points at, its own id, and the
    /// block table record that owns it. They are copied once in the constructor and do not follow
    /// later changes to the reference; the public setters allow overwriting them.
    /// </summary>
    public class OwnerByBlockreference {
        private Teigha.DatabaseServices.ObjectId _BlockTableRecordId;
        private Teigha.DatabaseServices.ObjectId _BlockreferenceId;
        private Teigha.DatabaseServices.ObjectId _OwnerId;
        public Teigha.DatabaseServices.ObjectId BlockTableRecordId {
            get { return _BlockTableRecordId; }
            set { _BlockTableRecordId = value; }
        }
        public Teigha.DatabaseServices.ObjectId BlockreferenceId {
            get { return _BlockreferenceId; }
            set { _BlockreferenceId = value; }
        }
        public Teigha.DatabaseServices.ObjectId OwnerId {
            get { return _OwnerId; }
            set { _OwnerId = value; }
        }
        /// <summary>
        /// Reads all three ids from the given reference at construction time, so the reference must
        /// be open when the entry is created.
        /// </summary>
        public OwnerByBlockreference(Teigha.DatabaseServices.BlockReference _br) {
            _BlockTableRecordId = _br.BlockTableRecord;
            _BlockreferenceId = _br.ObjectId;
            _OwnerId = _br.OwnerId;
        }
    }
}
