using System.Collections.Generic;
using AcObjectExtensions;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Xunit;

namespace AcObjectExtensions.Tests
{
    public class DatabaseTests
    {
        [Fact]
        public void AppendEntityGivesIdAndOwner()
        {
            Database db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord ms = db.dtGetModelSpace(tr);
                Line line = new Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0));
                ObjectId id = ms.dtAppendEntity(tr, line);
                Assert.False(id.IsNull);
                Assert.Equal(ms.ObjectId, line.OwnerId);
                Assert.Equal(id, ms.dtAppendEntity(tr, line));
            }
        }
    }
}
