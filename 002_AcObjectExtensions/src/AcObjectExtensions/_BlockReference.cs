/*
 * Takes block references apart and reads or rewrites their attributes, clip frames and extents,
 * all as extension methods that work inside a caller's transaction. dtBurst clones or explodes a
 * reference into loose entities, and dtBurstRecursiv repeats it on nested references.
 * dtGetClippedObjects bursts a reference and sorts its pieces against the frame that
 * dtGetClippFramePoints builds from the spatial filter found by dtIsClippedBlockreference. The
 * attribute methods pair attribute references with attribute definitions by tag: dtAttsync adds
 * missing ones through dtAddBlockAttributes, then reapplies each definition while keeping the
 * reference's text. Many errors are printed through AcMain.ErrorHandler or swallowed instead of
 * thrown.
 */
using csExtensions;
using System;
using System.Collections.Generic;
using Teigha.DatabaseServices;
using Teigha.DatabaseServices.Filters;
using Teigha.Geometry;

namespace AcObjectExtensions
{

    static class _BlockReference
    {

        #region burst

        /// <summary>
        /// Returns the pieces of _br in one list of objects. They are in-memory Entities when
        /// _CreateNewObjects is false, or when the non-uniform path meets a reference without an
        /// owner. Otherwise they are whatever _BlockTableRecord.dtAppendEntity returns for pieces
        /// appended to the reference's owner. With _EraseBlockReference the reference itself is
        /// erased after its pieces are made. The transaction must be active, because the
        /// definition, the owner and the attributes are all opened through it.
        /// </summary>
        internal static List<object> dtBurst(this BlockReference _br, Transaction _tr, bool _EraseBlockReference, bool _CreateNewObjects)
        {
            // Pieces that sit on layer "0" in the definition are moved to this layer, the
            // reference's own, so they keep the layer they showed through the reference.
            string DefaultUnterlegungsLayer = _br.Layer;
            List<object> _SourceOidCOllection = new List<object>();
            List<Entity> _ZeichnungsKomponentenCollection = new List<Entity>();

            Scale3d sf = _br.ScaleFactors;
            // A non-uniformly scaled reference is taken apart with Explode instead of cloning the
            // definition's entities. The returned list follows _CreateNewObjects as below.
            if (!sf.IsProportional())
            {
                // insert entmpüllt nicht, also explode
                AcMain.ErrorHandler.PrintError(new Exception(_br.Name + " ungleichmäßig (" + sf.X.ToString("#0.###") + @" " + sf.Y.ToString("#0.###") + @" " + sf.Z.ToString("#0.###") + ") skaliert. Auflösen nicht vollständig möglich!"));

                try
                {
                    // Explode only fills this collection; the pieces it yields are not in any
                    // database yet.
                    DBObjectCollection ocExploded = new DBObjectCollection();
                    _br.Explode(ocExploded);
                    foreach (DBObject o in ocExploded)
                    {
                        Entity objEntExp = (Entity)o;

                        // A reference with no owner is not in any space, so the exploded entities
                        // are only collected and not appended to the database; so too without
                        // _CreateNewObjects.
                        if (_br.OwnerId == ObjectId.Null || !_CreateNewObjects)
                        {
                            try
                            {
                                _SourceOidCOllection.Add(objEntExp);
                            }
                            catch
                            {
                                continue;
                            }
                        }
                        else
                        {
                            try
                            {
                                BlockTableRecord currentBTR = (BlockTableRecord)_tr.GetObject(_br.OwnerId, OpenMode.ForWrite);
                                // Each piece is appended to the owner's record on its own. If
                                // opening the owner or appending fails, that piece is skipped and
                                // the loop goes on to the next one.
                                _SourceOidCOllection.Add(_BlockTableRecord.dtAppendEntity(currentBTR, _tr, objEntExp));
                                currentBTR.Close();


                            }
                            catch
                            {
                                continue;
                            }
                        }

                    }

                    // The reference is erased only after all pieces are handled. Any exception
                    // here or in Explode is swallowed by the outer catch, so the method then
                    // returns whatever pieces were collected up to that point.
                    if (_EraseBlockReference) { _br.Erase(true); }
                }
                catch { }

            }
            else
            {
                // INSERT
                ObjectId oidBTR = _br.BlockTableRecord;
                // Uniform path: instead of exploding, each entity of the definition is cloned and
                // mapped into place.
                BlockTableRecord btrBlock = (BlockTableRecord)_tr.GetObject(oidBTR, OpenMode.ForWrite);
                foreach (ObjectId id in btrBlock)
                {
                    // Erased definition entries are skipped, and so is every object whose exact
                    // type is AttributeDefinition. The reference's attribute values are taken from
                    // its attribute references further down.
                    if (!id.IsErased)
                    {
                        DBObject subObj = _tr.GetObject(id, OpenMode.ForRead);
                        if (subObj.GetType() != typeof(AttributeDefinition))
                        {
                            subObj.UpgradeOpen();
                            Entity subEnt = (Entity)subObj.Clone();

                            // Invisible entities are dropped; their clone is not added anywhere.
                            if (subEnt.Visible == true)
                            {
                                try
                                {
                                    if (subEnt.Layer == "0") { subEnt.Layer = DefaultUnterlegungsLayer; }
                                    // BlockTransform maps definition coordinates into the
                                    // reference's space. For example, with the base point at the
                                    // origin and no rotation, a line from (0,0) to (1,0) in a
                                    // reference inserted at (10,5) with scale 2 becomes (10,5) to
                                    // (12,5).
                                    subEnt.TransformBy(_br.BlockTransform);
                                    _ZeichnungsKomponentenCollection.Add(subEnt);
                                }
                                catch (Exception ex)
                                {
                                    // A piece that fails to be relayered or transformed is
                                    // reported and left out, while the remaining pieces go on.
                                    AcMain.ErrorHandler.PrintError(ex);
                                }
                            }
                        }
                        subObj.Close();

                    }
                }
                btrBlock.Close();

                ObjectId owner = _br.OwnerId;

                if (!owner.IsErased || owner == ObjectId.Null)
                {
                    // Attribute references are turned into DBText pieces by
                    // _AttributeCollection.dtConvertToText, which also receives the erase flag.
                    // These texts then follow the same layer "0" rule as the geometry.
                    List<DBText> alsTexte = _AttributeCollection.dtConvertToText(_br.AttributeCollection, _tr, _EraseBlockReference);
                    foreach (Entity com in alsTexte)
                    {
                        if (com.Layer == "0") { com.Layer = DefaultUnterlegungsLayer; }
                        _ZeichnungsKomponentenCollection.Add(com);
                    }

                    // With _CreateNewObjects, every collected piece, texts included, is appended
                    // to the owner in one call and the returned ObjectIds become the result.
                    // Otherwise the in-memory Entities themselves are returned.
                    if (_CreateNewObjects)
                    {
                        BlockTableRecord BTRBlockRef = (BlockTableRecord)_tr.GetObject(owner, OpenMode.ForWrite);

                        List<ObjectId> burstIDs = _BlockTableRecord.dtAppendEntity(BTRBlockRef, _tr, _ZeichnungsKomponentenCollection);
                        BTRBlockRef.Close();

                        foreach (ObjectId oID in burstIDs)
                        {
                            _SourceOidCOllection.Add(oID);
                        }

                    }
                    else
                    {
                        foreach (Entity e in _ZeichnungsKomponentenCollection)
                        {
                            _SourceOidCOllection.Add(e);
                        }

                    }

                }


                // In this path, erasing comes last, after the definition, the owner and the
                // attributes have been read; a failing erase is ignored.
                if (_EraseBlockReference == true)
                {
                    try
                    {
                        _br.Erase(true);
                    }
                    catch { }
                }
            }

            return _SourceOidCOllection;
        }

        /// <summary>
        /// Bursts _br, then bursts depth first every piece whose type is exactly BlockReference,
        /// collecting only the non-reference pieces into _return. The return value is just this
        /// level's dtBurst result, nested references included, so callers who want the flat leaves
        /// read _return. All three flags are passed unchanged to every level.
        /// </summary>
        internal static List<object> dtBurstRecursiv(this BlockReference _br, Transaction _tr, bool _EraseBlockReference, bool _CreateNewObjects, ref List<object> _return)
        {
            List<object> sub = dtBurst(_br, _tr, _EraseBlockReference, _CreateNewObjects);

            if (_CreateNewObjects)
            {
                // With _CreateNewObjects both branches of dtBurst yield ObjectIds.
                foreach (ObjectId ident in sub)
                {
                    // Each piece is opened ForWrite, which a nested burst needs when it erases
                    // that reference. Every opened object is closed after its branch.
                    DBObject dbo = _tr.GetObject(ident, OpenMode.ForWrite);
                    // The exact type comparison keeps types derived from BlockReference among the
                    // leaves instead of bursting them.
                    if (dbo.GetType() == typeof(BlockReference))
                    {
                        dtBurstRecursiv((BlockReference)dbo, _tr, _EraseBlockReference, _CreateNewObjects, ref _return);
                    }
                    else { _return.Add(ident); }
                    dbo.Close();
                }
            }
            else
            {
                // Without _CreateNewObjects the pieces are in-memory Entities, so nested
                // references are burst from those objects directly and leaves are added as
                // Entities.
                foreach (Entity ent in sub)
                {
                    if (ent.GetType() == typeof(BlockReference))
                    {
                        dtBurstRecursiv((BlockReference)ent, _tr, _EraseBlockReference, _CreateNewObjects, ref _return);
                    }
                    else { _return.Add(ent); }
                }
            }
            return sub;
        }

        #endregion

        #region clipbytransform

        /// <summary>
        /// Looks for a clip on _br by going from its extension dictionary to that dictionary's
        /// "AcAD_FILTER" entry, then to the "SPATIAL" entry inside it. Returns true only when all
        /// three exist and the last entry's id is not null. The spatial filter's id is passed out
        /// through _SpatialFilterId, which stays ObjectId.Null in every other case. Nothing is
        /// changed, and each dictionary that gets opened is closed after it is read.
        /// </summary>
        internal static bool dtIsClippedBlockreference(this BlockReference _br, Transaction _tr, out ObjectId _SpatialFilterId)
        {
            _SpatialFilterId = ObjectId.Null;

            bool _isBlockClipped = false;


            ObjectId diextId = _br.ExtensionDictionary;
            if (diextId != ObjectId.Null)
            {
                DBDictionary dictex = (DBDictionary)_tr.GetObject(diextId, OpenMode.ForRead);
                if (dictex.Contains("AcAD_FILTER"))
                {
                    ObjectId ofilterdict = dictex.GetAt("AcAD_FILTER");
                    dictex.Close();
                    dictex.Dispose();
                    if (ofilterdict != ObjectId.Null)
                    {
                        DBDictionary filterdic = (DBDictionary)_tr.GetObject(ofilterdict, OpenMode.ForRead);
                        if (filterdic.Contains("SPATIAL"))
                        {
                            ObjectId spatialclipp = filterdic.GetAt("SPATIAL");
                            filterdic.Close();
                            filterdic.Dispose();
                            if (spatialclipp != ObjectId.Null)
                            {
                                _SpatialFilterId = spatialclipp;
                                _isBlockClipped = true;
                            }
                        }
                        else
                        {
                            filterdic.Close();
                            filterdic.Dispose();
                        }
                    }

                }
                else
                {
                    dictex.Close();
                    dictex.Dispose();
                }
            }

            return _isBlockClipped;
        }

        /// <summary>
        /// Builds the clip frame of _br in world coordinates; an unclipped reference yields an
        /// empty collection and ObjectId.Null. If reading the filter fails, the error is printed
        /// and the points gathered until then are returned.
        /// </summary>
        internal static Point3dCollection dtGetClippFramePoints(this BlockReference _br, Transaction _tr, out ObjectId _SpatialFilterId)
        {
            _SpatialFilterId = ObjectId.Null;
            Point3dCollection _3dpoints = new Point3dCollection();
            if (dtIsClippedBlockreference(_br, _tr, out _SpatialFilterId) == true)
            {
                try
                {
                    SpatialFilter shapefilter = (SpatialFilter)_tr.GetObject(_SpatialFilterId, OpenMode.ForRead);
                    Matrix3d clipmatrix = Matrix3d.Identity;
                    try
                    {
                        // Both matrices are read by property name through reflection. If a read
                        // fails, an error is printed and the identity matrix is kept.
                        System.Reflection.PropertyInfo clipproperty = shapefilter.GetType().GetProperty("ClipSpaceToWorldCoordinateSystemTransform");
                        clipmatrix = (Matrix3d)clipproperty.GetValue(shapefilter, null);
                    }
                    catch
                    {
                        AcMain.ErrorHandler.PrintError(new Exception("Fehler bei der Ermittlung von ClipSpaceToWorldCoordinateSystemTransform!"));
                    }

                    Matrix3d orginvmatrix = Matrix3d.Identity;
                    try
                    {
                        System.Reflection.PropertyInfo orginvproperty = shapefilter.GetType().GetProperty("OriginalInverseBlockTransform");
                        orginvmatrix = (Matrix3d)orginvproperty.GetValue(shapefilter, null);
                    }
                    catch
                    {
                        AcMain.ErrorHandler.PrintError(new Exception("Fehler bei der Ermittlung von OriginalInverseBlockTransform!"));
                    }

                    SpatialFilterDefinition sfdef = shapefilter.Definition;
                    Point2dCollection spoints = sfdef.GetPoints();
                    Point3dCollection _3dpointsTrans = new Point3dCollection();
                    DoubleCollection points_bulges = new DoubleCollection();
                    // PostMultiplyBy appends each matrix on the right. A frame point is therefore
                    // mapped by the clip-space matrix first, then by the original inverse block
                    // transform, then by the current BlockTransform.
                    Matrix3d final = _br.BlockTransform;
                    final = final.PostMultiplyBy(orginvmatrix);
                    final = final.PostMultiplyBy(clipmatrix);

                    // A definition with fewer than three points is read as two opposite corners of
                    // an axis-aligned rectangle and expanded to its four corners in order. For
                    // example, (0,0) and (4,2) become (0,0), (4,0), (4,2), (0,2).
                    if (spoints.Count < 3)
                    {
                        Point2d pt1 = spoints[0];
                        Point2d pt2 = spoints[1];
                        Point2d pt3 = new Point2d(pt2.X, pt1.Y);
                        Point2d pt4 = new Point2d(pt1.X, pt2.Y);
                        spoints = new Point2dCollection();
                        spoints.Add(pt1);
                        spoints.Add(pt3);
                        spoints.Add(pt2);
                        spoints.Add(pt4);
                    }

                    foreach (Point2d p in spoints)
                    {
                        // Each 2D vertex is lifted to z = 0 before the combined matrix is applied.
                        Point3d p3d = new Point3d(p.X, p.Y, 0);
                        p3d = p3d.TransformBy(final);
                        _3dpoints.Add(p3d);
                        _3dpointsTrans.Add(p3d);
                        points_bulges.Add(0);
                    }


                }
                catch
                {
                    AcMain.ErrorHandler.PrintError(new Exception("Es konnte kein Cliprahmen ermittelt werden!"));
                }


            }
            return _3dpoints;
        }

        /// <summary>
        /// Bursts _br, always erasing it and appending its pieces to its owner, then sorts the
        /// pieces into _EntitiesInnen and _EntitiesAussen by the reference's clip frame. With
        /// _recursiv, nested references are handled the same way first. Both lists start empty and
        /// are filled even when no clip exists; in that case every piece counts as inside.
        /// </summary>
        internal static void dtGetClippedObjects(this BlockReference _br, Transaction _tr, out List<Entity> _EntitiesInnen, out List<Entity> _EntitiesAussen, bool _recursiv)
        {
            _EntitiesInnen = new List<Entity>();
            _EntitiesAussen = new List<Entity>();

            ObjectId _SpatialFilterId = ObjectId.Null;
            // The frame is read before the burst, which erases _br, while the reference still
            // exists.
            Point3dCollection _3dpoints = dtGetClippFramePoints(_br, _tr, out _SpatialFilterId);
            List<object> allexploded = new List<object>();

            if (_recursiv == true)
            {
                allexploded = dtBurst(_br, _tr, true, true);
                List<Entity> _NestedInnen = new List<Entity>();
                // dtBurst was called with _CreateNewObjects, so each item here is an ObjectId of
                // an appended piece.
                foreach (ObjectId id in allexploded)
                {
                    Entity ent = (Entity)_tr.GetObject(id, OpenMode.ForWrite);
                    if (ent.GetType() == typeof(BlockReference))
                    {
                        // The nested call fills lists of its own. Its outside pieces stay outside;
                        // its inside pieces are sorted against this frame with the other pieces.
                        List<Entity> _SubInnen, _SubAussen;
                        dtGetClippedObjects((BlockReference)ent, _tr, out _SubInnen, out _SubAussen, _recursiv);
                        _NestedInnen.AddRange(_SubInnen);
                        _EntitiesAussen.AddRange(_SubAussen);
                    }
                }
                // A nested reference is erased by its own burst, so it is left out of the sorting below.
                allexploded.RemoveAll(_id => ((ObjectId)_id).IsErased);
                // After this, allexploded mixes ObjectIds of this level's pieces with Entities
                // from the nested calls, which is why both loops below accept either form.
                allexploded.AddRange(_NestedInnen);
            }
            else
            {
                allexploded = dtBurst(_br, _tr, true, true);
            }


            #region if no Clipping is existing simply add all exploded instances

            // No spatial filter was found: nothing is split, and the method returns before the
            // progress meter is started.
            if (_SpatialFilterId == ObjectId.Null)
            {
                foreach (object id in allexploded)
                {
                    Entity ent = id as Entity ?? (Entity)_tr.GetObject((ObjectId)id, OpenMode.ForWrite);
                    _EntitiesInnen.Add(ent);
                }
                return;
            }

            #endregion

            Teigha.Runtime.ProgressMeter meter = new Teigha.Runtime.ProgressMeter();
            // The meter counts one step per piece, pieces from nested references included.
            meter.SetLimit(allexploded.Count);
            meter.Start("Clip Objects (" + allexploded.Count.ToString() + ")");

            foreach (object id in allexploded)
            {
                Entity ent = id as Entity ?? (Entity)_tr.GetObject((ObjectId)id, OpenMode.ForWrite);
                List<Entity> insidelist = new List<Entity>();
                List<Entity> outsidelist = new List<Entity>();

                // _Entity.dtSplitInsideOutSide gets the world frame points and hands back the
                // piece's parts inside and outside the frame. Both lists are appended as they
                // come.
                _Entity.dtSplitInsideOutSide(ent, _tr, _3dpoints, out insidelist, out outsidelist);

                foreach (Entity e in insidelist)
                {
                    _EntitiesInnen.Add(e);
                }
                foreach (Entity e in outsidelist)
                {
                    _EntitiesAussen.Add(e);
                }
                meter.MeterProgress();
            }
            meter.Stop();
        }

        #endregion 

        #region Attributes

        /// <summary>
        /// Passes the reference's AttributeCollection to _AttributeCollection.dtGetAttributes and
        /// returns its string values.
        /// </summary>
        internal static Dictionary<string, string> dtGetAttributes(this BlockReference _br, Transaction _tr)
        {
            return _AttributeCollection.dtGetAttributes(_br.AttributeCollection, _tr);
        }
        internal static Dictionary<string, object> dtGetAttributes(this BlockReference _br, Transaction _tr, bool _AsObjectId)
        {
            // Keyed by tag; the values are the attribute references' ObjectIds with _AsObjectId,
            // otherwise their texts.
            return _AttributeCollection.dtGetAttributes(_br.AttributeCollection, _tr, _AsObjectId);
        }
        /// <summary>
        /// Same as the overload below with _OpenForRead false, so the attribute comes back open
        /// ForWrite.
        /// </summary>
        internal static AttributeReference dtGetAttributeObject(this BlockReference _br, Transaction _tr, string _AttributeName)
        {
            return _br.dtGetAttributeObject(_tr, _AttributeName, false);
        }
        /// <summary>
        /// The tag is looked up as a key in the ObjectId form of dtGetAttributes, so matching
        /// follows that dictionary's key comparison. _OpenForRead picks ForRead, otherwise ForWrite
        /// is used. Returns null when the key is absent.
        /// </summary>
        internal static AttributeReference dtGetAttributeObject(this BlockReference _br, Transaction _tr, string _AttributeName, bool _OpenForRead)
        {

            Dictionary<string, object> _atts = _AttributeCollection.dtGetAttributes(_br.AttributeCollection, _tr, true);

            if (_atts.ContainsKey(_AttributeName))
            {
                ObjectId oID = (ObjectId)_atts[_AttributeName];
                return (AttributeReference)_tr.GetObject(oID, _OpenForRead == true ? OpenMode.ForRead : OpenMode.ForWrite);
            }
            return null;
        }

        /// <summary>
        /// Syncs without erasing attribute references whose tags have no definition.
        /// </summary>
        internal static void dtAttsync(this BlockReference _br, Transaction _tr)
        {
            _br.dtAttsync(_tr, false);
        }
        /// <summary>
        /// Brings the attribute references of _br in line with the attribute definitions of its
        /// definition. Missing tags are added, and existing references get the definition's
        /// properties back while keeping their text. With _delete, references without a matching
        /// definition are erased. For a dynamic block, the definitions come from
        /// DynamicBlockTableRecord rather than the reference's own record.
        /// </summary>
        internal static void dtAttsync(this BlockReference _br, Transaction _tr, bool _delete)
        {

            Dictionary<ObjectId, string> dAttDefList = new Dictionary<ObjectId, string>();
            using (BlockTableRecord _btr = (BlockTableRecord)_tr.GetObject(_br.IsDynamicBlock ? _br.DynamicBlockTableRecord : _br.BlockTableRecord, OpenMode.ForRead))
            {
                dAttDefList = _BlockTableRecord.dtGetAttributeDefinitions(_btr, _tr);
            }



            // Maps each tag to the ObjectId of the reference's current attribute reference.
            // Definitions whose tags are absent here are the ones to add.
            Dictionary<string, ObjectId> dAtt = new Dictionary<string, ObjectId>();
            foreach (KeyValuePair<string, object> kvp in _br.dtGetAttributes(_tr, true))
            {
                dAtt.Add(kvp.Key, (ObjectId)kvp.Value);
            }

            List<string> Suchen = new List<string>();
            foreach (KeyValuePair<ObjectId, string> kvp in dAttDefList)
            {
                if (!dAtt.ContainsKey(kvp.Value))
                {
                    Suchen.Add(kvp.Value);
                }
            }

            if (Suchen.Count > 0)
            {
                // The missing tags are joined into one pattern by _String.dtToWcmatchString and
                // handed to dtAddBlockAttributes, which creates references only for the
                // definitions that this pattern accepts.
                string test = _String.dtToWcmatchString(Suchen);
                _br.dtAddBlockAttributes(_tr, test);
            }

            // This loop runs after the additions, so the references just created are synced as
            // well.
            foreach (ObjectId oID in _br.AttributeCollection)
            {
                if (!oID.IsErased)
                {
                    using (AttributeReference nref = (AttributeReference)_tr.GetObject(oID, OpenMode.ForWrite))
                    {
                        // The text is saved first and written back at the end, because
                        // SetAttributeFromBlock also copies the definition's text.
                        string _alterWert = nref.TextString;
                        // Tags are compared with ==, so a reference matches only a definition
                        // whose tag has the same case; the first matching definition wins.
                        if (dAttDefList.ContainsValue(nref.Tag))
                        {

                            foreach (KeyValuePair<ObjectId, string> kvp in dAttDefList)
                            {
                                if (kvp.Value == nref.Tag)
                                {
                                    using (AttributeDefinition adef = (AttributeDefinition)_tr.GetObject(kvp.Key, OpenMode.ForRead))
                                    {
                                        // BlockTransform places the definition's geometry at the
                                        // reference's position, rotation and scale.
                                        nref.SetAttributeFromBlock(adef, _br.BlockTransform);
                                        break;
                                    }
                                }
                            }

                        }
                        else
                        {
                            if (_delete == true)
                            {
                                nref.Erase(true);
                            }
                        }

                        nref.TextString = _alterWert;
                    }
                }
            }
        }

        /// <summary>
        /// Syncs only the references whose tags, compared in upper case, appear in
        /// _ToSyncAttributeTags; missing references are not added and none are erased. The
        /// definition is taken from _br.BlockTableRecord, with no switch to the dynamic block
        /// record. Every reference is opened ForWrite and then closed, even those not in the list.
        /// </summary>
        internal static void dtAttsync(this BlockReference _br, Transaction _tr, List<string> _ToSyncAttributeTags)
        {
            _ToSyncAttributeTags = _String.dtToUpper(_ToSyncAttributeTags);
            BlockTableRecord btr = (BlockTableRecord)_tr.GetObject(_br.BlockTableRecord, OpenMode.ForRead);
            Dictionary<ObjectId, string> dAttDefList = _BlockTableRecord.dtGetAttributeDefinitions(btr, _tr);
            btr.Close();

            //Instanz des BlockReference holen
            foreach (ObjectId oID in _br.AttributeCollection)
            {
                AttributeReference nref = (AttributeReference)_tr.GetObject(oID, OpenMode.ForWrite);
                if (_ToSyncAttributeTags.Contains(nref.Tag.ToUpper()))
                {
                    //Alten Wert zwischenspeichern
                    string _alterWert = nref.TextString;
                    // Unlike the list check, this lookup is case-sensitive. A listed reference
                    // whose tag differs in case from its definition therefore only gets its text
                    // written back.
                    if (dAttDefList.ContainsValue(nref.Tag))
                    {

                        foreach (KeyValuePair<ObjectId, string> kvp in dAttDefList)
                        {
                            if (kvp.Value == nref.Tag)
                            {
                                AttributeDefinition adef = (AttributeDefinition)_tr.GetObject(kvp.Key, OpenMode.ForRead);
                                nref.SetAttributeFromBlock(adef, _br.BlockTransform);
                                adef.Close();
                                break;
                            }
                        }

                    }
                    //alten Wert wieder zuweisen
                    nref.TextString = _alterWert;
                }
                nref.Close();
            }

        }

        #endregion
       
        #region Quick Finds
        /// <summary>
        /// Returns the definition's name. This is the reference's Name, or for a dynamic block the
        /// name of DynamicBlockTableRecord, since the reference's own record can be an anonymous
        /// variant of it.
        /// </summary>
        internal static string dtGetName(this BlockReference _br, Transaction _tr)
        {
            string btrName = _br.Name;
            if (_br.IsDynamicBlock)
            {
                using (BlockTableRecord btr = (BlockTableRecord)_tr.GetObject(_br.DynamicBlockTableRecord, OpenMode.ForRead))
                {
                    btrName = btr.Name;
                }
            }
            return btrName;
        }

        internal static void dtAddBlockAttributes(this BlockReference _br, Transaction _tr)
        {
            // The pattern "*" adds every non-constant attribute.
            _br.dtAddBlockAttributes(_tr, "*");
        }
        /// <summary>
        /// Creates attribute references on _br for the non-constant attribute definitions of its
        /// named definition that _AttNamePattern accepts. Each is appended to the reference's
        /// AttributeCollection and registered with _tr. The definition is found by dtGetName, so
        /// dynamic blocks use their base record. Definition entries are opened directly with
        /// ObjectId.Open and disposed after use, not opened through _tr.
        /// </summary>
        internal static void dtAddBlockAttributes(this BlockReference _br, Transaction _tr, string _AttNamePattern)
        {


            Database db = _br.Database;
            using (BlockTableRecord _btr = _Database.dtGetBlockTableRecord(db, _tr, _br.dtGetName(_tr)))
            {
                Matrix3d blockTrans = _br.BlockTransform;
                System.Collections.IEnumerator it = _btr.GetEnumerator();
                it.Reset();
                while (it.MoveNext())
                {
                    ObjectId objId = (ObjectId)it.Current;
                    using (DBObject obj = objId.Open(OpenMode.ForRead, false))
                    {
                        if (typeof(AttributeDefinition) == obj.GetType())
                        {
                            AttributeDefinition attdef;
                            attdef = (AttributeDefinition)obj;
                            // Constant definitions get no reference. The pattern is "*" for
                            // every tag or a comma list of tags, compared case-insensitively.
                            if (!attdef.Constant && Array.Exists(_AttNamePattern.Split(','), _p => _p == "*" || _p.ToUpper() == attdef.Tag.ToUpper()))
                            {
                                AttributeReference attref = new AttributeReference();
                                attref.SetAttributeFromBlock(attdef, _br.BlockTransform);

                                if (attref.HasFields)
                                {
                                    string text = attref.getTextWithFieldCodes();
                                    // A field whose code holds the placeholder "?BlockRefId" is
                                    // rebuilt so that it refers to this reference. The ObjectId's
                                    // text form loses its parentheses and goes into an _ObjId
                                    // field code, e.g. "(2130)" becomes "%<\_ObjId 2130>%".
                                    if (text.Contains(@"?BlockRefId"))
                                    {
                                        string idString = _br.ObjectId.ToString().Replace("(", "").Replace(")", "");
                                        text = text.Replace("?BlockRefId", @"%<\_ObjId " + idString.ToString() + ">%");
                                        Field newField = new Field(text);
                                        attref.SetField(newField);
                                        newField.Evaluate();
                                    }
                                }

                                // The position, and the alignment point when it is not the origin,
                                // are mapped again from the definition's values by the block
                                // transform. A failure while setting the alignment point is
                                // ignored.
                                attref.Position = attdef.Position.TransformBy(blockTrans);
                                try
                                {
                                    if (attdef.AlignmentPoint != new Point3d())
                                    {
                                        attref.AlignmentPoint = attdef.AlignmentPoint.TransformBy(blockTrans);
                                    }
                                }
                                catch { }
                                try
                                {
                                    // Appending and registering happen last; if either throws, the
                                    // new reference is silently left out.
                                    _br.AttributeCollection.AppendAttribute(attref);
                                    _tr.AddNewlyCreatedDBObject(attref, true);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }

            }

        }

        /// <summary>
        /// Returns true with the corners of the best-fit extents of _br. When the extents cannot be
        /// computed, the exception is swallowed and it returns false with both points at the
        /// origin.
        /// </summary>
        internal static bool dtGetBoundingBoxFromBlockReference(this BlockReference _br, out Point3d _minPoint, out Point3d _maxPoint)
        {
            bool boundsExist = false;
            _minPoint = new Point3d();
            _maxPoint = new Point3d();
            try
            {
                Extents3d blockextends = _br.GeometryExtentsBestFit();
                _minPoint = blockextends.MinPoint;
                _maxPoint = blockextends.MaxPoint;
                boundsExist = true;
            }
            catch { }

            return boundsExist;
        }






        #endregion

    }

}
