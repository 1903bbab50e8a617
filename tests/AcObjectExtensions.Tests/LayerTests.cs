/*
 * Exercises the layer, layer-state, layer-picker, purge, drawing-property, block-lookup and
 * layer-merge extension methods on fresh in-memory Database objects. Each test opens a transaction
 * and checks results on the records it reads back. The small static helpers build ACI colours,
 * open layer records, create block definitions and append to model space, and LayerMessageTests
 * reuses them. LayerMessageTests captures Console output to check the editor messages the same
 * methods print. It sits in the xUnit "Console" collection, so its tests do not run in parallel
 * with others of that collection while Console.Out is swapped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bricscad.ApplicationServices;
using Teigha.Colors;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Xunit;

namespace AcObjectExtensions.Tests
{
    /// <summary>Jobs 23 to 33: layers, layer states, the layer picker, purge, drawing properties, block lookups.</summary>
    public class LayerTests
    {
        /// <summary>
        /// Builds an ACI colour from an index so assertions can compare Color.ColorIndex
        /// afterwards; LayerMessageTests reaches it through its own wrapper.
        /// </summary>
        internal static Color Aci(short index) { return Color.FromColorIndex(ColorMethod.ByAci, index); }

        /// <summary>
        /// Opens the layer record read-only in the given transaction; the tests keep such records
        /// and check them after later calls, relying on the same open object reflecting changes
        /// made within that transaction.
        /// </summary>
        internal static LayerTableRecord Layer(Transaction tr, ObjectId id) { return (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead); }

        /// <summary>
        /// The new record is added to the block table before entities are appended, so it is
        /// database-resident and AppendEntity can hand each entity an id; the block's id is
        /// returned.
        /// </summary>
        internal static ObjectId Block(Database db, Transaction tr, string name, params Entity[] entities)
        {
            BlockTableRecord btr = new BlockTableRecord { Name = name };
            ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite)).Add(btr);
            foreach (Entity e in entities) btr.AppendEntity(e);
            return btr.ObjectId;
        }

        /// <summary>
        /// Looks up a linetype id through dtGetTableRecord with the table key "LTYP" and casts the
        /// returned object back to ObjectId.
        /// </summary>
        internal static ObjectId Linetype(Database db, Transaction tr, string name) { return (ObjectId)db.dtGetTableRecord(tr, "LTYP", name, false); }

        /// <summary>
        /// Appends the entity to model space and returns its new id, which the merge and purge
        /// tests use to refer to it later.
        /// </summary>
        internal static ObjectId InModel(Database db, Transaction tr, Entity e) { return db.dtGetModelSpace(tr).AppendEntity(e); }

        [Fact]
        public void AddLayerOverloadsCreateLayersWithTheirProperties()
        {
            Database db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                ObjectId a = db.dtAddLayer(tr, "A");
                Assert.True(db.dtLayerExists(tr, "A"));
                // Layer names compare case-insensitively: adding "a" after "A" returns the
                // existing id instead of creating a second layer.
                Assert.Equal(a, db.dtAddLayer(tr, "a"));
                // The bool overload sets plottability, so false gives a non-plotting layer.
                Assert.False(Layer(tr, db.dtAddLayer(tr, "P", false)).IsPlottable);
                Assert.Equal(1, Layer(tr, db.dtAddLayer(tr, "C", Aci(1))).Color.ColorIndex);
                // The numeric lineweight is read as hundredths of a millimetre: 25 becomes
                // LineWeight025.
                LayerTableRecord w25 = Layer(tr, db.dtAddLayer(tr, "W25", Aci(2), 25));
                Assert.Equal(LineWeight.LineWeight025, w25.LineWeight);
                Assert.Equal(2, w25.Color.ColorIndex);
                // 33 is not a standard lineweight; the expected result is LineWeight000, not an
                // exception.
                Assert.Equal(LineWeight.LineWeight000, Layer(tr, db.dtAddLayer(tr, "W33", Aci(2), 33)).LineWeight);
                // Continuous exists because the database was built with default contents, so the
                // string overload finds it by name.
                LayerTableRecord lt = Layer(tr, db.dtAddLayer(tr, "L", Aci(4), "Continuous"));
                Assert.Equal(LayerTests.Linetype(db, tr, "Continuous"), lt.LinetypeObjectId);
                Assert.Equal(4, lt.Color.ColorIndex);
            }
        }

        [Fact]
        public void AddLayerWithAnInvalidNameCreatesNothing()
        {
            Database db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Names with characters not allowed in symbol names give ObjectId.Null from the
                // plain, bool, colour and colour-plus-linetype overloads.
                Assert.True(db.dtAddLayer(tr, "a<b").IsNull);
                Assert.True(db.dtAddLayer(tr, "a:b", true).IsNull);
                Assert.True(db.dtAddLayer(tr, "a?b", Aci(1)).IsNull);
                Assert.True(db.dtAddLayer(tr, "a*b", Aci(1), "Continuous").IsNull);
                // An empty name in dtAddLayer_DB also yields a null id, before the missing x.lin
                // file matters.
                Assert.True(db.dtAddLayer_DB(tr, false, "", false, Aci(1), true, "x.lin", "Continuous", "LineWeight025", 0, "").IsNull);
                // The colour-plus-lineweight overload is the one case expected to throw for a bad
                // name instead of returning null.
                Assert.ThrowsAny<Exception>(() => db.dtAddLayer(tr, "a=b", Aci(1), 25));
                // Only layer 0 remains afterwards, so none of the failed calls leaves a record
                // behind.
                Assert.Equal(new[] { "0" }, db.dtGetLayers(tr).Keys);
            }
        }

        [Fact]
        public void AddLayerDbLoadsTheLinetypeFromALinFileAndSetsAllProperties()
        {
            // A uniquely named temp folder holds the .lin file; finally deletes it with its
            // contents even if an assertion fails.
            string dir = Path.Combine(Path.GetTempPath(), "LayerTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string lin = Path.Combine(dir, "test.lin");
                // One linetype in .lin format: a header line starting with * gives name and
                // description, the next an A-aligned pattern of a 0.5 dash and a 0.25 gap.
                File.WriteAllText(lin, ";; test linetypes\n*DASHED2,Dashed __ __ __\nA,.5,-.25\n");
                Database db = new Database(true, true);
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // The first bool being false means an existing layer is not updated, as the
                    // repeat call below shows; the second bool concerns xref layers (see
                    // LayerMessageTests); then colour, plot flag, .lin path, linetype name, a
                    // lineweight enum name as text, transparency percent and description.
                    ObjectId id = db.dtAddLayer_DB(tr, false, "D", false, Aci(5), false, lin, "DASHED2", "LineWeight050", 30, "Wände");
                    LayerTableRecord d = Layer(tr, id);
                    Assert.Equal("D", d.Name);
                    Assert.Equal(5, d.Color.ColorIndex);
                    Assert.False(d.IsPlottable);
                    Assert.Equal(LineWeight.LineWeight050, d.LineWeight);
                    // Transparency 30 gives alpha 178, matching 255 × 70 / 100 = 178.5 with the
                    // fraction dropped.
                    Assert.Equal(178, d.Transparency.Alpha);
                    Assert.Equal("Wände", d.Description);
                    LinetypeTableRecord dashed = (LinetypeTableRecord)tr.GetObject(d.LinetypeObjectId, OpenMode.ForRead);
                    Assert.Equal("DASHED2", dashed.Name);
                    // The asserted description is the one written in the file, so the linetype was
                    // loaded from it rather than found already present.
                    Assert.Equal("Dashed __ __ __", dashed.AsciiDescription);
                    // With the first flag false, repeating an existing name returns its id and
                    // changes nothing: the colour stays 5 although 1 was passed.
                    Assert.Equal(id, db.dtAddLayer_DB(tr, false, "D", false, Aci(1), true, lin, "Continuous", "LineWeight025", 0, ""));
                    Assert.Equal(5, d.Color.ColorIndex);
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void LayerStatesAreSetAndClearedByName()
        {
            Database db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // X|L carries a bar in its name, which the filters below treat as an xref layer
                // from the name alone.
                foreach (string name in new[] { "A", "B", "X|L" }) db.dtAddLayer(tr, name);
                LayerTableRecord a = db.dtGetLayerTableRecord(tr, "A"), x = db.dtGetLayerTableRecord(tr, "X|L");
                // Missing has no layer, so the state calls must skip unknown names without
                // failing.
                List<string> names = new List<string> { "A", "X|L", "Missing" };

                db.dtLayerLock(tr, names);
                Assert.True(a.IsLocked && x.IsLocked);
                // dtLayerUnlockAll returns the names it actually unlocked, in table order.
                Assert.Equal(new[] { "A", "X|L" }, db.dtLayerUnlockAll(tr));
                Assert.False(a.IsLocked || x.IsLocked);
                // For dtLayerLock the flag chooses the action: true locks the listed layers and
                // false unlocks them, so only A ends unlocked.
                db.dtLayerLock(tr, names, true);
                db.dtLayerLock(tr, new List<string> { "A" }, false);
                Assert.True(x.IsLocked && !a.IsLocked);

                db.dtLayerFreeze(tr, names);
                Assert.True(a.IsFrozen && x.IsFrozen);
                // Here the flag has the opposite sense to locking: true thaws A while X|L stays
                // frozen.
                db.dtLayerFreeze(tr, new List<string> { "A" }, true);
                Assert.True(x.IsFrozen && !a.IsFrozen);

                db.dtLayerOff(tr, names);
                Assert.True(a.IsOff && x.IsOff);
                // Same sense as freezing: true turns A back on and leaves X|L off.
                db.dtLayerOff(tr, new List<string> { "A" }, true);
                Assert.True(x.IsOff && !a.IsOff);

                // Keys follow table order; without flags every layer is listed.
                Assert.Equal(new[] { "0", "A", "B", "X|L" }, db.dtGetLayers(tr).Keys);
                // First flag true drops the bar name, false keeps it; with the second flag true
                // only bar names are listed whatever the first flag is, and each value is the
                // record id.
                Assert.Equal(new[] { "0", "A", "B" }, db.dtGetLayers(tr, true).Keys);
                Assert.Equal(new[] { "0", "A", "B", "X|L" }, db.dtGetLayers(tr, false).Keys);
                Assert.Equal(new[] { "X|L" }, db.dtGetLayers(tr, false, true).Keys);
                Assert.Equal(x.ObjectId, db.dtGetLayers(tr, true, true)["X|L"]);
            }
        }

        [Fact]
        public void SelectLayerDialogPicksFromAWindowOnlyWhenThereAreSeveralLayers()
        {
            Database db = new Database(true, true);
            List<List<string>> shown = new List<List<string>>();
            // Runs on each WinForms idle event: for every visible SelectListItemDialog it records
            // the listed names, selects the second entry and clicks OK, so the dialog returns
            // without user input.
            EventHandler pickSecond = (s, e) =>
            {
                foreach (frmsExtensions.SelectListItemDialog dialog in System.Windows.Forms.Application.OpenForms.OfType<frmsExtensions.SelectListItemDialog>().ToList())
                {
                    if (!dialog.Visible) continue;
                    shown.Add(dialog._List.Items.Cast<string>().ToList());
                    dialog._List.SelectedIndex = 1;
                    dialog._OK.PerformClick();
                }
            };
            // Attached only around the dialog calls; finally detaches it so a failing assertion
            // does not leave it firing for later tests.
            System.Windows.Forms.Application.Idle += pickSecond;
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (string name in new[] { "A", "X|L" }) db.dtAddLayer(tr, name);
                    // By default the bar name is left out, so the list is 0 and A and index 1
                    // gives A.
                    Assert.Equal("A", db.dtSelectLayerDialog(tr, "Layer?"));
                    // With false the bar name is listed too, yet the second entry is still A.
                    Assert.Equal("A", db.dtSelectLayerDialog(tr, "Layer?", false));
                    // Exactly two dialogs were shown so far, with these lists in order.
                    Assert.Equal(new[] { new List<string> { "0", "A" }, new List<string> { "0", "A", "X|L" } }, shown);

                    // With the last flag true only X|L qualifies; a single candidate is returned
                    // without a dialog, so shown stays at two entries.
                    Assert.Equal("X|L", db.dtSelectLayerDialog(tr, "Layer?", false, true));
                    db.dtGetLayerTableRecord(tr, "X|L").Erase();
                    // After X|L is erased no candidate is left and the result is null, again
                    // without a dialog.
                    Assert.Null(db.dtSelectLayerDialog(tr, "Layer?", false, true));
                    Assert.Equal(2, shown.Count);
                }
            }
            finally
            {
                System.Windows.Forms.Application.Idle -= pickSecond;
            }
        }

        /// <summary>Layers, linetypes, styles and blocks of which one of each is used.</summary>
        private static Database PurgeDrawing(out Transaction tr)
        {
            Database db = new Database(true, true);
            // The transaction goes back to the caller open through the out parameter, because
            // purging and reading the names happen inside it.
            tr = db.TransactionManager.StartTransaction();
            LinetypeTable ltt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForWrite);
            ObjectId usedLt = ltt.Add(new LinetypeTableRecord { Name = "UsedLt" });
            ltt.Add(new LinetypeTableRecord { Name = "FreeLt" });
            TextStyleTable tst = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForWrite);
            ObjectId usedStyle = tst.Add(new TextStyleTableRecord { Name = "UsedStyle" });
            tst.Add(new TextStyleTableRecord { Name = "FreeStyle" });
            // Used is kept by the model-space insert placed on it, Unused has no references, and
            // InFree is used only by a line inside Inner.
            db.dtAddLayer(tr, "Used");
            db.dtAddLayer(tr, "Unused");
            db.dtAddLayer(tr, "InFree");
            // Giving Used the UsedLt linetype keeps that linetype in use while FreeLt stays
            // unreferenced.
            db.dtGetLayerTableRecord(tr, "Used").LinetypeObjectId = usedLt;
            // The current layer has nothing on it but must still survive purge.
            db.Clayer = db.dtAddLayer(tr, "Current");
            // Inner is inserted only inside Outer and Outer nowhere, so purging frees Outer first,
            // then Inner, and only then InFree, which needs repeated passes.
            ObjectId inner = Block(db, tr, "Inner", new Line(Point3d.Origin, new Point3d(1, 0, 0)) { Layer = "InFree" });
            Block(db, tr, "Outer", new BlockReference(Point3d.Origin, inner));
            // Kept is inserted in model space and its text uses UsedStyle, so both the block and
            // the style stay.
            ObjectId kept = Block(db, tr, "Kept", new DBText { TextString = "T", TextStyleId = usedStyle });
            InModel(db, tr, new BlockReference(Point3d.Origin, kept) { Layer = "Used" });
            return db;
        }

        /// <summary>
        /// Names that must be gone after purge, including the Outer, Inner and InFree chain.
        /// </summary>
        private static readonly string[] Freed = { "Unused", "InFree", "FreeLt", "FreeStyle", "Outer", "Inner" };
        /// <summary>
        /// Names that must remain: records in use plus the defaults a new drawing carries;
        /// *Model_Space and *Paper_Space are blocks and ACAD is a registered application.
        /// </summary>
        private static readonly string[] Stay = { "0", "Used", "Current", "ByLayer", "ByBlock", "Continuous", "UsedLt", "Standard", "UsedStyle", "Kept", "*Model_Space", "*Paper_Space", "ACAD" };

        private static List<string> Names(Transaction tr, params ObjectId[] tableIds)
        {
            // Iterating a SymbolTable yields record ids; each is opened to collect its name across
            // all given tables in order.
            return tableIds.SelectMany(t => (SymbolTable)tr.GetObject(t, OpenMode.ForRead)).Select(id => ((SymbolTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name).ToList();
        }

        [Fact]
        public void PurgeErasesUnusedRecordsAlsoThoseFreedByAnEarlierPass()
        {
            Transaction tr;
            Database db = PurgeDrawing(out tr);
            db.dtPurge(tr);
            List<string> left = Names(tr, db.LayerTableId, db.LinetypeTableId, db.TextStyleTableId, db.BlockTableId, db.RegAppTableId);
            // No freed name may remain and every Stay name must still be there; other names do not
            // affect the result.
            Assert.Empty(Freed.Intersect(left));
            Assert.Empty(Stay.Except(left));
        }

        [Fact]
        public void PurgeableItemsListsEachErasedRecord()
        {
            Transaction tr;
            Database db = PurgeDrawing(out tr);
            ObjectIdCollection items = new ObjectIdCollection();
            // The collection is passed by ref and filled by the method; it must hold exactly the
            // Freed records, each already erased.
            db.dtPurgeGetToPurgeableItems(tr, ref items);
            // Erased records can only be opened with GetObject's third argument true, hence the
            // opened-erased flag here.
            Assert.Equal(Freed.OrderBy(n => n), items.Select(id => ((SymbolTableRecord)tr.GetObject(id, OpenMode.ForRead, true)).Name).OrderBy(n => n));
            Assert.True(items.All(id => id.IsErased));
        }

        [Fact]
        public void DwgPropertiesAreAddedAndOverwrittenOnlyWhenAsked()
        {
            Database db = new Database(true, true);
            db.dtSetDwgProperty("Projekt", "1", false);
            // With overwrite false the second value is ignored and Projekt keeps 1.
            db.dtSetDwgProperty("Projekt", "2", false);
            // A fresh DatabaseSummaryInfoBuilder is built from SummaryInfo after each change so
            // the table shows the current properties.
            IDictionary props = new DatabaseSummaryInfoBuilder(db.SummaryInfo).CustomPropertyTable;
            Assert.Equal("1", props["Projekt"]);
            // With true an existing key is overwritten and a new key added in the same call.
            db.dtSetDwgProperties(new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("Projekt", "3"), new KeyValuePair<string, string>("Plan", "A") }, true);
            props = new DatabaseSummaryInfoBuilder(db.SummaryInfo).CustomPropertyTable;
            Assert.Equal("3", props["Projekt"]);
            Assert.Equal("A", props["Plan"]);
            // With false the existing Plan keeps A.
            db.dtSetDwgProperties(new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("Plan", "B") }, false);
            Assert.Equal("A", new DatabaseSummaryInfoBuilder(db.SummaryInfo).CustomPropertyTable["Plan"]);
        }

        [Fact]
        public void BlocksWithAllOrAnyOfTheTags()
        {
            Database db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // B1 has NR and NAME, B2 a lowercase nr next to a non-attribute entity, B3 only
                // TYP.
                Block(db, tr, "B1", new AttributeDefinition { Tag = "NR" }, new AttributeDefinition { Tag = "NAME" });
                Block(db, tr, "B2", new AttributeDefinition { Tag = "nr" }, new Line());
                Block(db, tr, "B3", new AttributeDefinition { Tag = "TYP" });
            }
            // By default every listed tag must be present; tags compare case-insensitively, so
            // Name matches NAME.
            Assert.Equal(new[] { "B1" }, db.dtGetBlocksWithAttribute(new List<string> { "NR", "Name" }));
            // With false one matching tag is enough, so B2 qualifies through nr.
            Assert.Equal(new[] { "B1", "B2" }, db.dtGetBlocksWithAttribute(new List<string> { "NR", "Name" }, false));
            // The single-tag overload is case-insensitive too: Nr finds both NR and nr.
            Assert.Equal(new[] { "B1", "B2" }, db.dtGetBlocksWithAttribute("Nr"));
            Assert.Equal(new[] { "B3" }, db.dtGetBlocksWithAttribute("TYP", true));
            Assert.Equal(new[] { "B1" }, db.dtGetBlocksWithAttribute("NAME", false));
            // a wildcard is met by any matching tag, block by block, and leaves the caller's list alone
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Block(db, tr, "P1", new AttributeDefinition { Tag = "POS1" });
                Block(db, tr, "P2", new AttributeDefinition { Tag = "POSNR" });
            }
            List<string> tags = new List<string> { "Pos*" };
            Assert.Equal(new[] { "P1", "P2" }, db.dtGetBlocksWithAttribute(tags));
            Assert.Equal(new[] { "Pos*" }, tags);
        }

        [Fact]
        public void MergeLayerMovesTheEntitiesOfTheFirstLayer()
        {
            Database db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                ObjectId from = db.dtAddLayer(tr, "From"), to = db.dtAddLayer(tr, "To");
                Line inModel = new Line { Layer = "From" }, inBlock = new Line { Layer = "From" }, other = new Line { Layer = "0" };
                InModel(db, tr, inModel);
                InModel(db, tr, other);
                ObjectId b = Block(db, tr, "B", inBlock);
                // Merging by name moves every entity on From, in model space and inside block
                // definitions, and leaves entities on other layers alone.
                db.dtMergeLayer(tr, "From", "To");
                Assert.Equal(new[] { "To", "To", "0" }, new[] { inModel.Layer, inBlock.Layer, other.Layer });

                // From must still exist after the merge, since new lines are put on it by name.
                Line first = new Line { Layer = "From" }, second = new Line { Layer = "From" };
                ObjectId firstId = InModel(db, tr, first);
                InModel(db, tr, second);
                // With an id collection only those entities move; second stays on From until the
                // merge without a collection.
                db.dtMergeLayer(tr, from, to, new ObjectIdCollection(new[] { firstId }));
                Assert.Equal(new[] { "To", "From" }, new[] { first.Layer, second.Layer });
                db.dtMergeLayer(tr, from, to);
                Assert.Equal(to, second.LayerId);

                BlockReference br = new BlockReference(Point3d.Origin, b);
                ObjectId brId = InModel(db, tr, br);
                br.Layer = "To";
                AttributeReference att = new AttributeReference { Layer = "To" };
                br.AttributeCollection.AppendAttribute(att);
                // Limiting to the insert's id moves the block reference but not its attribute,
                // which keeps To; the full merge by name afterwards reaches the attribute as well.
                db.dtMergeLayer(tr, "To", "From", new ObjectIdCollection(new[] { brId }));
                Assert.Equal(new[] { "From", "To" }, new[] { br.Layer, att.Layer });
                db.dtMergeLayer(tr, "To", "From");
                Assert.Equal("From", att.Layer);
            }
        }
    }

    /// <summary>The jobs whose editor messages are read from standard output.</summary>
    [Collection("Console")]
    public class LayerMessageTests
    {
        /// <summary>
        /// Swaps Console.Out for a StringWriter while the action runs and returns what was written;
        /// finally restores the previous writer even if the action throws.
        /// </summary>
        private static string Output(Action action)
        {
            TextWriter old = Console.Out;
            StringWriter sw = new StringWriter();
            Console.SetOut(sw);
            try { action(); }
            finally { Console.SetOut(old); }
            return sw.ToString();
        }

        [Fact]
        public void AddLayerDbUpdatesExistingAndXrefLayersOnlyAsAsked()
        {
            Database db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                LayerTableRecord a = LayerTests.Layer(tr, db.dtAddLayer(tr, "A", Aci(1), "Continuous"));
                LayerTableRecord x = LayerTests.Layer(tr, db.dtAddLayer(tr, "X|L"));
                ObjectId byLayer = LayerTests.Linetype(db, tr, "ByLayer");

                // With the first flag true an existing layer is updated: colour, plot flag,
                // lineweight, transparency 50 as alpha 127 (255 × 50 / 100 = 127.5 with the
                // fraction dropped), description and linetype all change; ByLayer is already in
                // the table, so none.lin is not needed.
                Assert.Equal(a.ObjectId, db.dtAddLayer_DB(tr, true, "A", false, Aci(3), false, "none.lin", "ByLayer", "LineWeight018", 50, "neu"));
                Assert.Equal(new object[] { (short)3, false, LineWeight.LineWeight018, (byte)127, "neu", byLayer },
                             new object[] { a.Color.ColorIndex, a.IsPlottable, a.LineWeight, a.Transparency.Alpha, a.Description, a.LinetypeObjectId });

                // Transparency 150 and the unknown linetype Missing are both reported in German
                // messages, and transparency and linetype keep their earlier values.
                string output = Output(() => db.dtAddLayer_DB(tr, true, "A", false, Aci(3), false, "none.lin", "Missing", "LineWeight018", 150, "neu"));
                Assert.Contains("Transparenz", output);
                Assert.Contains("Linientyp", output);
                Assert.Equal(127, a.Transparency.Alpha);
                Assert.Equal(byLayer, a.LinetypeObjectId);

                // With the second flag false the X|L layer is left as it was.
                db.dtAddLayer_DB(tr, true, "X|L", false, Aci(3), true, "none.lin", "ByLayer", "LineWeight018", 0, "");
                Assert.Null(x.Color);
                // With the second flag true the X|L layer is updated as well.
                db.dtAddLayer_DB(tr, true, "X|L", true, Aci(3), true, "none.lin", "ByLayer", "LineWeight018", 0, "");
                Assert.Equal(3, x.Color.ColorIndex);
                // With the first flag true a missing layer is not created: the id is null and New
                // does not exist.
                Assert.True(db.dtAddLayer_DB(tr, true, "New", false, Aci(3), true, "none.lin", "ByLayer", "LineWeight018", 0, "").IsNull);
                Assert.False(db.dtLayerExists(tr, "New"));
            }
        }

        private static Color Aci(short index) { return LayerTests.Aci(index); }

        [Fact]
        public void AddLayerWithAnUnknownLinetypeKeepsItsLinetypeAndPrintsTheError()
        {
            Database db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                ObjectId id = db.dtAddLayer(tr, "L", Aci(1), "Continuous");
                // Unlike dtAddLayer_DB with the first flag false, this overload updates an
                // existing layer: the colour becomes 2, while the unknown linetype is reported and
                // Continuous stays.
                string output = Output(() => db.dtAddLayer(tr, "L", Aci(2), "Missing"));
                Assert.Contains("Linientyps", output);
                Assert.Equal(2, LayerTests.Layer(tr, id).Color.ColorIndex);
                Assert.Equal(LayerTests.Linetype(db, tr, "Continuous"), LayerTests.Layer(tr, id).LinetypeObjectId);
            }
        }

        [Fact]
        public void BlockExistAnswersAndTellsWhenAsked()
        {
            Database db = new Database(true, true);
            // A block with no entities, created only so that its name exists.
            using (Transaction tr = db.TransactionManager.StartTransaction()) LayerTests.Block(db, tr, "Tür");
            // The Editor comes from the active document, so this test needs a running host
            // application with a document open.
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            bool found = false, missing = true, quiet = false;
            // With the last argument true the result is printed behind a leading newline; the
            // double space in the not-found text is part of the expected output.
            Assert.Equal("\nBlock \"Tür\" gefunden.", Output(() => found = db.dtBlockExist(ed, "Tür", true)));
            Assert.Equal("\nBlock \"Fenster\"  NICHT gefunden.", Output(() => missing = db.dtBlockExist(ed, "Fenster", true)));
            // With false nothing is printed; both calls run because the first returns true.
            Assert.Equal("", Output(() => quiet = db.dtBlockExist(ed, "Tür", false) && !db.dtBlockExist(ed, "Fenster", false)));
            Assert.True(found && !missing && quiet);
        }
    }
}
