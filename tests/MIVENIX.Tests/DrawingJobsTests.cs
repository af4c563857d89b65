/*
 * Runs the column command through the host with two picked points and checks the outlines and
 * diagonals it adds to the drawing layers.
 */
using System.Linq;
using Rhino.Geometry;
using Xunit;

namespace MIVENIX.Tests
{
    public class DrawingJobsTests
    {
        [Fact]
        public void InsertColumn_PlacesRectanglesAndDiagonals()
        {
            var doc = HostRun.NewDoc();
            HostRun.Run("mivenixInsertColumn", "0,0", "Size=120x120", "1000,0", "");

            var rects = HostRun.OnLayer(doc, "図面::平面図::柱").Select(o => (Curve)o.Geometry).ToArray();
            Assert.Equal(2, rects.Length);
            Assert.All(rects, c => Assert.True(c.IsClosed));
            // The first column, placed before Size is typed, is expected to be 105 square, while
            // the second takes the typed 120x120.
            Assert.Equal(4 * 105.0, rects[0].GetLength(), 6);
            Assert.Equal(4 * 120.0, rects[1].GetLength(), 6);
            Assert.Equal(4, HostRun.OnLayer(doc, "図面::平面図::ハッチ").Length);
        }
    }
}
