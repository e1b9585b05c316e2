using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace LEDController
{
    /// <summary>
    /// One table row: the values of one field (or grey channel), one per frame. A write raises
    /// the collection's change notice, so the grid cell bound to it refreshes.
    /// </summary>
    [Serializable]
    public class CRCRow : ObservableCollection<Tuple<byte, byte, byte>>
    {
        public CRCRow(int count, Tuple<byte, byte, byte> fill)
            : base(Enumerable.Repeat(fill, count)) { }

        public Tuple<byte, byte, byte>[] ItemArray
        {
            get { return this.ToArray(); }
        }
    }

    /// <summary>
    /// The scenario table: rows are fields, columns are frames. innerDic holds one entry per
    /// frame column, so the grid makes its columns from it.
    /// </summary>
    public class CRCTable : ObservableCollection<CRCRow>
    {
        public ObservableCollection<int> innerDic = new ObservableCollection<int>();

        public CRCTable(int rows, int cols, Tuple<byte, byte, byte> fill)
        {
            AddCols(cols, fill);
            AddRows(rows, fill);
        }

        public void AddRows(int count, Tuple<byte, byte, byte> fill)
        {
            for (int i = 0; i < count; i++)
                Add(new CRCRow(innerDic.Count, fill));
        }

        public void RemoveRows(int count)
        {
            for (int i = 0; i < count && Count > 0; i++)
                RemoveAt(Count - 1);
        }

        public void AddRowAt(int index, Tuple<byte, byte, byte> fill)
        {
            Insert(index, new CRCRow(innerDic.Count, fill));
        }

        public void RemoveRowAt(int index)
        {
            RemoveAt(index);
        }

        public void AddCols(int count, Tuple<byte, byte, byte> fill)
        {
            for (int i = 0; i < count; i++)
                AddColAt(innerDic.Count, fill);
        }

        public void RemoveCols(int count)
        {
            for (int i = 0; i < count && innerDic.Count > 0; i++)
                RemoveColAt(innerDic.Count - 1);
        }

        public void AddColAt(int index, Tuple<byte, byte, byte> fill)
        {
            // The column exists before the rows show it, and goes after they drop it.
            innerDic.Add(innerDic.Count);
            foreach (CRCRow row in this)
                row.Insert(index, fill);
        }

        public void RemoveColAt(int index)
        {
            foreach (CRCRow row in this)
                row.RemoveAt(index);
            innerDic.RemoveAt(innerDic.Count - 1);
        }
    }
}
