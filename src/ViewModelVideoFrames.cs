using System;
using System.Collections.ObjectModel;

namespace LEDController
{
    public partial class ViewModelVideo
    {
        /// <summary>
        /// Resizes the frame columns and their timings at the end of the table, as UpdateChanNom
        /// does for rows. New frames take the common timing. Timings change first, so the
        /// column headers made for the new columns read them.
        /// </summary>
        private void UpdateFrameNom(int Old, int New)
        {
            if (MainWindow.Instance?.CRC == null)
                return;
            UIDataTable.FromColInd = 0;
            UIDataTable.FromRowInd = 0;
            MainWindow.MouseEvBlock = true;

            if (Old > New)
            {
                for (int i = 0; i < Old - New; i++)
                    Timings.RemoveAt(Timings.Count - 1);
                MainWindow.Instance.CRC.RemoveCols(Old - New);
            }
            else if (New > Old)
            {
                for (int i = 0; i < New - Old; i++)
                    Timings.Add(_TimingsCommon);
                MainWindow.Instance.CRC.AddCols(New - Old, new Tuple<byte, byte, byte>(0, 0, 0));
            }
            OnPropertyChanged("Timings");
            MainWindow.MouseEvBlock = false;
        }

        public void AddFrameAtPos(int ind)
        {
            // At or past the end, the FrameCount setter appends the column itself.
            if (ind >= MainWindow.Instance.CRC.innerDic.Count)
            {
                FrameCount += 1;
                return;
            }
            Timings.Insert(ind, _TimingsCommon);
            MainWindow.Instance.CRC.AddColAt(ind, new Tuple<byte, byte, byte>(0, 0, 0));
            _FrameCount += 1;
            OnPropertyChanged("Timings");
            OnPropertyChanged("FrameCount");
            OnPropertyChanged("FullTimeStr");
        }

        public void DeleteFrameAtPos(int ind)
        {
            // The last frame is never deleted.
            if (FrameCount <= 1)
                return;
            if (ind >= MainWindow.Instance.CRC.innerDic.Count - 1)
            {
                FrameCount -= 1;
                return;
            }
            Timings.RemoveAt(ind);
            MainWindow.Instance.CRC.RemoveColAt(ind);
            _FrameCount -= 1;
            OnPropertyChanged("Timings");
            OnPropertyChanged("FrameCount");
            OnPropertyChanged("FullTimeStr");
        }

        /// <summary>
        /// Mirror of ModeChangedToRGB: each RGB colour becomes one grey channel, so the count is
        /// divided by 3, the tags get one channel each and the cells turn grey.
        /// </summary>
        public void ModeChangedToGr()
        {
            if (Tags != null)
            {
                MainWindow.Instance.TableGrid.EndEdit();
                ObservableCollection<FieldTag> new_Tags = new ObservableCollection<FieldTag>();
                for (int i = 0; i < Tags.Count; i++)
                    new_Tags.Add(new FieldTag(i, Mode_0_RGB_1_Gray));
                Tags = new_Tags;
                foreach (CRCRow row in MainWindow.Instance.CRC)
                    for (int i = 0; i < row.Count; i++)
                    {
                        byte g = (byte)Math.Round(0.299 * row[i].Item1 + 0.587 * row[i].Item2 + 0.114 * row[i].Item3);
                        row[i] = new Tuple<byte, byte, byte>(g, g, g);
                    }
                CtrlZX.BlockFieldCh = true;
                _ChanCount = _ChanCount / 3;
                OnPropertyChanged("ChanCount");
                CopyArray = new ObservableCollection<ObservableCollection<Tuple<byte, byte, byte>>>();
                MainWindow.Instance.MasterLoadUpdate();
            }
        }
    }
}
