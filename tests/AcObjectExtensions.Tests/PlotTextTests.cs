/*
 * Tests the page-setup, DXF-name, extended-data, owner-layout and MText-formatting extension
 * methods on in-memory databases. A shared helper creates page setups with fixed origin, window,
 * units, rotation and scales, so the tests vary only name, device, media, style sheet and
 * overwrite. dtPlotSettingsList returns each setup by name as a dictionary keyed by German labels,
 * which the assertions read back. Imports copy a setup from another Database or from a drawing
 * file saved to a temp folder.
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
    public class PlotTextTests
    {
        /// <summary>
        /// Fixed values: origin (5, 10), a 0,0 to 420,297 window, millimetres, 90° rotation, window
        /// plot type, standard 1:1 scale and a 1:100 custom scale; overwrite decides whether an
        /// existing name is replaced.
        /// </summary>
        private static void CreatePageSetup(Database db, Transaction tr, string name, string device, string media, string styleSheet, bool overwrite)
        {
            db.dtCreateNewPlotSettings(tr, name, "Modell", device, media, "Front", styleSheet, new Point2d(5, 10),
                new Extents2d(0, 0, 420, 297), PlotPaperUnit.Millimeters, PlotRotation.Degrees090, PlotType.Window,
                StdScaleType.StdScale1To1, new CustomScale(1, 100), overwrite);
        }

        [Fact]
        public void PageSetupIsCreatedAndListedWithItsValues()
        {
            Database db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                CreatePageSetup(db, tr, "A3 PDF", "PDF Writer.pc3", "A3", "Monochrome.ctb", false);
                Dictionary<string, object> ps = db.dtPlotSettingsList(tr)["A3 PDF"];
                Assert.Equal("PDF Writer.pc3", ps["Druckername"]);
                Assert.Equal("A3", ps["Papierformat (Medium)"]);
                Assert.Equal("Front", ps["Name der Plotansicht (nur Plotten Ansicht)"]);
                Assert.Equal("Monochrome.ctb", ps["Name der cbt Datei"]);
                // Width 297 and height 420 come from the A3 media, followed by origin, window
                // corners and custom scale exactly as passed.
                Assert.Equal(new object[] { 297.0, 420.0, 5.0, 10.0, 0.0, 0.0, 420.0, 297.0, 1.0, 100.0 },
                    new[] { "Papierbreite", "PapierHöhe", "Plotursprung X", "Plotursprung Y", "PlotFenster links (nur Plotten Fenster)",
                        "PlotFenster unten (nur Plotten Fenster)", "PlotFenster rechts (nur Plotten Fenster)", "PlotFenster oben (nur Plotten Fenster)",
                        "Druckmasstab Zähler (Papier)", "Druckmasstab Nenner (Medium)" }.Select(k => ps[k]));
                Assert.Equal(0.0, ps["Papierrand links"]);
                Assert.Equal(PlotPaperUnit.Millimeters, ps["Papiereinheiten beim Plotten"]);
                Assert.Equal(PlotRotation.Degrees090, ps["Plotdrehung (0=90, 1=180, ..)"]);
                Assert.Equal(PlotType.Window, ps["Plottyp (0=Ansicht,1=Extents, 2=Limits,3=View, 4=Window)"]);
                Assert.Equal(StdScaleType.StdScale1To1, ps["Skalierung (16=1:1)"]);
            }
        }

        [Fact]
        public void PageSetupTriesPc3AndKeepsOrOverwritesAnExistingOne()
        {
            Database db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The device is given without .pc3; the expected stored name gains the suffix, so
                // the name is retried with .pc3 appended.
                CreatePageSetup(db, tr, "Office", "Office Printer", "Letter", "Grayscale.ctb", false);
                CreatePageSetup(db, tr, "Unknown", "No Such Plotter", "A4", "No such.ctb", false);
                Dictionary<string, Dictionary<string, object>> list = db.dtPlotSettingsList(tr);
                Assert.Equal("Office Printer.pc3", list["Office"]["Druckername"]);
                // A nonzero top margin shows the margins are read from the chosen device and
                // media.
                Assert.Equal(6.35, list["Office"]["Papierrand oben"]);
                // An unknown device and style sheet leave empty names, yet the setup is still
                // created with the given origin.
                Assert.Equal("", list["Unknown"]["Druckername"]);
                Assert.Equal("", list["Unknown"]["Name der cbt Datei"]);
                Assert.Equal(5.0, list["Unknown"]["Plotursprung X"]);

                // Names compare case-insensitively: OFFICE with overwrite false leaves the
                // existing Office unchanged.
                CreatePageSetup(db, tr, "OFFICE", "Large Plotter.pc3", "A0", "", false);
                Assert.Equal("Office Printer.pc3", db.dtPlotSettingsList(tr)["Office"]["Druckername"]);
                // With overwrite true Office is replaced by OFFICE, which now lists after Unknown,
                // with A0 media whose height is 1189.
                CreatePageSetup(db, tr, "OFFICE", "Large Plotter.pc3", "A0", "", true);
                list = db.dtPlotSettingsList(tr);
                Assert.Equal(new[] { "Unknown", "OFFICE" }, list.Keys);
                Assert.Equal("A0", list["OFFICE"]["Papierformat (Medium)"]);
                Assert.Equal(1189.0, list["OFFICE"]["PapierHöhe"]);
            }
        }

        /// <summary>
        /// Builds a separate database with one page setup of the given name, used as the import
        /// source.
        /// </summary>
        private static Database DrawingWithPageSetup(string name)
        {
            Database src = new Database(true, true);
            using (Transaction tr = src.TransactionManager.StartTransaction())
                CreatePageSetup(src, tr, name, "PDF Writer.pc3", "A4", "Standard.stb", false);
            return src;
        }

        [Fact]
        public void PageSetupIsImportedByExactNameFromAnotherDrawing()
        {
            Database src = DrawingWithPageSetup("Plan");
            Database db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Import matches names exactly: "plan" and an empty name find nothing, and only
                // "Plan" is copied, once.
                db.dtImportPlotSettings(tr, src, "plan");
                db.dtImportPlotSettings(tr, src, "");
                Assert.Empty(db.dtPlotSettingsList(tr));
                db.dtImportPlotSettings(tr, src, "Plan");
                Dictionary<string, object> ps = db.dtPlotSettingsList(tr)["Plan"];
                Assert.Equal("A4", ps["Papierformat (Medium)"]);
                Assert.Equal("Standard.stb", ps["Name der cbt Datei"]);
                Assert.Single(db.dtPlotSettingsList(tr));
            }
        }

        [Fact]
        public void PageSetupIsImportedFromADrawingFile()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            try
            {
                string file = Path.Combine(dir, "source.dwg");
                // Saving to disk lets the file overload of the import be tested against a real
                // drawing.
                DrawingWithPageSetup("Plan").SaveAs(file, DwgVersion.Current);
                Database db = new Database(true, true);
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // A missing file imports nothing and raises no exception.
                    db.dtImportPlotSettings(tr, Path.Combine(dir, "missing.dwg"), "Plan");
                    Assert.Empty(db.dtPlotSettingsList(tr));
                    db.dtImportPlotSettings(tr, file, "Plan");
                    Assert.Equal("PDF Writer.pc3", db.dtPlotSettingsList(tr)["Plan"]["Druckername"]);
                }
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void DxfNamesOfEntitiesAndTypes()
        {
            Database db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord ms = db.dtGetModelSpace(tr);
                Line line = new Line(new Point3d(0, 0, 0), new Point3d(1, 0, 0));
                ms.dtAppendEntity(tr, line);
                // DXF names come from an entity instance or, for a Type, from its class; Layout
                // and string are not entities and give an empty string.
                Assert.Equal("LINE", line.dtGetDxfName());
                Assert.Equal("INSERT", new BlockReference(Point3d.Origin, ms.ObjectId).dtGetDxfName());
            }
            Assert.Equal(new[] { "HATCH", "MTEXT", "TEXT", "ATTRIB", "", "" },
                new[] { typeof(Hatch), typeof(MText), typeof(DBText), typeof(AttributeReference), typeof(Layout), typeof(string) }
                    .Select(t => t.dtGetDxfName()));
        }

        [Fact]
        public void ExtendedDataOfTwoApplicationsIsWrittenReadAndErased()
        {
            Database db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Both applications are registered first, since data for an unregistered name is
                // refused.
                RegAppTable apps = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForWrite);
                apps.Add(new RegAppTableRecord { Name = "APP1" });
                apps.Add(new RegAppTableRecord { Name = "APP2" });
                Line line = new Line(new Point3d(0, 0, 0), new Point3d(1, 0, 0));
                db.dtGetModelSpace(tr).dtAppendEntity(tr, line);
                Assert.Empty(line.dtGetEEDs());

                TypedValue text = new TypedValue((int)DxfCode.ExtendedDataAsciiString, "a");
                TypedValue number = new TypedValue((int)DxfCode.ExtendedDataInteger32, 7);
                // Each key is an application name with its values; reading back returns them under
                // the same keys and in the same order.
                Assert.True(line.dtSetEEDs(new Dictionary<string, List<TypedValue>>
                    { { "APP1", new List<TypedValue> { text, number } }, { "APP2", new List<TypedValue> { number } } }));
                Dictionary<string, List<TypedValue>> eeds = line.dtGetEEDs();
                Assert.Equal(new[] { "APP1", "APP2" }, eeds.Keys);
                Assert.Equal(new[] { text, number }, eeds["APP1"]);
                Assert.Equal(new[] { number }, eeds["APP2"]);

                // NOAPP is not registered, so both setting and erasing its data return false.
                Assert.False(line.dtSetEEDs(new Dictionary<string, List<TypedValue>> { { "NOAPP", new List<TypedValue> { text } } }));
                Assert.False(line.dtEraseEEDs("NOAPP"));
                // Erasing APP1 removes only its data; APP2 keeps its value.
                Assert.True(line.dtEraseEEDs("APP1"));
                eeds = line.dtGetEEDs();
                Assert.Equal(new[] { "APP2" }, eeds.Keys);
                Assert.Equal(new[] { number }, eeds["APP2"]);
            }
        }

        [Fact]
        public void OwnerLayoutOfEntitiesInModelAndPaperSpace()
        {
            Database db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Line inModel = new Line(), inPaper = new Line(), inBlock = new Line();
                db.dtGetModelSpace(tr).dtAppendEntity(tr, inModel);
                db.dtGetBlockTableRecord(tr, BlockTableRecord.PaperSpace).dtAppendEntity(tr, inPaper);
                ((BlockTableRecord)tr.GetObject(db.dtAddNamedBlock(tr, "B"), OpenMode.ForWrite)).dtAppendEntity(tr, inBlock);
                // Model space gives Model, the paper space record Layout1, and an entity in an
                // ordinary block definition an empty string.
                Assert.Equal("Model", inModel.dtGetOwnerLayoutName(tr));
                Assert.Equal("Layout1", inPaper.dtGetOwnerLayoutName(tr));
                Assert.Equal("", inBlock.dtGetOwnerLayoutName(tr));
            }
        }

        [Fact]
        public void MultilineTextLosesItsFormats()
        {
            // The contents mix a font group, a height code, \P paragraph breaks and a colour code
            // with escaped backslash and braces; only the text and the escapes should survive.
            MText mText = new MText { Contents = @"{\fArial|b1;\H2.5;Head}\P\C1;Price \\ 5 \{A\}\PEnd", BackgroundFill = true };
            // With true paragraph breaks stay as \P; with false they are dropped so the lines
            // join; the escaped \\ and \{ \} are kept in both.
            Assert.Equal(@"Head\PPrice \\ 5 \{A\}\PEnd", mText.dtGetTextSting(true));
            Assert.Equal(@"HeadPrice \\ 5 \{A\}End", mText.dtGetTextSting(false));
            // dtRemoveFormats writes the cleaned text back into Contents; its flag only decides
            // background fill, kept with false and turned off with true.
            mText.dtRemoveFormats(false);
            Assert.Equal(@"Head\PPrice \\ 5 \{A\}\PEnd", mText.Contents);
            Assert.True(mText.BackgroundFill);
            mText.dtRemoveFormats(true);
            Assert.Equal(@"Head\PPrice \\ 5 \{A\}\PEnd", mText.Contents);
            Assert.False(mText.BackgroundFill);
        }
    }
}
