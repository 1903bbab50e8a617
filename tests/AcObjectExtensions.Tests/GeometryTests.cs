/*
 * Tests the geometry extension methods. They cover hatch boundaries as polylines and regions,
 * bursting block references, clip frames of spatially filtered references and splitting their
 * contents, sorting entities against a closed point boundary, reference names and extents, and
 * mapping a point in a nested block to every model-space placement. Each test makes a default
 * database and works inside one transaction. Helpers build blocks, references, hatches and bulged
 * polylines in the XY plane. AssertAt compares points with a tolerance of 1e-6, and the expected
 * values come from the reference transforms worked out by hand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AcObjectExtensions;
using Teigha.DatabaseServices;
using Teigha.DatabaseServices.Filters;
using Teigha.Geometry;
using Xunit;

namespace AcObjectExtensions.Tests
{
    /// <summary>Geometry jobs: hatch boundaries (1), burst (2), clip (3), inside/outside (4), name and box (7), model-space positions (42).</summary>
    [Collection("Console")]
    public class GeometryTests
    {
        /// <summary>
        /// Every test point has z = 0, so all geometry stays in the XY plane.
        /// </summary>
        private static Point3d P(double x, double y) { return new Point3d(x, y, 0); }

        private static void AssertAt(Point3d p, double x, double y)
        {
            // On failure the message shows the actual point next to the expected x and y.
            Assert.True(Math.Abs(p.X - x) < 1e-6 && Math.Abs(p.Y - y) < 1e-6, p + " is not (" + x + "," + y + ")");
        }

        private static Point3dCollection Points(params Point3d[] pts)
        {
            Point3dCollection c = new Point3dCollection();
            foreach (Point3d p in pts) c.Add(p);
            return c;
        }

        /// <summary>
        /// The corners run counterclockwise: (min,min), (max,min), (max,max), (min,max).
        /// </summary>
        private static Point3dCollection Square(double min, double max) { return Points(P(min, min), P(max, min), P(max, max), P(min, max)); }

        private static Polyline2d Poly(bool closed, double[] bulges, params Point3d[] pts)
        {
            DoubleCollection b = new DoubleCollection();
            foreach (double d in bulges) b.Add(d);
            // The bulge at vertex i bends the segment from i to i+1; on a closed polyline the last
            // bulge bends the closing segment. A bulge of 1 is a counterclockwise half circle and
            // -1 a clockwise one. For example, the bulges {0,0,0,1} on the square turn the side
            // from (0,10) to (0,0) into a half circle through (-5,5).
            return new Polyline2d(Poly2dType.SimplePoly, Points(pts), 0, closed, 0, 0, b);
        }

        private static ObjectId Block(Transaction tr, Database db, string name, params Entity[] ents)
        {
            BlockTableRecord btr = new BlockTableRecord { Name = name };
            // The record is added to the block table first, and then the entities are appended to
            // it.
            ObjectId id = ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite)).Add(btr);
            foreach (Entity e in ents) btr.AppendEntity(e);
            return id;
        }

        private static BlockReference Insert(BlockTableRecord space, ObjectId block, Point3d at, double rotation = 0, double scale = 1)
        {
            // Scale3d(scale) gives the same factor on all three axes, so these references are
            // uniformly scaled.
            BlockReference br = new BlockReference(at, block) { Rotation = rotation, ScaleFactors = new Scale3d(scale) };
            space.AppendEntity(br);
            return br;
        }

        private static Hatch HatchOf(BlockTableRecord ms, Transaction tr, params Entity[][] loops) { return HatchOf(ms, tr, HatchLoopTypes.External, loops); }

        private static Hatch HatchOf(BlockTableRecord ms, Transaction tr, HatchLoopTypes type, params Entity[][] loops)
        {
            Hatch h = new Hatch();
            // The hatch goes into model space first. Then each inner array becomes one loop, with
            // its entities appended to model space and their ids passed to AppendLoop.
            ms.dtAppendEntity(tr, h);
            foreach (Entity[] loop in loops)
                h.AppendLoop(type, new ObjectIdCollection(loop.Select(e => ms.dtAppendEntity(tr, e)).ToArray()));
            return h;
        }

        private static List<Point3d> Vertices(Polyline2d pl)
        {
            // Whole-number parameters are the vertices. A closed polyline with n vertices has
            // EndParam n, which is the first vertex again, so it is not added; an open one has
            // EndParam n-1, which is included.
            return Enumerable.Range(0, (int)pl.EndParam + (pl.Closed ? 0 : 1)).Select(i => pl.GetPointAtParameter(i)).ToList();
        }

        // ---------------------------------------------------------------- job 1

        [Fact]
        public void HatchBoundaryGivesPolylinePerLoopAndUnitedRegion()
        {
            Database db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord ms = db.dtGetModelSpace(tr);
                // a polyline square whose left side bulges out to (-5,5), and lines with an arc between them bulging up to (25,15)
                Polyline2d square = Poly(true, new double[] { 0, 0, 0, 1 }, P(0, 0), P(10, 0), P(10, 10), P(0, 10));
                // The second loop runs along the bottom, up the right side, over the arc centred
                // at (25,10) from angle 0 to pi, and down the left side to (20,0).
                Entity[] curves = { new Line(P(20, 0), P(30, 0)), new Line(P(30, 0), P(30, 10)), new Arc(P(25, 10), 5, 0, Math.PI), new Line(P(20, 10), P(20, 0)) };
                Hatch hatch = HatchOf(ms, tr, new Entity[] { square }, curves);

                // The boundary comes back as one polyline per loop, in loop order.
                List<Polyline2d> polys = hatch.dtGetBoundaryAsPolylines().Cast<Polyline2d>().ToList();
                Assert.Equal(2, polys.Count);
                List<Point3d> v = Vertices(polys[0]);
                Assert.True(polys[0].Closed);
                Assert.Equal(4, v.Count);
                AssertAt(v[1], 10, 0); AssertAt(v[3], 0, 10);
                // Parameter 3.5 is halfway along the bulged closing side, which is the leftmost
                // point of the half circle.
                AssertAt(polys[0].GetPointAtParameter(3.5), -5, 5);
                v = Vertices(polys[1]);
                // The arc is turned into vertices at angles 1, 2 and 3 radians between (30,10) and
                // (20,10), so the second loop has eight vertices.
                Assert.Equal(8, v.Count);
                AssertAt(v[0], 20, 0); AssertAt(v[1], 30, 0); AssertAt(v[2], 30, 10);
                for (int k = 1; k <= 3; k++) AssertAt(v[2 + k], 25 + 5 * Math.Cos(k), 10 + 5 * Math.Sin(k));
                AssertAt(v[6], 20, 10); AssertAt(v[7], 20, 0);

                // 20 x 10 and two half discs of radius 5
                Assert.Equal(200 + 25 * Math.PI, hatch.dtConvertToRegion().Area, 0.2);

                // an outermost square with a hole; and a loop whose arc, given from (20,10) to (30,10), runs clockwise back as a dent
                Hatch holed = HatchOf(ms, tr, HatchLoopTypes.Outermost, new Entity[] { Poly(true, new double[4], P(0, 0), P(10, 0), P(10, 10), P(0, 10)) });
                // The inner square is added as a Default loop and works as a hole: 100 - 16 = 84.
                holed.AppendLoop(HatchLoopTypes.Default, new ObjectIdCollection(new[] { ms.dtAppendEntity(tr, Poly(true, new double[4], P(3, 3), P(7, 3), P(7, 7), P(3, 7))) }));
                Assert.Equal(84, holed.dtConvertToRegion().Area, 6);
                // The arc from pi to 0 passes through (25,5), below the top side, so the loop is
                // dented: 100 - 12.5 pi, about 60.73.
                Hatch dented = HatchOf(ms, tr, HatchLoopTypes.External, new Entity[] { new Line(P(20, 0), P(30, 0)), new Line(P(30, 0), P(30, 10)), new Arc(P(25, 10), 5, Math.PI, 0), new Line(P(20, 10), P(20, 0)) });
                Assert.Equal(100 - 12.5 * Math.PI, dented.dtConvertToRegion().Area, 0.2);
            }
        }

        // ---------------------------------------------------------------- job 2

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void BurstGivesPlacedPiecesOnTheReferenceLayer(bool createNewObjects)
        {
            Database db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord ms = db.dtGetModelSpace(tr);
                // The attribute definition sits at (0,-5) in block coordinates, so it lands beside
                // the block's other contents after the transform.
                AttributeDefinition def = new AttributeDefinition { Tag = "NR", TextString = "?", Position = P(0, -5), Height = 1 };
                ObjectId block = Block(tr, db, "B", new Line(P(0, 0), P(10, 0)), new Line(P(0, 0), P(0, 1)) { Layer = "Keep" }, def);
                // Rotated 90 degrees and scaled by 2, a block point (x,y) goes to (100 - 2y, 50 +
                // 2x). So the line end (10,0) maps to (100,70) and the attribute (0,-5) maps to
                // (110,50).
                BlockReference br = Insert(ms, block, P(100, 50), Math.PI / 2, 2);
                br.Layer = "Ref";
                AttributeReference att = new AttributeReference();
                att.SetAttributeFromBlock(def, br.BlockTransform);
                // The value is changed from the definition's "?", so the burst text must carry the
                // reference's value.
                att.TextString = "42";
                br.AttributeCollection.AppendAttribute(att);

                // With createNewObjects the result holds ObjectIds of entities added to the
                // database; otherwise it holds unowned entity objects. The cast follows that.
                List<Entity> pieces = br.dtBurst(tr, createNewObjects, createNewObjects)
                    .Select(o => createNewObjects ? (Entity)tr.GetObject((ObjectId)o, OpenMode.ForRead) : (Entity)o).ToList();

                Assert.Equal(3, pieces.Count);
                Assert.All(pieces, e => Assert.Equal(createNewObjects ? ms.ObjectId : ObjectId.Null, e.OwnerId));
                Line line = (Line)pieces[0];
                AssertAt(line.StartPoint, 100, 50); AssertAt(line.EndPoint, 100, 70);
                Assert.Equal("Ref", line.Layer);
                Assert.Equal("Keep", pieces[1].Layer);
                DBText text = (DBText)pieces[2];
                // The exact type check shows the attribute becomes a plain DBText, not an
                // attribute subclass.
                Assert.Equal(typeof(DBText), text.GetType());
                Assert.Equal("42", text.TextString);
                AssertAt(text.Position, 110, 50);
                // The reference is erased only when the pieces were added to the database.
                Assert.Equal(createNewObjects, br.IsErased);
            }
        }

        [Fact]
        public void BurstRecursivBurstsNestedReferencesDownToPlainEntities()
        {
            Database db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord ms = db.dtGetModelSpace(tr);
                ObjectId inner = Block(tr, db, "Inner", new Line(P(0, 0), P(1, 0)));
                // the nested reference is scaled non-uniformly, so it is taken apart by Explode
                BlockReference nested = new BlockReference(P(5, 0), inner) { ScaleFactors = new Scale3d(1, 2, 1) };
                ObjectId outer = Block(tr, db, "Outer", new Line(P(0, 0), P(0, 1)), nested);
                // Outer is inserted unrotated at (100,0). Inner's line (0,0)-(1,0), placed at
                // (5,0) with x-scale 1, becomes (105,0)-(106,0).
                BlockReference br = Insert(ms, outer, P(100, 0));

                List<object> all = new List<object>();
                // The return value holds the first-level pieces, which are the line and the nested
                // reference. The list passed by ref collects the ids of the final plain entities.
                List<object> firstLevel = br.dtBurstRecursiv(tr, true, true, ref all);

                Assert.Equal(2, firstLevel.Count);
                List<Line> lines = all.Select(o => (Line)tr.GetObject((ObjectId)o, OpenMode.ForRead)).ToList();
                Assert.Equal(2, lines.Count);
                AssertAt(lines[0].EndPoint, 100, 1);
                AssertAt(lines[1].StartPoint, 105, 0); AssertAt(lines[1].EndPoint, 106, 0);
                // The burst nested reference must not be left behind in model space.
                Assert.DoesNotContain(ms, id => tr.GetObject(id, OpenMode.ForRead) is BlockReference);
            }
        }

        [Fact]
        public void BurstOfNonUniformlyScaledReferencePrintsErrorAndExplodes()
        {
            Database db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord ms = db.dtGetModelSpace(tr);
                BlockReference br = Insert(ms, Block(tr, db, "S", new Line(P(0, 0), P(10, 10))), P(0, 0));
                br.ScaleFactors = new Scale3d(2, 1, 1);
                // Console output is captured to read the message and restored in finally. Tests in
                // the Console collection do not run in parallel, so the swap does not disturb
                // other tests.
                TextWriter before = Console.Out;
                StringWriter output = new StringWriter();
                Console.SetOut(output);
                List<object> pieces;
                try { pieces = br.dtBurst(tr, false, false); }
                finally { Console.SetOut(before); }

                // The message names the block and its scale factors.
                Assert.Contains("S ungleichmäßig (2 1 1) skaliert", output.ToString());
                Line line = (Line)Assert.Single(pieces);
                Assert.Equal(ObjectId.Null, line.OwnerId);
                // Scaling x by 2 moves the line end (10,10) to (20,10).
                AssertAt(line.EndPoint, 20, 10);
                Assert.False(br.IsErased);
            }
        }

        // ---------------------------------------------------------------- job 3

        [Theory]
        [InlineData(2)]
        [InlineData(4)]
        public void ClippedReferenceGivesFrameAndSplitsItsObjects(int boundaryPoints)
        {
            Database db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord ms = db.dtGetModelSpace(tr);
                // Block C holds a line at y=5 from x=-5 to 15 and two references to Inner, at
                // (2,2) and at (30,30).
                ObjectId inner = Block(tr, db, "Inner", new Line(P(0, 0), P(4, 0)));
                ObjectId block = Block(tr, db, "C", new Line(P(-5, 5), P(15, 5)), new BlockReference(P(2, 2), inner), new BlockReference(P(30, 30), inner));
                // With a 90-degree rotation a block point (x,y) goes to (100 - y, 50 + x). So the
                // long line runs from (95,45) to (95,65), and the Inner lines land at
                // (98,52)-(98,56) and (70,80)-(70,84).
                BlockReference br = Insert(ms, block, P(100, 50), Math.PI / 2);
                BlockReference plain = Insert(ms, block, P(0, 0));

                // two block corners, or four world points of a clip made where the reference now stands
                Point2dCollection boundary = new Point2dCollection();
                foreach (Point2d p in boundaryPoints == 2 ? new[] { new Point2d(0, 0), new Point2d(10, 10) }
                    : new[] { new Point2d(100, 50), new Point2d(100, 60), new Point2d(90, 60), new Point2d(90, 50) }) boundary.Add(p);
                SpatialFilter filter = new SpatialFilter { Definition = new SpatialFilterDefinition(boundary, Vector3d.ZAxis, 0, 0, 0, true) };
                // The four-point boundary is given in world coordinates, so the inverse of the
                // reference's transform is stored to map it back into the block.
                if (boundaryPoints == 4) filter.OriginalInverseBlockTransform = br.BlockTransform.Inverse();
                br.CreateExtensionDictionary();
                DBDictionary filters = new DBDictionary();
                ((DBDictionary)tr.GetObject(br.ExtensionDictionary, OpenMode.ForWrite)).SetAt("ACAD_FILTER", filters);
                // The filter is stored under ACAD_FILTER, then SPATIAL, in the reference's
                // extension dictionary. The plain reference has no such entry, so it reports no
                // clip and an empty frame.
                ObjectId filterId = filters.SetAt("SPATIAL", filter);

                ObjectId found;
                Assert.False(plain.dtIsClippedBlockreference(tr, out found));
                Assert.Equal(0, plain.dtGetClippFramePoints(tr, out found).Count);
                Assert.True(br.dtIsClippedBlockreference(tr, out found));
                Assert.Equal(filterId, found);
                Point3dCollection frame = br.dtGetClippFramePoints(tr, out found);
                Assert.Equal(4, frame.Count);
                AssertAt(frame[0], 100, 50); AssertAt(frame[1], 100, 60); AssertAt(frame[2], 90, 60); AssertAt(frame[3], 90, 50);

                List<Entity> inside, outside;
                // The reference is burst and every piece is sorted against the frame; the last
                // argument is true and the reference is erased afterwards.
                br.dtGetClippedObjects(tr, out inside, out outside, true);

                // the line (-5,5)-(15,5) runs from (95,45) to (95,65): inside from (95,50) to (95,60)
                Assert.True(br.IsErased);
                // the nested blocks' lines (2,2)-(6,2) and (30,30)-(34,30) are burst too and sorted against the frame
                Assert.Equal(2, inside.Count);
                AssertAt(((Line)inside[0]).StartPoint, 95, 50); AssertAt(((Line)inside[0]).EndPoint, 95, 60);
                AssertAt(((Line)inside[1]).StartPoint, 98, 52); AssertAt(((Line)inside[1]).EndPoint, 98, 56);
                Assert.Equal(3, outside.Count);
                // The long line's parts below and above the frame end and start at the frame edges
                // y=50 and y=60.
                AssertAt(((Line)outside[0]).EndPoint, 95, 50);
                AssertAt(((Line)outside[1]).StartPoint, 95, 60);
                AssertAt(((Line)outside[2]).StartPoint, 70, 80); AssertAt(((Line)outside[2]).EndPoint, 70, 84);
            }
        }

        // ---------------------------------------------------------------- job 4

        [Fact]
        public void EntitiesAreSortedAgainstASquare()
        {
            Database db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord ms = db.dtGetModelSpace(tr);
                Point3dCollection square = Square(0, 10);
                // Each entity is first appended to model space and then split against the 0..10
                // square; index 0 holds the inside parts and index 1 the outside parts.
                Func<Entity, List<Entity>[]> sort = e =>
                {
                    ms.dtAppendEntity(tr, e);
                    List<Entity> inside, outside;
                    e.dtSplitInsideOutSide(tr, square, out inside, out outside);
                    return new[] { inside, outside };
                };

                Line line = new Line(P(-5, 5), P(15, 5));
                List<Entity>[] lineParts = sort(line);
                // A crossing entity is erased and replaced by pieces: the part from x=0 to 10
                // inside, and two pieces of length 5 outside.
                Assert.True(line.IsErased);
                Line mid = (Line)Assert.Single(lineParts[0]);
                AssertAt(mid.StartPoint, 0, 5); AssertAt(mid.EndPoint, 10, 5);
                Assert.Equal(new[] { 5.0, 5.0 }, lineParts[1].Cast<Line>().Select(l => l.Length));

                // a polyline with an arc bulging out of the square across its top side
                List<Entity>[] polyParts = sort(Poly(false, new double[] { -1, 0 }, P(2, 8), P(8, 8)));
                Assert.Equal(2, polyParts[0].Count);
                Polyline2d cap = (Polyline2d)Assert.Single(polyParts[1]);
                // The clockwise half circle has centre (5,8) and radius 3, so it reaches y=11 and
                // crosses y=10 where x = 5 ± sqrt(9 - 4), giving the cap's ends.
                AssertAt(cap.StartPoint, 5 - Math.Sqrt(5), 10); AssertAt(cap.EndPoint, 5 + Math.Sqrt(5), 10);
                Assert.Equal(11, cap.GeometricExtents.MaxPoint.Y, 3);

                // an arc given from -90 to 90 degrees keeps its angles in 0..2pi and lies inside
                Arc arc = (Arc)Assert.Single(sort(new Arc(P(5, 5), 3, -Math.PI / 2, Math.PI / 2))[0]);
                Assert.Equal(1.5 * Math.PI, arc.StartAngle, 6);

                DBText text = new DBText { Position = P(2, 2), Height = 1, TextString = "AB" };
                // An entity wholly on one side is returned as the same object, not a copy.
                Assert.Same(text, Assert.Single(sort(text)[0]));
                DBText farText = new DBText { Position = P(50, 50), TextString = "X" };
                Assert.Same(farText, Assert.Single(sort(farText)[1]));
                DBPoint point = new DBPoint(P(5, 5));
                Assert.Same(point, Assert.Single(sort(point)[0]));
                DBPoint farPoint = new DBPoint(P(30, 30));
                Assert.Same(farPoint, Assert.Single(sort(farPoint)[1]));

                // The hatch covers 5..15 by 2..8 and straddles the square's right side, so the
                // inside part is 5 by 6 = 30 with extents up to x=10.
                Hatch hatch = HatchOf(ms, tr, new Entity[] { Poly(true, new double[4], P(5, 2), P(15, 2), P(15, 8), P(5, 8)) });
                List<Entity>[] hatchParts = sort(hatch);
                Assert.True(hatch.IsErased);
                Hatch inHatch = (Hatch)Assert.Single(hatchParts[0]);
                Assert.Equal(1, inHatch.NumberOfLoops);
                Assert.Equal(30, inHatch.dtConvertToRegion().Area, 6);
                Extents3d inBox = inHatch.GeometricExtents;
                AssertAt(inBox.MinPoint, 5, 2); AssertAt(inBox.MaxPoint, 10, 8);
                Hatch outHatch = (Hatch)Assert.Single(hatchParts[1]);
                Assert.Equal(2, outHatch.NumberOfLoops);
                // a hatch that is only a hole gives no region: it goes outside whole, and no clone of it stays in the drawing
                Hatch hole = HatchOf(ms, tr, HatchLoopTypes.Default, new Entity[] { Poly(true, new double[4], P(5, 2), P(15, 2), P(15, 8), P(5, 8)) });
                hatchParts = sort(hole);
                Assert.Empty(hatchParts[0]);
                Assert.Equal(1, ((Hatch)Assert.Single(hatchParts[1])).NumberOfLoops);
                Assert.DoesNotContain(ms, id => !id.IsErased && tr.GetObject(id, OpenMode.ForRead) is Hatch);

                // dtIsInside also works on entities that were never added to the database.
                Assert.True(new Line(P(2, 2), P(3, 3)).dtIsInside(tr, square));
                Assert.False(new Line(P(20, 20), P(30, 30)).dtIsInside(tr, square));
            }
        }

        // ---------------------------------------------------------------- job 7

        [Fact]
        public void ReferenceGivesNameAndBoundingBox()
        {
            Database db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The line (0,0)-(10,5), scaled by 2 and placed at (100,50), gives the box from
                // (100,50) to (120,60).
                BlockReference br = Insert(db.dtGetModelSpace(tr), Block(tr, db, "Box", new Line(P(0, 0), P(10, 5))), P(100, 50), 0, 2);
                Point3d min, max;
                Assert.Equal("Box", br.dtGetName(tr));
                Assert.True(br.dtGetBoundingBoxFromBlockReference(out min, out max));
                AssertAt(min, 100, 50); AssertAt(max, 120, 60);
            }
        }

        // ---------------------------------------------------------------- job 42

        [Fact]
        public void PointInNestedBlockComesBackOncePerPlacement()
        {
            Database db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord ms = db.dtGetModelSpace(tr);
                ObjectId a = Block(tr, db, "A", new DBPoint(P(1, 2)));
                ObjectId b = Block(tr, db, "B", new BlockReference(P(10, 0), a));
                Insert(ms, b, P(100, 0));
                Insert(ms, b, P(0, 100), Math.PI / 2);

                // The point is given in block A's coordinates. B places A at (10,0), giving (11,2)
                // in B. The first reference of B adds (100,0) to give (111,2); the second rotates
                // 90 degrees about (0,100) to give (-2,111).
                List<Point3d> placed = P(1, 2).dtTransformToModellSpace(tr, ms.ObjectId, a);

                Assert.Equal(2, placed.Count);
                // The order of placements is not fixed, so the points are sorted by x before
                // comparing.
                placed = placed.OrderBy(p => p.X).ToList();
                AssertAt(placed[0], -2, 111);
                AssertAt(placed[1], 111, 2);
            }
        }
    }
}
