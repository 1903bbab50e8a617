// Does the host's part for a few jobs of the library: it takes the active document's drawing,
// makes a layer and a block with a line and an attribute definition, inserts a reference of the
// block on that layer and reads its attributes back.
using System;
using System.Collections.Generic;
using AcObjectExtensions;
using Bricscad.ApplicationServices;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace Example
{
    internal static class Program
    {
        private static void Main()
        {
            Database db = Application.DocumentManager.MdiActiveDocument.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                ObjectId layerId = db.dtAddLayer(tr, "Moebel");
                Console.WriteLine("layer Moebel: " + layerId + ", exists: " + db.dtLayerExists(tr, "MOEBEL", false));

                AttributeDefinition tag = new AttributeDefinition { Tag = "NR", TextString = "0", Position = new Point3d(0, 2, 0) };
                ObjectId blockId = db.dtAddNamedBlock(tr, "Tisch", new List<Entity> { new Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0)), tag }, Point3d.Origin);
                Console.WriteLine("blocks: " + string.Join(", ", db.dtGetBlockNames(tr, false)));

                BlockTableRecord block = (BlockTableRecord)tr.GetObject(blockId, OpenMode.ForRead);
                ObjectId refId = block.dtInsert(new Point3d(100, 50, 0), "Moebel", db.dtGetModelSpace(tr));
                BlockReference br = (BlockReference)tr.GetObject(refId, OpenMode.ForRead);
                Console.WriteLine("reference of " + br.dtGetName(tr) + " at " + br.Position + " on layer " + br.Layer);
                foreach (KeyValuePair<string, string> att in br.dtGetAttributes(tr))
                    Console.WriteLine("attribute " + att.Key + " = " + att.Value);
                tr.Commit();
            }
        }
    }
}
