/*
 * Checks a colour table's row and column edits, its change notification, the frame-timing helpers,
 * channel labels and video-file time strings against fixed expected values. Most table tests start
 * from Numbered, whose cells encode their own position, so each assertion can read where a value
 * moved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace LEDController.Tests
{
    public class TableTests
    {
        static readonly Tuple<byte, byte, byte> Black = new Tuple<byte, byte, byte>(0, 0, 0);
        static Tuple<byte, byte, byte> Grey(byte v) => new Tuple<byte, byte, byte>(v, v, v);

        /// <summary>
        /// Fills each cell with grey r*10+c, so row 1, column 2 holds 12.
        /// </summary>
        static CRCTable Numbered(int rows, int cols)
        {
            var t = new CRCTable(rows, cols, Black);
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    t[r][c] = Grey((byte)(r * 10 + c));
            return t;
        }

        [Fact]
        public void RowOperationsKeepEveryRowAsWideAsTheFrames()
        {
            var t = Numbered(2, 3);
            t.AddRowAt(1, Grey(99));
            // Row 1 is inserted before the old row 1, which moves down: column 0 reads 0, 99, 10.
            Assert.Equal(new byte[] { 0, 99, 10 }, t.Select(r => r[0].Item1));
            Assert.Equal(3, t[1].ItemArray.Length);
            t.AddRows(2, Black);
            t.RemoveRows(3);
            t.RemoveRowAt(0);
            // Five rows become two after RemoveRows(3), which leaves 0 and 99; dropping index 0
            // leaves 99.
            Assert.Equal(new byte[] { 99 }, t.Select(r => r[0].Item1));
        }

        [Fact]
        public void ColumnOperationsShiftValuesAndKeepOneEntryPerFrame()
        {
            var t = Numbered(2, 3);
            t.AddColAt(1, Grey(77));
            // Row 1 was 10, 11, 12; inserting at column 1 shifts 11 and 12 right.
            Assert.Equal(new byte[] { 10, 77, 11, 12 }, t[1].ItemArray.Select(v => v.Item1));
            t.RemoveColAt(0);
            Assert.Equal(new byte[] { 77, 11, 12 }, t[1].ItemArray.Select(v => v.Item1));
            t.AddCols(2, Black);
            t.RemoveCols(1);
            // Four columns gain two and lose one, leaving four; innerDic must hold one entry per
            // column.
            Assert.Equal(4, t.innerDic.Count);
            Assert.All(t, r => Assert.Equal(4, r.Count));
            // A row added later is as wide as the table.
            t.AddRows(1, Black);
            Assert.Equal(4, t[2].Count);
        }

        [Fact]
        public void CellWriteRaisesTheChangeTheGridFollows()
        {
            var t = Numbered(1, 2);
            var changed = new List<string>();
            ((System.ComponentModel.INotifyPropertyChanged)t[0]).PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            t[0][1] = Grey(5);
            // A cell write is expected to report "Item[]" as the changed property.
            Assert.Contains("Item[]", changed);
        }

        [Fact]
        public void HelperTimingRule()
        {
            // These pairs fit ten milliseconds per timing step plus one: 2 gives 30 ms and 255
            // gives 2560 ms.
            Assert.Equal(TimeSpan.FromMilliseconds(30), Helper.GetFrameDuration(2));
            Assert.Equal(TimeSpan.FromMilliseconds(2560), Helper.GetFrameDuration(255));
            Assert.Equal(100d / 3, Helper.GetFPS(2), 6);
            Assert.Equal(string.Format("{0:0.00}", 0.03), Helper.FrameDurStr[2]);
            // 25 fps -> 40 ms frames -> timing 3; out-of-range rates are kept in a byte.
            Assert.Equal(3, Helper.TimingFromFPS(25));
            Assert.Equal(255, Helper.TimingFromFPS(0.1));
            Assert.Equal(0, Helper.TimingFromFPS(1000));
        }

        [Fact]
        public void FieldTagChannelsFollowTheLastOne()
        {
            // Channels start just after the one given: 5 yields 6, 7 and 8.
            Assert.Equal("6,7,8", new FieldTag(5, false).ToString());
            var grey = new FieldTag(5, true);
            Assert.Equal(6, grey.ChNom1);
            Assert.Equal(-1, grey.ChNom2);
        }

        [Fact]
        public void DevItemTitlesCountEightChannelsPerController()
        {
            // Each position covers eight channels, so position 2 gives Position*8+1 = 17 through
            // 24.
            Assert.Equal("Ведущий. Каналы 1-8", new DevItem { Position = 0 }.DevTitle);
            Assert.Equal("Ведомый 3. Каналы: 17-24", new DevItem { Position = 2 }.ToString());
            Assert.Equal(DevItem.ItemGroupTitles[0], new DevItem().GroupName);
        }

        [Fact]
        public void VideoFileTimesAndRatesComeFromTheInfo()
        {
            // Duration counts 100-nanosecond ticks: 50000000 is five seconds.
            var f = new VideoFile(@"/videos/clip.ppm", new VIDINFO { Width = 64, Height = 48, Duration = 50000000, FPSn = 25, FPSd = 1, PARn = 1, PARd = 1 });
            Assert.Equal("clip.ppm", f.FileName);
            Assert.Equal("00:05.000", f.DurationStr);
            Assert.Equal(25u, f.FPS.nom);
            f.CurPosition = 12340000;
            Assert.Equal("00:01.234", f.CurPositionStr);
            // A zero denominator is rejected.
            Assert.Throws<ArgumentException>(() => new NomDenom(1, 0));
        }
    }
}
