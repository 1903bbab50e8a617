/*
 * Exercises the database-level helpers: appending entities, looking up and creating symbol-table
 * records, walking blocks, layouts and objects, building blocks from entities, handle conversion,
 * object-id collections, point geometry and colour strings. xUnit builds a new class instance per
 * test, so each test gets a fresh database from the field. Database tests work inside one
 * transaction that is never committed. Only the current-space test uses the active document's
 * database, and it resets that document's layout when done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bricscad.ApplicationServices;
using csExtensions;
using Teigha.Colors;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Xunit;

namespace AcObjectExtensions.Tests
{
    /// <summary>Jobs 8, 16-19, 26, 39, 41 and 43: the drawing database and its plain helpers.</summary>
    public class DatabaseTests
    {
        private readonly Database db = new Database(true, true);

        private static Line NewLine(double x1, double y1, double x2, double y2)
        {
            return new Line(new Point3d(x1, y1, 0), new Point3d(x2, y2, 0));
        }

        [Fact]
        public void AppendEntitiesGivesIdsAndOwnerAndKeepsExistingIds()
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord ms = db.dtGetModelSpace(tr);
                Line first = NewLine(0, 0, 10, 0);
                // Appending sets the owner to model space and returns a new, non-null id.
                ObjectId id = ms.dtAppendEntity(tr, first);
                Assert.False(id.IsNull);
                Assert.Equal(ms.ObjectId, first.OwnerId);

                // An entity that already has an id returns that same id and is not added again, so
                // model space ends with two entities, not three.
                List<ObjectId> ids = ms.dtAppendEntity(tr, new List<Entity> { first, NewLine(0, 0, 0, 5) });
                Assert.Equal(id, ids[0]);
                Assert.NotEqual(id, ids[1]);
                Assert.Equal(2, ms.Cast<ObjectId>().Count());
            }
        }

        [Fact]
        public void SymbolTableLookupsAreExactOrCaseFree()
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                db.dtAddNamedBlock(tr, "Tuer");
                Assert.True(db.dtLayerExists(tr, "0"));
                // With false, names match without regard to case: "tuer" finds Tuer and
                // "CONTINUOUS" finds the linetype. "Wand" is simply absent.
                Assert.True(db.dtBlockExists(tr, "tuer", false));
                Assert.True(db.dtLineTypeExists(tr, "CONTINUOUS", false));
                Assert.True(db.dtTextsytleExists(tr, "Standard"));
                Assert.False(db.dtLayerExists(tr, "Wand", false));

                // Table names may be given as short forms in any case, such as "ltyp", "block" or
                // "LTYP".
                Assert.IsType<LinetypeTable>(db.dtGetTable(tr, "ltyp"));
                Assert.Equal(db.dtGetBlockTableRecordId(tr, "Tuer"), db.dtGetTableRecord(tr, "block", "Tuer", false));
                Assert.Equal("Tuer", db.dtGetBlockTableRecord(tr, "Tuer").Name);
                Assert.Equal(ObjectId.Null, db.dtGetLayerTableRecordId(tr, "Wand"));
                Assert.Equal("0", db.dtGetLayerTableRecord(tr, "0").Name);
                Assert.Equal("Standard", db.dtGetTextStyleTableRecord(tr, "Standard").Name);
                // Quotes around the style name are stripped, so the quoted name finds the same
                // existing style id.
                Assert.Equal(db.dtGetTextStyleTableRecordId(tr, "Standard"), db.dtGetTextStyleTableRecordId(tr, "'Standard'", "Arial", false));
            }
        }

        [Fact]
        public void CreatingLookupsAddTheRecordOnlyWhenAsked()
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // With false, an absent layer gives the null id; with true, the layer is created.
                Assert.Equal(ObjectId.Null, db.dtGetLayerTableRecord(tr, "A", false));
                Assert.False(db.dtGetLayerTableRecord(tr, "A", true).IsNull);
                Color red = Color.FromColorIndex(ColorMethod.ByAci, 1);
                ObjectId b = db.dtGetLayerTableRecord(tr, "B", true, red);
                // The new layer holds the very Color instance that was passed in.
                Assert.Same(red, ((LayerTableRecord)tr.GetObject(b, OpenMode.ForRead)).Color);
                ObjectId continuous = (ObjectId)db.dtGetTableRecord(tr, "LTYP", "Continuous", false);
                // The name "*C:1" is stored as "C1". Asking again for "C1" returns the same id
                // instead of adding a second layer.
                ObjectId c = db.dtGetLayerTableRecord(tr, "*C:1", true, red, continuous);
                LayerTableRecord layerC = (LayerTableRecord)tr.GetObject(c, OpenMode.ForRead);
                Assert.Equal("C1", layerC.Name);
                Assert.Equal(continuous, layerC.LinetypeObjectId);
                Assert.Equal(c, db.dtGetLayerTableRecord(tr, "C1", true, red, continuous));

                Assert.Equal(ObjectId.Null, db.dtGetTextStyleTableRecordId(tr, "Norm", "Arial", false));
                // Quotes are stripped from both the style name and the typeface before the style
                // is created.
                ObjectId style = db.dtGetTextStyleTableRecordId(tr, "'Norm'", "'Arial'", true);
                TextStyleTableRecord norm = (TextStyleTableRecord)tr.GetObject(style, OpenMode.ForRead);
                Assert.Equal("Norm", norm.Name);
                Assert.Equal("Arial", norm.Font.TypeFace);
            }
        }

        [Fact]
        public void WalkingTheDrawingFindsEverySpaceBlockAndObject()
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                AttributeDefinition def = new AttributeDefinition { Tag = "NR", TextString = "1" };
                ObjectId blockId = db.dtAddNamedBlock(tr, "Tisch", new List<Entity> { NewLine(0, 0, 1, 0), def }, Point3d.Origin);
                db.dtAddUnnamedBlock(tr, "U");
                BlockTableRecord ms = db.dtGetModelSpace(tr);
                BlockReference br = new BlockReference(Point3d.Origin, blockId);
                ms.dtAppendEntity(tr, br);
                AttributeReference att = new AttributeReference();
                // The attribute reference is built by hand from the definition and the reference's
                // transform, then appended to the reference.
                att.SetAttributeFromBlock(def, br.BlockTransform);
                ObjectId attId = br.AttributeCollection.AppendAttribute(att);
                ObjectId lineId = ms.dtAppendEntity(tr, NewLine(5, 5, 6, 6));

                // Four records, each listed once: model space, paper space, the named block and
                // the anonymous one.
                ObjectIdCollection all = db.dtGetAllBlockTableRecordsAndLayouts(tr);
                Assert.Equal(4, all.Count);
                Assert.Equal(all.Count, all.Cast<ObjectId>().Distinct().Count());
                // With false, only Tisch is listed; the spaces and the anonymous block are left
                // out.
                Assert.Equal(new[] { "Tisch" }, db.dtGetBlockNames(tr, false));
                Assert.Equal(4, db.dtGetBlockTableRecords(tr, true).Count);
                Assert.Equal(2, db.dtGetLayoutsBlockTableRecords(tr).Count);
                Assert.Empty(db.dtGetXrefs(tr));

                // Two lines: the one inside Tisch and the one in model space.
                ObjectIdCollection lines = db.dtGetAllObjectIds(tr, new List<Type> { typeof(Line) });
                Assert.Equal(2, lines.Count);
                Assert.Contains(lineId, lines);
                // The attribute reference owned by the block reference is found under its own type
                // only.
                Assert.DoesNotContain(attId, db.dtGetAllObjectIds(tr, new List<Type> { typeof(BlockReference) }));
                Assert.Contains(attId, db.dtGetAllObjectIds(tr, new List<Type> { typeof(AttributeReference) }));
                // Five objects in all: two lines, the attribute definition, the block reference
                // and its attribute reference.
                Assert.Equal(5, db.dtGetAllObjectIds(tr).Count);

                Assert.Equal(2, db.dtGetDBDictionaries(tr).Count);
                // Dictionary names match without regard to case; an absent dictionary gives the
                // null id.
                Assert.Equal(db.PlotSettingsDictionaryId, db.dtGetDBDictionary(tr, "acad_plotsettings"));
                Assert.Equal(ObjectId.Null, db.dtGetDBDictionary(tr, "ACAD_IMAGE_DICT"));
            }
        }

        [Fact]
        public void CurrentSpaceFollowsTheCurrentLayout()
        {
            Database active = Application.DocumentManager.MdiActiveDocument.Database;
            using (Transaction tr = active.TransactionManager.StartTransaction())
            {
                ObjectId model = active.dtGetModelSpace(tr).ObjectId;
                ObjectId paper = active.dtGetBlockTableRecordId(tr, BlockTableRecord.PaperSpace);
                // The finally block switches back to Model, so later tests that use the active
                // document start in model space.
                try
                {
                    // Layout1 is a paper layout, so both current-space overloads return the
                    // paper-space record.
                    active.dtSetLayoutToCurrent("Layout1");
                    Assert.Equal(paper, active.dtGetCurrentSpace(tr).ObjectId);
                    Assert.Equal(paper, active.dtGetCurrentSpace(OpenMode.ForRead).ObjectId);
                    // Switching by the model-space record id returns both overloads to model
                    // space.
                    active.dtSetLayoutToCurrent(model, true);
                    Assert.Equal(model, active.dtGetCurrentSpace(tr).ObjectId);
                    Assert.Equal(model, active.dtGetCurrentSpace(OpenMode.ForRead).ObjectId);
                }
                finally { active.dtSetLayoutToCurrent("Model"); }
            }
        }

        [Fact]
        public void BlocksHoldTheEntitiesMovedByMinusTheBasePoint()
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The base point (10,5,0) is subtracted: the line start (12,7) becomes (2,2), and
                // the text location (11,9) becomes (1,4).
                ObjectId named = db.dtAddNamedBlock(tr, "Fenster", new List<Entity> { NewLine(12, 7, 13, 7), new MText { Contents = "Hallo", Location = new Point3d(11, 9, 0) } }, new Point3d(10, 5, 0));
                List<Entity> moved = ((BlockTableRecord)tr.GetObject(named, OpenMode.ForRead)).Cast<ObjectId>().Select(i => (Entity)tr.GetObject(i, OpenMode.ForRead)).ToList();
                Assert.Equal(new Point3d(2, 2, 0), ((Line)moved[0]).StartPoint);
                Assert.Equal(new Point3d(1, 4, 0), ((MText)moved[1]).Location);

                ObjectId u1 = db.dtAddUnnamedBlock(tr, "U");
                // Each call produces a new *U name. The line from (1,1) with base point (1,1)
                // starts at the origin.
                ObjectId u2 = db.dtAddUnnamedBlock(tr, "U", new List<Entity> { NewLine(1, 1, 2, 2) }, new Point3d(1, 1, 0));
                string n1 = ((BlockTableRecord)tr.GetObject(u1, OpenMode.ForRead)).Name, n2 = ((BlockTableRecord)tr.GetObject(u2, OpenMode.ForRead)).Name;
                Assert.StartsWith("*U", n1);
                Assert.NotEqual(n1, n2);
                Assert.Equal(Point3d.Origin, ((Line)tr.GetObject(((BlockTableRecord)tr.GetObject(u2, OpenMode.ForRead)).Cast<ObjectId>().Single(), OpenMode.ForRead)).StartPoint);

                ObjectId lineId = db.dtGetModelSpace(tr).dtAppendEntity(tr, NewLine(3, 4, 5, 4));
                ObjectId textId = db.dtGetModelSpace(tr).dtAppendEntity(tr, new MText { Contents = "Hallo", Location = new Point3d(6, 7, 0) });
                // dtToBlock copies the entities unshifted into a new block and leaves the
                // originals in model space, not erased.
                new ObjectIdCollection(new[] { lineId, textId }).dtToBlock("Kopie");
                List<ObjectId> copy = db.dtGetBlockTableRecord(tr, "Kopie").Cast<ObjectId>().ToList();
                Assert.Equal(new Point3d(3, 4, 0), ((Line)tr.GetObject(copy[0], OpenMode.ForRead)).StartPoint);
                Assert.Equal(new Point3d(6, 7, 0), ((MText)tr.GetObject(copy[1], OpenMode.ForRead)).Location);
                Assert.False(lineId.IsErased);
            }
        }

        [Fact]
        public void HandlesTurnIntoIdsAndBack()
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                ObjectId id = db.dtGetModelSpace(tr).dtAppendEntity(tr, NewLine(0, 0, 1, 1));
                // The handle string converts back to the same id; a string that matches no handle
                // gives the null id.
                string handle = id.dtToHandleString();
                Assert.Equal(id, db.dtHandleToObjectId(handle));
                Assert.Equal(ObjectId.Null, db.dtHandleToObjectId("XYZ"));
            }
        }

        [Fact]
        public void ObjectIdHelpers()
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord ms = db.dtGetModelSpace(tr);
                List<ObjectId> ids = ms.dtAppendEntity(tr, new List<Entity> { NewLine(-1, 2, 3, 4), new DBPoint(new Point3d(5, -6, 7)), new MText { Contents = "Hallo", Location = new Point3d(20, 30, 0), TextHeight = 1 } });
                Assert.True(ids[0].dtIsTypeOf(tr, typeof(Line)));
                // The type check is exact: a DBPoint is not reported as an Entity even though it
                // derives from one.
                Assert.False(ids[1].dtIsTypeOf(tr, typeof(Entity)));
                ObjectIdCollection coll = ids.dtToObjectIdCollection();
                Assert.Equal(ids, coll.dtToList());
                // The extents span all three entities. The minimum takes x -1 from the line, y -6
                // from the point and z 0 from the line and text. The maximum takes x 25 and y 30
                // from the text's extents and z 7 from the point.
                Extents3d ext = coll.dtGeometricExtents(tr);
                Assert.Equal(new Point3d(-1, -6, 0), ext.MinPoint);
                Assert.Equal(new Point3d(25, 30, 7), ext.MaxPoint);
                // Keys are upper-cased; the values stay the same.
                Dictionary<string, ObjectId> upper = new Dictionary<string, ObjectId> { { "wand", ids[0] } }.dtKeyToUpper();
                Assert.Equal(ids[0], upper["WAND"]);
            }
        }

        [Fact]
        public void PointHelpers()
        {
            Point3dCollection square = new Point3dCollection();
            foreach (double[] c in new[] { new[] { 0.0, 0.0 }, new[] { 10.0, 0.0 }, new[] { 10.0, 10.0 }, new[] { 0.0, 10.0 } })
                square.Add(new Point3d(c[0], c[1], 0));
            Point2dCollection square2d = new Point2dCollection();
            foreach (Point3d p in square) square2d.Add(p.dtToPoint2d());

            // Only x and y are tested, so z = 3 makes no difference; the 3d point collection also
            // works for 2d points.
            Assert.True(new Point3d(5, 5, 3).dtIsInside(square));
            Assert.False(new Point3d(15, 5, 0).dtIsInside(square));
            Assert.True(new Point2d(1, 9).dtIsInside(square));
            Assert.True(new Point2d(9, 1).dtIsInside(square2d));
            Assert.False(new Point2d(-1, 1).dtIsInside(square2d));

            Assert.Equal(new Point3d(1, 2, 3), new Point2d(1, 2).dtToPoint3d(3));
            Assert.Equal(new Point3d(1, 2, 0), new Point2d(1, 2).dtToPoint3d());
            Assert.True(new Point3d(1, 2, 3).dtIsEqualTo(new Point3d(1, 2, 3)));
            // With tolerance 1, (0.9,0.9) lies about 1.27 from the origin and counts as unequal,
            // while (0.5,0.5,0) at about 0.71 counts as equal, which fits a distance check.
            Assert.False(new Point2d(0, 0).dtIsEqualTo(new Point2d(0.9, 0.9), 1));
            Assert.True(new Point3d(0, 0, 0).dtIsEqualTo(new Point3d(0.5, 0.5, 0), 1));
            Assert.Equal(new Point3d(2, 1, 0), Point3d.Origin.dtGetMidPointTo(new Point3d(4, 2, 0)));
        }

        [Fact]
        public void ColourToRgbString()
        {
            // The string is "#" followed by alpha, red, green and blue as two hex digits each:
            // alpha 128 becomes 80, and 10, 11, 12 become 0A, 0B, 0C.
            Assert.Equal("#FFFF0000", System.Drawing.Color.Red.dtToRGBcolorString());
            Assert.Equal("#800A0B0C", System.Drawing.Color.FromArgb(128, 10, 11, 12).dtToRGBcolorString());
        }
    }
}
