using System;
using System.Collections.Generic;

namespace LEDController
{
    /// <summary>
    /// Changes the channel count by whole rows. Apply adds Count times 1 when RGB0GR1 is true and
    /// Count times 3 when it is false, and Back subtracts the same amount, so Back after Apply
    /// restores the count. For example, Count 2 with RGB0GR1 false adds 6.
    /// </summary>
    public class CommandTBAddRows : ICommandRecord
    {
        private int Count;
        private bool RGB0GR1;
        public CommandTBAddRows(int AddRowsCount, bool RGB_GR_01)
        {
            Count = AddRowsCount;
            RGB0GR1 = RGB_GR_01;
        }

        public void Apply()
        {
            // Every Apply and Back in this document sets a CtrlZX flag before it changes the VM:
            // BlockFieldCh for row commands and BlockFrameCh for column commands.
            CtrlZX.BlockFieldCh = true;
            MainWindow.Instance.VM.ChanCount += Count * (RGB0GR1 ? 1 : 3);

        }
        public void Back()
        {
            CtrlZX.BlockFieldCh = true;
            MainWindow.Instance.VM.ChanCount -= Count * (RGB0GR1 ? 1 : 3);
        }
    }

    /// <summary>
    /// Apply raises FrameCount by Count and Back lowers it by the same amount, so the pair leaves
    /// the frame count unchanged.
    /// </summary>
    public class CommandTBAddCols : ICommandRecord
    {
        private int Count;
        public CommandTBAddCols(int ColCount)
        {
            Count = ColCount;
        }

        public void Apply()
        {
            CtrlZX.BlockFrameCh = true;
            MainWindow.Instance.VM.FrameCount += Count;
        }
        public void Back()
        {
            CtrlZX.BlockFrameCh = true;
            MainWindow.Instance.VM.FrameCount -= Count;
        }
    }

    /// <summary>
    /// Apply inserts an empty row at Index and Back deletes that same Index. Undo is only correct
    /// if the rows are still in the positions they had after Apply.
    /// </summary>
    public class CommandTBAddRowsAt : ICommandRecord
    {
        private int Index;
        public CommandTBAddRowsAt(int Ind)
        {
            Index = Ind;
        }

        public void Apply()
        {
            CtrlZX.BlockFieldCh = true;
            MainWindow.Instance.VM.AddFieldAtPos(Index);
        }
        public void Back()
        {
            CtrlZX.BlockFieldCh = true;
            MainWindow.Instance.VM.DeleteFieldAtPos(Index);
        }
    }

    /// <summary>
    /// Inserts a column at Index and then fills it from ColValues_. The constructor stores the list
    /// reference, not a copy, so later changes to that list reach both Apply and a redo.
    /// </summary>
    public class CommandTBAddCopyColAt : ICommandRecord
    {
        private int Index;
        private List<Tuple<byte, byte, byte>> ColValues_;
        private int RowsCount_;
        public CommandTBAddCopyColAt(int Ind, List<Tuple<byte, byte, byte>> ColValues, int RowsCount)
        {
            ColValues_ = ColValues;
            RowsCount_ = RowsCount;
            Index = Ind;
        }

        public void Apply()
        {
            CtrlZX.BlockFrameCh = true;
            MainWindow.Instance.VM.AddFrameAtPos(Index);
            // ColValues_ must hold at least RowsCount_ entries, and CRC must already have that
            // many rows.
            for (int i = 0; i < RowsCount_; i++)
            {
                // CRC is indexed by row first and then by column, so this writes row i of the
                // newly inserted column.
                MainWindow.Instance.CRC[i][Index] = ColValues_[i];
            }
        }
        /// <summary>
        /// Back only removes the column. The saved values stay in ColValues_, so a later Apply
        /// refills them.
        /// </summary>
        public void Back()
        {
            CtrlZX.BlockFrameCh = true;
            MainWindow.Instance.VM.DeleteFrameAtPos(Index);
        }
    }
    public class CommandTBAddColsAt : ICommandRecord
    {
        private int Index;
        public CommandTBAddColsAt(int Ind)
        {
            Index = Ind;
        }

        public void Apply()
        {
            CtrlZX.BlockFrameCh = true;
            MainWindow.Instance.VM.AddFrameAtPos(Index);
        }
        public void Back()
        {
            CtrlZX.BlockFrameCh = true;
            MainWindow.Instance.VM.DeleteFrameAtPos(Index);
        }
    }

    /// <summary>
    /// Apply deletes the row at Index. Back reinserts a row there and restores the first ColsCount_
    /// cells from RowValues_.
    /// </summary>
    public class CommandTBDeleteRowsAt : ICommandRecord
    {
        private int Index;
        private List<Tuple<byte, byte, byte>> RowValues_;
        private int ColsCount_;
        public CommandTBDeleteRowsAt(int Ind, List<Tuple<byte, byte, byte>> RowValues, int ColsCount)
        {
            RowValues_ = RowValues;
            ColsCount_ = ColsCount;
            Index = Ind;
        }

        public void Apply()
        {
            CtrlZX.BlockFieldCh = true;
            MainWindow.Instance.VM.DeleteFieldAtPos(Index);
        }
        public void Back()
        {
            CtrlZX.BlockFieldCh = true;
            MainWindow.Instance.VM.AddFieldAtPos(Index);
            // When RowValues_ is null, the reinserted row keeps whatever content AddFieldAtPos
            // gives it.
            if (RowValues_ != null)
            {
                for (int i = 0; i < ColsCount_; i++)
                {
                    MainWindow.Instance.CRC[Index][i] = RowValues_[i];
                }
            }
        }
    }

    /// <summary>
    /// This is the column form of row deletion. Back reinserts the column at Index and, when
    /// ColValues_ is not null, writes ColValues_[i] into rows 0 through RowsCount_ - 1 of that
    /// column.
    /// </summary>
    public class CommandTBDeleteColsAt : ICommandRecord
    {
        private int Index;
        private List<Tuple<byte, byte, byte>> ColValues_;
        private int RowsCount_;
        public CommandTBDeleteColsAt(int Ind, List<Tuple<byte, byte, byte>> ColValues, int RowsCount)
        {
            ColValues_ = ColValues;
            RowsCount_ = RowsCount;
            Index = Ind;
        }

        public void Apply()
        {
            CtrlZX.BlockFrameCh = true;
            MainWindow.Instance.VM.DeleteFrameAtPos(Index);
        }
        public void Back()
        {
            CtrlZX.BlockFrameCh = true;
            MainWindow.Instance.VM.AddFrameAtPos(Index);
            if (ColValues_ != null)
            {
                for (int i = 0; i < RowsCount_; i++)
                {
                    MainWindow.Instance.CRC[i][Index] = ColValues_[i];
                }
            }
        }
    }
}
