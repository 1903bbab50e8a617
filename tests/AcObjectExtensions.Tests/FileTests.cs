/*
 * Tests the extension methods that move drawing content between blocks, files and references. Each
 * test builds one or more default in-memory databases with small helpers and saves some of them
 * into a per-test temporary directory. It then calls the extension methods under test and checks
 * the result by reopening objects or by reading the written file back. The helpers open every
 * object for write directly through its ObjectId, so a test can inspect or change anything it has
 * fetched. Error cases expect a false or null result rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AcObjectExtensions;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Xunit;

namespace AcObjectExtensions.Tests
{
    /// <summary>Drawing files, xrefs, underlays and copies between drawings (jobs 13, 15, 20, 21, 28, 29, 40).</summary>
    [Collection("Console")] // error paths write alerts to the console
    public class FileTests : IDisposable
    {
        /// <summary>
        /// The Guid gives each test instance its own folder. xUnit creates a new instance for every
        /// test, so saved drawings never collide between tests.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public FileTests() { Directory.CreateDirectory(_dir); }
        /// <summary>
        /// The recursive delete removes every drawing a test saved, including files written by the
        /// methods under test.
        /// </summary>
        public void Dispose() { Directory.Delete(_dir, true); }

        private string Save(Database db, string name)
        {
            string path = Path.Combine(_dir, name);
            // Returns the full path so that a test can pass the file to an import or export method
            // or read it back.
            db.SaveAs(path, DwgVersion.Current);
            return path;
        }

        private static Database Read(string path)
        {
            // The first argument is false, so the database starts without default contents and
            // holds only what ReadDwgFile loads from the file.
            Database db = new Database(false, true);
            db.ReadDwgFile(path, FileShare.Read, true, "");
            return db;
        }

        /// <summary>
        /// Every helper goes through here, so all fetched objects are open for write and tests can
        /// call table methods such as Add or SetAt on them.
        /// </summary>
        private static T Open<T>(ObjectId id) where T : DBObject { return (T)id.Open(OpenMode.ForWrite); }
        private static BlockTableRecord Ms(Database db) { return Open<BlockTableRecord>(SymbolUtilityServices.GetBlockModelSpaceId(db)); }
        private static ObjectId Add(ObjectId tableId, SymbolTableRecord record) { return Open<SymbolTable>(tableId).Add(record); }
        private static BlockTableRecord Block(Database db, string name) { return Open<BlockTableRecord>(Open<BlockTable>(db.BlockTableId)[name]); }
        /// <summary>
        /// The entities come back in the block's own order, which is append order, so the ordered
        /// assertions below depend on the order of Put arguments.
        /// </summary>
        private static List<T> Of<T>(BlockTableRecord btr) { return btr.Select(id => id.Open(OpenMode.ForRead)).OfType<T>().ToList(); }
        private static Line Line(double x, string layer = "0") { return new Line(new Point3d(x, 0, 0), new Point3d(x, 10, 0)) { Layer = layer }; }

        /// <summary>Model space (name null) or a new block holding the entities.</summary>
        private static BlockTableRecord Put(Database db, string name, params Entity[] entities)
        {
            // A null name puts the entities into the existing model space. Any other name adds a
            // new block table record and appends the entities in argument order.
            BlockTableRecord btr = name == null ? Ms(db) : Open<BlockTableRecord>(Add(db.BlockTableId, new BlockTableRecord { Name = name }));
            foreach (Entity e in entities) btr.AppendEntity(e);
            return btr;
        }

        /// <summary>A definition in its own dictionary of the named objects dictionary, and a reference in model space.</summary>
        private static ObjectId Underlay(Database db, DBObject definition, UnderlayReference reference)
        {
            DBDictionary dict = new DBDictionary();
            // The key comes from the definition's type, so PDF, DWF and DGN definitions each get
            // their own sub-dictionary. The caller later reaches that dictionary through the
            // returned definition's OwnerId.
            Open<DBDictionary>(db.NamedObjectsDictionaryId).SetAt(UnderlayDefinition.GetDictionaryKey(definition.GetType()), dict);
            // The definition is stored under the key "D", and the reference appended to model
            // space points at it, which makes the definition count as referenced.
            reference.DefinitionId = dict.SetAt("D", definition);
            Ms(db).AppendEntity(reference);
            return reference.DefinitionId;
        }

        [Fact]
        public void CloneBlockTableRecordCopiesEntitiesUnderNewName() // job 13
        {
            // The first argument is true, so a default drawing with layer 0, model space and paper
            // space is built.
            Database db = new Database(true, true);
            Add(db.LayerTableId, new LayerTableRecord { Name = "L" });
            ObjectId style = Add(db.TextStyleTableId, new TextStyleTableRecord { Name = "S" });
            BlockTableRecord nested = Put(db, "N", Line(0));
            BlockTableRecord a = Put(db, "A", Line(5, "L"), new DBText { TextString = "t", TextStyleId = style },
                new BlockReference(new Point3d(1, 2, 0), nested.ObjectId));
            int blocks = Open<BlockTable>(db.BlockTableId).Count();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord b = Open<BlockTableRecord>(a.dtCloneBlockTableRecord(tr, "B"));
                Assert.Equal("B", b.Name);
                Assert.Equal(blocks + 1, Open<BlockTable>(db.BlockTableId).Count());
                Line line = Of<Line>(b).Single();
                Assert.Equal(new Point3d(5, 10, 0), line.EndPoint);
                Assert.Equal("L", line.Layer);
                // The clone must point at the same text style and the same nested block record as
                // the source, not at copies of them.
                Assert.Equal(style, Of<DBText>(b).Single().TextStyleId);
                Assert.Equal(nested.ObjectId, Of<BlockReference>(b).Single().BlockTableRecord);
                Assert.Equal(3, a.Count());
                // The clone's line must be a new object that does not appear in the source block.
                Assert.DoesNotContain(line.ObjectId, a);
            }
        }

        [Fact]
        public void RemovesUnreferencedPdfAndImageDefinitions() // job 15
        {
            Database db = new Database(true, true);
            // This PDF definition is referenced from model space. A second definition, P2, is
            // added beside it with no reference.
            ObjectId usedPdf = Underlay(db, new PdfDefinition(), new PdfReference());
            DBDictionary pdfs = Open<DBDictionary>(usedPdf.Open(OpenMode.ForRead).OwnerId), images = new DBDictionary();
            ObjectId unusedPdf = pdfs.SetAt("P2", new PdfDefinition());
            Open<DBDictionary>(db.NamedObjectsDictionaryId).SetAt("ACAD_IMAGE_DICT", images);
            // I1 is referenced only by an image inside block B, not in model space, so references
            // must be found inside ordinary blocks too. I2 has no reference.
            ObjectId usedImage = images.SetAt("I1", new RasterImageDef()), unusedImage = images.SetAt("I2", new RasterImageDef());
            Put(db, "B", new RasterImage { ImageDefId = usedImage });
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                db.dtRemoveNotReferecedPDFs(tr);
                db.dtRemoveNotReferecedImages(tr);
            }
            // After the purge each dictionary must hold exactly the referenced definition, so the
            // unreferenced ones are removed from the dictionary as well as erased.
            Assert.Equal(new[] { usedPdf }, pdfs.Select(e => e.Value));
            Assert.Equal(new[] { usedImage }, images.Select(e => e.Value));
            Assert.True(unusedPdf.IsErased && unusedImage.IsErased);
            Assert.False(usedPdf.IsErased || usedImage.IsErased);
        }

        [Fact]
        public void ExportBlockIntoDrawingFile() // job 20
        {
            // The target is an empty default drawing saved beforehand, so the export writes into
            // an existing file.
            string target = Save(new Database(true, true), "target.dwg");
            Database db = new Database(true, true);
            Add(db.LayerTableId, new LayerTableRecord { Name = "L" });
            Put(db, "A", Line(0, "L"), Line(5), new BlockReference(Point3d.Origin, Put(db, "N", Line(1)).ObjectId));
            using (Transaction tr = db.TransactionManager.StartTransaction())
                Assert.True(db.dtExportBlocks(tr, target, "A"));
            Database read = Read(target);
            // The export must keep each line's layer and the order of the entities.
            Assert.Equal(new[] { "L", "0" }, Of<Line>(Block(read, "A")).Select(l => l.Layer));
            Assert.Equal(Block(read, "N").ObjectId, Of<BlockReference>(Block(read, "A")).Single().BlockTableRecord);
            Assert.True(Open<LayerTable>(read.LayerTableId).Has("L"));
            // a target still open for input cannot be saved
            using (new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (Transaction tr = db.TransactionManager.StartTransaction())
                Assert.False(db.dtExportBlocks(tr, target, "A"));
        }

        [Fact]
        public void ImportBlocksByNameAndAll() // job 20
        {
            Database source = new Database(true, true);
            Put(source, "A", Line(0));
            Put(source, "B", Line(1), Line(2));
            Put(source, "*U", Line(3));
            string file = Save(source, "blocks.dwg");
            Database byName = new Database(true, true), all = new Database(true, true);
            Put(byName, "A", Line(7), Line(8));
            using (Transaction tr = byName.TransactionManager.StartTransaction())
                Assert.True(byName.dtImportBlocks(tr, file, "a"));
            using (Transaction tr = all.TransactionManager.StartTransaction())
                Assert.True(all.dtImportBlocks(tr, file));
            Assert.Equal(new[] { 0.0 }, Of<Line>(Block(byName, "A")).Select(l => l.StartPoint.X));
            Assert.False(Open<BlockTable>(byName.BlockTableId).Has("B"));
            // The expected names show that the import-all call brings in only A and B, in block
            // table order.
            Assert.Equal(new[] { "*Model_Space", "*Paper_Space", "A", "B" },
                Open<BlockTable>(all.BlockTableId).Select(id => Open<BlockTableRecord>(id).Name));
            Assert.Equal(2, Of<Line>(Block(all, "B")).Count);
        }

        [Fact]
        public void ImportDrawingFileAsBlockNamedAfterIt() // job 20
        {
            Database source = new Database(true, true);
            Put(source, null, Line(0), Line(5));
            // The block created from the file must be named after the file name without its
            // extension, here "Tuer". The two model-space lines must become its contents.
            string file = Save(source, "Tuer.dwg");
            Database db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                ObjectId id;
                Assert.True(db.dtImportBlockDWG(tr, file, out id));
                Assert.Equal("Tuer", Open<BlockTableRecord>(id).Name);
                Assert.Equal(2, Of<Line>(Open<BlockTableRecord>(id)).Count);
            }
        }

        [Fact]
        public void MissingOrForeignFileGivesFalse() // job 20, 21
        {
            // One path does not exist; the other is a text file with a .dwg name, so reading it as
            // a drawing fails.
            string missing = Path.Combine(_dir, "missing.dwg"), foreign = Path.Combine(_dir, "foreign.dwg");
            File.WriteAllText(foreign, "no drawing");
            Database db = new Database(true, true);
            Put(db, "A", Line(0));
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                ObjectId id;
                // For both paths the export must return false, and the drawing import must return
                // false with a null id instead of throwing.
                foreach (string file in new[] { missing, foreign })
                {
                    Assert.False(db.dtExportBlocks(tr, file, "A"));
                    Assert.False(db.dtImportBlockDWG(tr, file, out id));
                    Assert.True(id.IsNull);
                }
                Assert.False(db.dtImportBlocks(tr, missing, "A"));
                Assert.False(db.dtImportBlocks(tr, missing));
                Assert.False(db.dtImportSymbols(missing, "Layer", new List<string> { "0" }));
            }
            // The failed calls must neither create the missing file nor overwrite the foreign one.
            Assert.False(File.Exists(missing));
            Assert.Equal("no drawing", File.ReadAllText(foreign));
        }

        [Fact]
        public void ImportLayersReplacingExistingOne() // job 21
        {
            Database source = new Database(true, true);
            // The source layer L1 carries a description and the DASHED linetype, which the target
            // does not have yet.
            ObjectId dashed = Add(source.LinetypeTableId, new LinetypeTableRecord { Name = "DASHED" });
            Add(source.LayerTableId, new LayerTableRecord { Name = "L1", Description = "new", LinetypeObjectId = dashed });
            Add(source.LayerTableId, new LayerTableRecord { Name = "L2" });
            Add(source.LayerTableId, new LayerTableRecord { Name = "L3" });
            string file = Save(source, "layers.dwg");
            Database db = new Database(true, true);
            // The target already has an L1 with a different description, so the import must update
            // an existing record.
            ObjectId l1 = Add(db.LayerTableId, new LayerTableRecord { Name = "L1", Description = "old" });
            // This overload takes no transaction. The lower-case "l1" must still match L1, and L3
            // is not requested.
            Assert.True(db.dtImportSymbols(file, "Layer", new List<string> { "l1", "L2" }));
            LayerTable lt = Open<LayerTable>(db.LayerTableId);
            // The same ObjectId means the existing record was updated in place, not erased and
            // added again.
            Assert.Equal(l1, lt["L1"]);
            Assert.Equal("new", Open<LayerTableRecord>(l1).Description);
            // The linetype must be copied into the target and the layer must point at the target's
            // copy, not at the source's DASHED.
            Assert.Equal(Open<LinetypeTable>(db.LinetypeTableId)["DASHED"], Open<LayerTableRecord>(l1).LinetypeObjectId);
            Assert.True(lt.Has("L2"));
            Assert.False(lt.Has("L3"));
        }

        [Fact]
        public void XRefsBindMakesOrdinaryBlocks() // job 28
        {
            Database xdb = new Database(true, true);
            Add(xdb.LayerTableId, new LayerTableRecord { Name = "XL" });
            Put(xdb, null, Line(0, "XL"));
            string file = Save(xdb, "X.dwg");
            Database db = new Database(true, true);
            ObjectId locked = Add(db.LayerTableId, new LayerTableRecord { Name = "Locked", IsLocked = true });
            ObjectId x = db.AttachXref(file, "X");
            Put(db, null, new BlockReference(new Point3d(5, 0, 0), x));
            Put(xdb, null, Line(3));
            Save(xdb, "X.dwg"); // the bind reloads the changed file

            // The method returns the names of the xrefs it bound.
            Assert.Equal(new List<string> { "X" }, db.dtXRefsBind());
            BlockTableRecord bound = Open<BlockTableRecord>(x);
            Assert.False(bound.IsFromExternalReference);
            Assert.Equal(new[] { "XL", "0" }, Of<Line>(bound).Select(l => l.Layer));
            Assert.All(Of<Line>(bound), l => Assert.Same(db, l.Database));
            Assert.True(Open<LayerTable>(db.LayerTableId).Has("XL"));
            Assert.Equal(x, Of<BlockReference>(Ms(db)).Single().BlockTableRecord);
            Assert.True(Open<LayerTableRecord>(locked).IsLocked);
        }

        /// <summary>
        /// Runs once with one call per kind of reference and once with the combined call, expecting
        /// the same result.
        /// </summary>
        [Theory, InlineData(false), InlineData(true)]
        public void DetachesXrefImageAndUnderlays(bool allAtOnce) // job 29
        {
            string file = Save(new Database(true, true), "X.dwg");
            Database db = new Database(true, true);
            ObjectId x = db.AttachXref(file, "X");
            DBDictionary images = new DBDictionary();
            Open<DBDictionary>(db.NamedObjectsDictionaryId).SetAt("ACAD_IMAGE_DICT", images);
            ObjectId image = images.SetAt("I", new RasterImageDef());
            Add(db.LayerTableId, new LayerTableRecord { Name = "Locked", IsLocked = true });
            // The image and all three underlay references sit on a locked layer, so detaching must
            // remove them all the same.
            Put(db, null, new BlockReference(Point3d.Origin, x), new RasterImage { ImageDefId = image, Layer = "Locked" });
            // Holds the image definition and the three underlay definitions returned by the
            // Underlay helper.
            ObjectId[] definitions = { image, Underlay(db, new PdfDefinition(), new PdfReference { Layer = "Locked" }),
                Underlay(db, new DwfDefinition(), new DwfReference { Layer = "Locked" }), Underlay(db, new DgnDefinition(), new DgnReference { Layer = "Locked" }) };
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // In the separate branch, dtXrefLösen takes no transaction while the other calls
                // do.
                if (allAtOnce) db.dtLöseAllRefs(tr);
                else
                {
                    db.dtXrefLösen();
                    db.dtImageLösen(tr);
                    db.dtPdfLösen(tr);
                    db.dtDwfLösen(tr);
                    db.dtDgnLösen(tr);
                }
            }
            // Model space must be empty: the xref reference, the image and the three underlay
            // references are all gone, and the xref block record is removed too.
            Assert.Empty(Ms(db));
            Assert.False(Open<BlockTable>(db.BlockTableId).Has("X"));
            Assert.All(definitions, id => Assert.True(id.IsErased));
            // Each definition is opened with openErased set to reach its owner dictionary. That
            // dictionary must be empty, so the entry is removed as well as erased.
            Assert.All(definitions, id => Assert.Equal(0, ((DBDictionary)id.Open(OpenMode.ForRead, true).OwnerId.Open(OpenMode.ForRead)).Count));
        }

        [Fact]
        public void WritesObjectsToDrawingFileAndXref() // job 40
        {
            Database db = new Database(true, true);
            Add(db.LayerTableId, new LayerTableRecord { Name = "L" });
            BlockTableRecord ms = Put(db, null, Line(0, "L"), Line(5));
            // Collects the ids of the two model-space lines, in order.
            ObjectIdCollection ids = new ObjectIdCollection(ms.ToArray());

            // dtWblock returns a new in-memory database holding copies of the lines, together with
            // the layer they need.
            Database written = ids.dtWblock();
            Assert.Equal(new[] { "L", "0" }, Of<Line>(Ms(written)).Select(l => l.Layer));
            Assert.True(Open<LayerTable>(written.LayerTableId).Has("L"));

            string part = Path.Combine(_dir, "Teil.dwg");
            ids.dtToWBlock(part);
            Assert.Equal(new[] { 0.0, 5.0 }, Of<Line>(Ms(Read(part))).Select(l => l.StartPoint.X));
            Assert.False(ids[0].IsErased);

            // With both flags set, the test expects the originals to be erased and replaced by one
            // reference at the origin to an xref named after the file, Plan, that holds both
            // lines.
            ids.dtToXRef(Path.Combine(_dir, "Plan.dwg"), true, true);
            Assert.True(ids.All(id => id.IsErased));
            BlockReference reference = Of<BlockReference>(Ms(db)).Single();
            BlockTableRecord xref = Open<BlockTableRecord>(reference.BlockTableRecord);
            Assert.Equal("Plan", xref.Name);
            Assert.True(xref.IsFromExternalReference);
            Assert.Equal(Point3d.Origin, reference.Position);
            Assert.Equal(2, Of<Line>(xref).Count);
        }
    }
}
