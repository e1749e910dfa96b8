using Entities.Helper;
using EntityTypes;
using EntityTypes.Color;
using Xunit;

namespace Program.Tests.EntityTypes
{
    public class TimeAndColorTests
    {
        [Fact]
        public void TimeRangeSettersAndCopiesChangeTheRange()
        {
            var range = new TimeRange(1f, 3f);
            range.SetStart(2f);
            range.SetEnd(4f);
            Assert.True(range == (2f, 4f));

            var copy = new TimeRange(new TimeRangeLong(0.5, 1.5));
            Assert.True(copy == (0.5f, 1.5f));

            Assert.True(range.IsOverlap(new TimeRange(4f, 5f)));
            Assert.False(range.IsOverlap(new TimeRange(4.5f, 5f)));
            range.Merge(new TimeRange(1f, 2.5f));
            Assert.True(range == (1f, 4f));
        }

        [Fact]
        public void ColorReadsPackedCodesAndBlends()
        {
            var code = new Color(0xBBFF0000u);
            Assert.Equal((1f, 0f, 0f, 0xBB / 255f), (code.r, code.g, code.b, code.a));

            var linear = Color.Lerp(Color.red, Color.blue, 0.5f);
            Assert.Equal((0.5f, 0f, 0.5f), (linear.r, linear.g, linear.b));

            var hsl = Color.LerpHSL(Color.red, Color.green, 0.5f);
            Assert.Equal(1f, hsl.r, 3);
            Assert.Equal(1f, hsl.g, 3);
            Assert.Equal(0f, hsl.b, 3);
        }
    }
}
