/*
 * Exercises the block-attribute, insertion, draw-order, reference-query and clone extension
 * methods against an in-memory drawing database, each test working inside one transaction that is
 * disposed without a commit. Two shared helpers build the fixtures: Block adds a named block
 * record holding the given entities, and Def makes an attribute definition fixed at (1,2,0).
 * Because of that fixed offset, expected attribute positions are the insertion point plus (1,2,0),
 * scaled or moved as the block is. AttributeEditorTests swaps standard input for a script so the
 * editor's prompts read prepared answers, then restores the old reader. Its xUnit collection keeps
 * it from running in parallel with other tests in that collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AcObjectExtensions;
using Bricscad.ApplicationServices;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Xunit;

namespace AcObjectExtensions.Tests
{
    /// <summary>Jobs 5, 6, 9, 11, 12, 14 and 37: attributes, insertion, draw order, reference queries, clone.</summary>
    public class AttributeTests
    {
        /// <summary>
        /// Opens the block table for write, adds the new record and appends the entities in
        /// argument order. The tests rely on that order when they compare tag lists such as
        /// "TAG1,TAG2". The record is returned still open in the caller's transaction, so a test
        /// can keep appending definitions to it later, as the sync tests do.
        /// </summary>
        internal static BlockTableRecord Block(Database db, Transaction tr, string name, params Entity[] entities)
        {
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            BlockTableRecord btr = new BlockTableRecord { Name = name };
            bt.Add(btr);
            foreach (Entity e in entities) btr.AppendEntity(e);
            return btr;
        }

        /// <summary>
        /// Every definition sits at (1,2,0) in block coordinates, so an unscaled reference at
        /// (10,0,0) gets its attribute at (11,2,0). A constant definition produces no attribute
        /// reference on insert.
        /// </summary>
        internal static AttributeDefinition Def(string tag, string text, bool constant = false)
        {
            return new AttributeDefinition { Tag = tag, TextString = text, Constant = constant, Position = new Point3d(1, 2, 0) };
        }

        private static BlockReference Ref(Transaction tr, ObjectId id) { return (BlockReference)tr.GetObject(id, OpenMode.ForRead); }

        /// <summary>
        /// Joins the attribute keys in the order the dictionary yields them, giving strings such as
        /// "TAG1,TAG3" that state both membership and order in one comparison.
        /// </summary>
        private static string Tags(BlockReference br, Transaction tr) { return string.Join(",", br.dtGetAttributes(tr).Keys); }

        [Fact]
        public void Job5_ReadAttributesAsTextAndIds()
        {
            Database db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The constant definition C is left out of the reference's attributes, so only
                // TAG1 and TAG2 become keys below.
                BlockTableRecord btr = Block(db, tr, "B", Def("TAG1", "d1"), Def("TAG2", "d2"), Def("C", "c", true));
                BlockReference br = btr.dtInsert(tr, new Point3d(10, 0, 0));

                Dictionary<string, string> values = br.dtGetAttributes(tr);
                Assert.Equal(new[] { "TAG1", "TAG2" }, values.Keys);
                Assert.Equal("d1", values["TAG1"]);
                // The false overload returns the text values and the true overload returns the
                // attribute object ids, keyed by tag in both cases.
                Assert.Equal("d2", br.dtGetAttributes(tr, false)["TAG2"]);

                AttributeReference att = br.dtGetAttributeObject(tr, "TAG2");
                Assert.Equal(att.ObjectId, br.dtGetAttributes(tr, true)["TAG2"]);
                Assert.Equal(br.ObjectId, att.OwnerId);
                // The definition offset (1,2,0) plus the insertion point (10,0,0) gives (11,2,0).
                Assert.Equal(new Point3d(11, 2, 0), att.Position);
                // When the extra flag is set, asking for a tag the reference does not have yields
                // null.
                Assert.Null(br.dtGetAttributeObject(tr, "NOPE", true));
            }
        }

        [Fact]
        public void Job6_SyncAfterDefinitionGainedAndLostTags()
        {
            Database db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                AttributeDefinition tag2 = Def("TAG2", "d2");
                BlockTableRecord btr = Block(db, tr, "B", Def("TAG1", "d1"), tag2);
                BlockReference br = btr.dtInsert(tr, new Point3d(10, 0, 0));
                // A user edit made before the definition changes, so the test can check that
                // syncing keeps it.
                br.dtGetAttributeObject(tr, "TAG1").TextString = "kept";

                // After the reference exists, the definition gains TAG3 and TAG4 and loses TAG2.
                btr.AppendEntity(Def("TAG3", "d3"));
                btr.AppendEntity(Def("TAG4", "d4"));
                tag2.Erase();

                // A plain sync adds references for the new tags with their default text (d3). It
                // keeps TAG2 even though its definition is gone, and it does not overwrite the
                // edited TAG1.
                br.dtAttsync(tr);
                Dictionary<string, string> values = br.dtGetAttributes(tr);
                Assert.Equal("TAG1,TAG2,TAG3,TAG4", string.Join(",", values.Keys));
                Assert.Equal("kept", values["TAG1"]);
                Assert.Equal("d3", values["TAG3"]);

                // With true, the sync also drops TAG2, whose definition was erased, while TAG1
                // still keeps its edited value.
                br.dtAttsync(tr, true);
                Assert.Equal("TAG1,TAG3,TAG4", Tags(br, tr));
                Assert.Equal("kept", br.dtGetAttributes(tr)["TAG1"]);
            }
        }

        [Fact]
        public void Job6_SyncChosenTagsAndAddByPattern()
        {
            Database db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                AttributeDefinition tag1 = Def("TAG1", "d1"), tag2 = Def("TAG2", "d2");
                BlockTableRecord btr = Block(db, tr, "B", tag1, tag2, Def("TAG3", "d3"), Def("C", "c", true));
                BlockTableRecord ms = db.dtGetModelSpace(tr);
                BlockReference br = btr.dtInsert(tr, new Point3d(10, 0, 0));
                br.dtGetAttributeObject(tr, "TAG1").TextString = "kept";

                // Both definitions move and TAG1 gets height 7, but only tag1 is listed for
                // syncing below.
                tag1.Position = tag2.Position = new Point3d(5, 5, 0);
                tag1.Height = 7;
                // The tag list matches regardless of case, so "tag1" syncs TAG1. TAG1 moves to
                // (10,0,0) + (5,5,0) = (15,5,0) and takes height 7 while keeping its value. TAG2
                // is not listed, so it stays at (11,2,0).
                br.dtAttsync(tr, new List<string> { "tag1" });
                AttributeReference att1 = br.dtGetAttributeObject(tr, "TAG1");
                Assert.Equal(new Point3d(15, 5, 0), att1.Position);
                Assert.Equal(7, att1.Height);
                Assert.Equal("kept", att1.TextString);
                Assert.Equal(new Point3d(11, 2, 0), br.dtGetAttributeObject(tr, "TAG2").Position);

                // The rotation overload inserts without attributes; they are added by pattern.
                BlockReference byList = Ref(tr, btr.dtInsert(Point3d.Origin, 0.0, ms));
                BlockReference byStar = Ref(tr, btr.dtInsert(Point3d.Origin, 0.0, ms));
                Assert.Equal(0, byList.AttributeCollection.Count);
                // The pattern is a comma-separated tag list matched without regard to case, so
                // "tag1,TAG3" adds exactly TAG1 and TAG3.
                byList.dtAddBlockAttributes(tr, "tag1,TAG3");
                // With no pattern, every non-constant definition is added: TAG1, TAG2 and TAG3,
                // without C.
                byStar.dtAddBlockAttributes(tr);
                Assert.Equal("TAG1,TAG3", Tags(byList, tr));
                Assert.Equal("TAG1,TAG2,TAG3", Tags(byStar, tr));
            }
        }

        [Fact]
        public void Job9_InsertOverloadsWithoutEditor()
        {
            Database db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The ID definition holds a field code. On insert, its ?BlockRefId placeholder is
                // replaced by the new reference's handle value, as the assertion below checks.
                BlockTableRecord btr = Block(db, tr, "B", new Line(Point3d.Origin, new Point3d(10, 0, 0)), Def("TAG1", "d1"),
                    Def("ID", @"%<\AcObjProp Object(?BlockRefId).Name>%"));
                BlockTableRecord ms = db.dtGetModelSpace(tr), other = Block(db, tr, "Other");
                ObjectId existing = db.dtAddLayer(tr, "Existing");
                Point3d p = new Point3d(100, 50, 0);

                // The transaction overload inserts into model space and fills the attributes from
                // the definitions' default texts.
                BlockReference inMs = btr.dtInsert(tr, p);
                Assert.Equal(ms.ObjectId, inMs.OwnerId);
                Assert.Equal(p, inMs.Position);
                Assert.Equal("d1", inMs.dtGetAttributes(tr)["TAG1"]);
                Assert.Equal(@"%<\AcObjProp Object(" + inMs.Handle.Value + ").Name>%", inMs.dtGetAttributes(tr)["ID"]);

                // Inserting into a given record with no layer name puts the reference on the
                // database's current layer and still adds both attributes.
                BlockReference plain = Ref(tr, btr.dtInsert(p, other));
                Assert.Equal(other.ObjectId, plain.OwnerId);
                Assert.Equal(db.Clayer, plain.LayerId);
                Assert.Equal(2, plain.AttributeCollection.Count);

                // An existing layer name is reused.
                Assert.Equal(existing, Ref(tr, btr.dtInsert(p, "Existing", ms)).LayerId);
                // The unknown name "New" is created on the fly, so the reference gets a real,
                // non-null layer id.
                BlockReference newLayer = Ref(tr, btr.dtInsert(p, "New", ms));
                Assert.Equal(db.dtGetLayerTableRecordId(tr, "New"), newLayer.LayerId);
                Assert.False(newLayer.LayerId.IsNull);

                // Scale 2 doubles the attribute offset: (100,50,0) + 2·(1,2,0) = (102,54,0).
                BlockReference scaled = Ref(tr, btr.dtInsert(p, "New", 2.0, ms));
                Assert.Equal(new Scale3d(2), scaled.ScaleFactors);
                Assert.Equal("New", scaled.Layer);
                Assert.Equal(new Point3d(102, 54, 0), scaled.dtGetAttributeObject(tr, "TAG1").Position);

                // The rotation overload sets the angle but adds no attributes.
                BlockReference rotated = Ref(tr, btr.dtInsert(p, Math.PI / 2, ms));
                Assert.Equal(Math.PI / 2, rotated.Rotation);
                Assert.Equal(0, rotated.AttributeCollection.Count);

                // Scale 3 turns the block point (10,0,0) into (30,0,0), and rotation by π/2 turns
                // that into (0,30,0). Adding the insertion point gives (100,80,0). IsEqualTo is
                // used because cos(π/2) is not exactly zero.
                BlockReference both = Ref(tr, btr.dtInsert(p, Math.PI / 2, 3.0, ms));
                Assert.Equal(new Scale3d(3), both.ScaleFactors);
                Assert.True(new Point3d(100, 80, 0).IsEqualTo(new Point3d(10, 0, 0).TransformBy(both.BlockTransform)));
            }
        }

        [Fact]
        public void Job11_AttributeDefinitionsReadCopiedAndAdded()
        {
            Database db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Definitions come back as values holding their tags, in block order; passing
                // false leaves the constant C out.
                BlockTableRecord a = Block(db, tr, "A", Def("T1", "a"), Def("C", "c", true));
                Assert.Equal(new[] { "T1", "C" }, a.dtGetAttributeDefinitions(tr).Values);
                Assert.Equal(new[] { "T1" }, a.dtGetAttributeDefinitions(tr, false).Values);

                BlockTableRecord b = Block(db, tr, "B", Def("t1", "b"), Def("T2", "b2"));
                // Copying from B adds only T2, appended after A's own definitions. B's t1 matches
                // A's T1 regardless of case and is skipped, and B itself keeps both of its
                // definitions.
                a.dtCopyAttributeDefinitionsBy(tr, b.ObjectId);
                Assert.Equal(new[] { "T1", "C", "T2" }, a.dtGetAttributeDefinitions(tr).Values);
                Assert.Equal(2, b.dtGetAttributeDefinitions(tr).Count);

                BlockReference br = a.dtInsert(tr, new Point3d(10, 0, 0));
                // Adding definitions to the block also adds attribute references to its existing
                // insertion. T3 is new and appears on br with text n at (11,2,0). t2 duplicates T2
                // regardless of case and adds nothing.
                a.dtAddAttributes(tr, new List<AttributeDefinition> { Def("T3", "n"), Def("t2", "x") });
                Assert.Equal(new[] { "T1", "C", "T2", "T3" }, a.dtGetAttributeDefinitions(tr).Values);
                Assert.Equal("T1,T2,T3", Tags(br, tr));
                AttributeReference t3 = br.dtGetAttributeObject(tr, "T3");
                Assert.Equal("n", t3.TextString);
                Assert.Equal(new Point3d(11, 2, 0), t3.Position);
            }
        }

        [Fact]
        public void Job12_DrawOrderToTopAndBottom()
        {
            Database db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord ms = db.dtGetModelSpace(tr);
                // Four lines at x = 0..3, appended in index order, which is also their starting
                // draw order.
                ObjectId[] l = Enumerable.Range(0, 4).Select(i => ms.dtAppendEntity(tr, new Line(new Point3d(i, 0, 0), new Point3d(i, 1, 0)))).ToArray();
                DrawOrderTable dot = (DrawOrderTable)tr.GetObject(ms.DrawOrderTableId, OpenMode.ForRead);

                // Moving l[0] and l[1] to the top puts them last in the full draw order while
                // keeping their relative order: 2, 3, 0, 1.
                ms.dtDraworder_ToTop(tr, new ObjectIdCollection(new[] { l[0], l[1] }));
                Assert.Equal(new[] { l[2], l[3], l[0], l[1] }, dot.GetFullDrawOrder(0));
                // Moving l[3] to the bottom puts it first and leaves the others in place: 3, 2, 0,
                // 1.
                ms.dtDraworder_ToBottom(tr, new ObjectIdCollection(new[] { l[3] }));
                Assert.Equal(new[] { l[3], l[2], l[0], l[1] }, dot.GetFullDrawOrder(0));
            }
        }

        [Fact]
        public void Job14_FindAndCountReferences()
        {
            Database db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord ms = db.dtGetModelSpace(tr);
                BlockTableRecord a = Block(db, tr, "A", new Line(Point3d.Origin, new Point3d(1, 0, 0)));
                BlockTableRecord b = Block(db, tr, "B");
                // A is inserted once inside B, and B three times in model space, so A is reached
                // through B's three references.
                ObjectId aInB = a.dtInsert(Point3d.Origin, b);
                for (int i = 0; i < 3; i++) b.dtInsert(new Point3d(i * 10, 0, 0), ms);

                // The direct query for A finds only its one reference, the one inside B.
                Assert.Equal(new[] { aInB }, a.dtGetBlockreferencies(tr, true));
                Assert.Equal(3, b.dtGetBlockreferencies(tr, true).Count);
                // The nested count for A is 4: its reference inside B plus the three references of
                // B. For B it is just its three direct references.
                Assert.Equal(4, a.dtGetBlockReferencesCountIncludeNested(tr, db, true, true));
                Assert.Equal(3, b.dtGetBlockReferencesCountIncludeNested(tr, db, true, true));

                // Returns one entry per block reference found, recording its block record, owner
                // and own id. Here that is three of B in model space and one of A inside B.
                OwnersByBlockreference all = db.dtGetBlockReferencesCountAll(tr);
                Assert.Equal(4, all.Count);
                Assert.Equal(3, all.Count(o => o.BlockTableRecordId == b.ObjectId && o.OwnerId == ms.ObjectId));
                Assert.Contains(all, o => o.BlockreferenceId == aInB && o.OwnerId == b.ObjectId);

                // View state: type code 5 holds the visibility state; other codes are not compared.
                BlockTableRecord d = Block(db, tr, "D", new Line(Point3d.Origin, new Point3d(1, 0, 0)));
                d.SetDynamicProperties(new DynamicBlockReferenceProperty(1, "Top"), new DynamicBlockReferenceProperty(5, "Front"));
                ObjectId[] r = Enumerable.Range(0, 3).Select(i => d.dtInsert(Point3d.Origin, ms)).ToArray();
                // Index 1 of the reference's collection is the type-5 property, so setting it sets
                // the view state. r[0] keeps the default "Front".
                Ref(tr, r[1]).DynamicBlockReferencePropertyCollection[1].Value = "Top";
                Ref(tr, r[2]).DynamicBlockReferencePropertyCollection[1].Value = "TOP";
                // a reference on an anonymous variant of D is found with D's own references
                BlockTableRecord variant = Block(db, tr, "*U", new Line(Point3d.Origin, new Point3d(1, 0, 0)));
                variant.SetDynamicBlock(d.ObjectId);
                ObjectId v = variant.dtInsert(Point3d.Origin, ms);
                Ref(tr, v).DynamicBlockReferencePropertyCollection[1].Value = "Top";
                // Matching ignores case, so "top" finds both "Top" and "TOP". The reference v on
                // the variant follows D's own references.
                Assert.Equal(new[] { r[1], r[2], v }, d.dtGetBlockReferencesByViewState(tr, "top"));
                // The nested count for D includes the reference on its variant: three direct
                // references plus v.
                Assert.Equal(4, d.dtGetBlockReferencesCountIncludeNested(tr, db, true, true));
                Assert.Equal(new[] { r[0] }, d.dtGetBlockReferencesByViewState(tr, "Front"));
                // A block without a view-state property yields an empty result.
                Assert.Empty(b.dtGetBlockReferencesByViewState(tr, "Top"));
            }
        }

        [Fact]
        public void Job37_ClonePlainEntityAndDynamicReference()
        {
            Database db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord ms = db.dtGetModelSpace(tr);
                Line line = new Line(new Point3d(1, 2, 0), new Point3d(3, 4, 0));
                ms.dtAppendEntity(tr, line);
                // A plain entity's clone is a separate object that has not been added to the
                // database, so its id is null.
                Line copy = (Line)line.dtClone(tr, ms);
                Assert.NotSame(line, copy);
                Assert.True(copy.ObjectId.IsNull);
                Assert.Equal(line.EndPoint, copy.EndPoint);

                // A reference to an anonymous variant "*U1" of the dynamic block "D".
                BlockTableRecord d = Block(db, tr, "D", new Line(Point3d.Origin, new Point3d(1, 0, 0)), Def("TAG", "d"));
                d.SetDynamicProperties(new DynamicBlockReferenceProperty(5, "Front"));
                BlockTableRecord variant = Block(db, tr, "*U", new Line(Point3d.Origin, new Point3d(1, 0, 0)));
                variant.SetDynamicBlock(d.ObjectId);
                // The reference points at the anonymous variant and carries a rotation and a
                // layer, so the test can check that the clone keeps them.
                BlockReference br = new BlockReference(new Point3d(5, 5, 0), variant.ObjectId) { Rotation = 0.5, LayerId = db.dtAddLayer(tr, "L") };
                ms.dtAppendEntity(tr, br);
                br.dtAddBlockAttributes(tr);
                br.dtGetAttributeObject(tr, "TAG").TextString = "value";
                Assert.Equal("*U1", br.Name);

                // Cloning a reference to a variant yields a reference to the dynamic block D
                // itself, owned by the given space. It keeps the position, rotation, layer and
                // attribute values, and the source's attribute value is left unchanged.
                BlockReference clone = (BlockReference)br.dtClone(tr, ms);
                Assert.Equal(d.ObjectId, clone.BlockTableRecord);
                Assert.Equal(ms.ObjectId, clone.OwnerId);
                Assert.Equal(br.Position, clone.Position);
                Assert.Equal(0.5, clone.Rotation);
                Assert.Equal("L", clone.Layer);
                Assert.Equal("value", clone.dtGetAttributes(tr)["TAG"]);
                Assert.Equal("value", br.dtGetAttributes(tr)["TAG"]);
            }
        }
    }

    /// <summary>Job 10: insertion with the editor, whose jig prompts read standard input.</summary>
    [Collection("Console")]
    public class AttributeEditorTests
    {
        /// <summary>
        /// Replaces Console.In with the script while run executes and restores the previous reader
        /// even if run throws, so no leftover input reaches later tests.
        /// </summary>
        private static T WithInput<T>(string input, Func<T> run)
        {
            TextReader oldIn = Console.In;
            Console.SetIn(new StringReader(input));
            try { return run(); }
            finally { Console.SetIn(oldIn); }
        }

        /// <summary>
        /// Each case scripts a point line, then an angle line. "5,6" with rotation asked reads 90°.
        /// "5,6,0" without rotation asks no angle, so "90" stays unread. An empty angle line gives
        /// 0°.
        /// </summary>
        [Theory]
        [InlineData("5,6\n90\n", true, 90, "")]
        [InlineData("5,6,0\n90\n", false, 0, "90")]
        [InlineData("5,6\n\n", true, 0, "")]
        public void Job10_InsertAtTypedPointAndAngle(string input, bool askRotate, double degrees, string unread)
        {
            Database db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord btr = AttributeTests.Block(db, tr, "B", AttributeTests.Def("TAG1", "d1"));
                string rest = null;
                ObjectId id = WithInput(input, () =>
                {
                    ObjectId r = Application.DocumentManager.MdiActiveDocument.Editor.dtInsert(tr, btr.ObjectId, askRotate);
                    // Reads back whatever the prompts left unconsumed, which shows how many lines
                    // they took.
                    rest = Console.In.ReadToEnd().Trim();
                    return r;
                });
                Assert.Equal(unread, rest);
                BlockReference br = (BlockReference)tr.GetObject(id, OpenMode.ForRead);
                Assert.Equal(db.dtGetModelSpace(tr).ObjectId, br.OwnerId);
                Assert.Equal(new Point3d(5, 6, 0), br.Position);
                // Compared to 12 decimal places because converting degrees to radians can round.
                Assert.Equal(degrees * Math.PI / 180, br.Rotation, 12);
                Assert.Equal("d1", br.dtGetAttributes(tr)["TAG1"]);
            }
        }

        [Fact]
        public void Job10_NewAttributeValuesAndCancelledDrag()
        {
            Database db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord btr = AttributeTests.Block(db, tr, "B", AttributeTests.Def("TAG1", "d1"), AttributeTests.Def("TAG2", "d2"));
                Bricscad.EditorInput.Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;

                // Only TAG2 gets the supplied value; TAG1 keeps its default d1.
                ObjectId id = WithInput("1,2\n", () => ed.dtInsert(tr, btr.ObjectId, new Dictionary<string, string> { { "TAG2", "new" } }, false));
                Dictionary<string, string> values = ((BlockReference)tr.GetObject(id, OpenMode.ForRead)).dtGetAttributes(tr);
                Assert.Equal("d1", values["TAG1"]);
                Assert.Equal("new", values["TAG2"]);

                // An empty first line cancels the point prompt, so the result is a null id and
                // nothing is inserted. Model space is left with only the first reference.
                Assert.True(WithInput("\n1,2\n", () => ed.dtInsert(tr, btr.ObjectId)).IsNull);
                Assert.Single(db.dtGetModelSpace(tr));
            }
        }
    }
}
