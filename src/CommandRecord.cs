/*
 * Undo/redo records. The base class carries an untyped MetaData array and a CommandType, and
 * subclasses implement Apply to redo and Back to undo. CommandTBChangeCellVal stores one cell
 * change and writes either its old or its new tuple into MainWindow.Instance.CRC.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace LEDController
{
    /// <summary>
    /// 命令集实现类
    /// </summary>
    public abstract class CommandRecord : ICommandRecord
    {
        public object[] MetaData;
        public CommandType ComType;

        public abstract void Apply();
        public abstract void Back();
    }

    public class CommandTBChangeCellVal : CommandRecord
    {
        public CommandTBChangeCellVal(int RowInd, int ColInd, Tuple<byte, byte, byte> ValOld, Tuple<byte, byte, byte> ValNew)
        {
            // The layout is fixed: [0] row, [1] column, [2] old tuple, [3] new tuple. Apply and
            // Back cast by these positions.
            this.MetaData = new object[] { RowInd, ColInd, ValOld, ValNew};
        }
        public override void Apply()
        {
            MainWindow.Instance.CRC[(int)MetaData[0]][(int)MetaData[1]] = (MetaData[3] as Tuple<byte, byte, byte>);
        }
        public override void Back()
        {
            MainWindow.Instance.CRC[(int)MetaData[0]][(int)MetaData[1]] = (MetaData[2] as Tuple<byte, byte, byte>);
        }
    }
}
