using System;

namespace LEDController
{
    /// <summary>
    /// Undo record of a block write (paste, clear, gradient fill). Both arrays are [row, col],
    /// relative to (row, col); the offsets are the last indices written (size minus 1).
    /// </summary>
    public class CommandTBFillWith : ICommandRecord
    {
        private Tuple<byte, byte, byte>[,] BackUp_;
        private Tuple<byte, byte, byte>[,] Forward_;
        private int Row_;
        private int Col_;
        private int LastColOffset_;
        private int LastRowOffset_;

        public CommandTBFillWith(Tuple<byte, byte, byte>[,] backUp, Tuple<byte, byte, byte>[,] forward,
            int row, int col, int lastColOffset, int lastRowOffset)
        {
            BackUp_ = backUp;
            Forward_ = forward;
            Row_ = row;
            Col_ = col;
            LastColOffset_ = lastColOffset;
            LastRowOffset_ = lastRowOffset;
        }

        public void Apply()
        {
            Write(Forward_);
        }

        public void Back()
        {
            Write(BackUp_);
        }

        private void Write(Tuple<byte, byte, byte>[,] values)
        {
            for (int i = 0; i <= LastRowOffset_; i++)
            {
                for (int j = 0; j <= LastColOffset_; j++)
                {
                    MainWindow.Instance.CRC[Row_ + i][Col_ + j] = values[i, j];
                }
            }
        }
    }
}
