/*
 * Holds the shown view model and scenario table, shows them in the grid, and records table edits
 * for undo. SetVM and SetTable replace the shown state. VM_PropertyChanged turns frame and field
 * count changes into undo commands from the difference to the counts last seen, unless a block
 * flag marks the change as the program's own. Ctrl+Z and Ctrl+Y walk the TB history, and the
 * gradient tool writes through a CommandTBFillWith. Project files store the VM, the table bytes
 * and the field rectangles with BinaryFormatter, and opening one sets the VM before the table.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Xceed.Wpf.DataGrid;

namespace LEDController
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set in the constructor before InitializeComponent; EmulWND and CommandTBFillWith reach
        /// the VM and table through it.
        /// </summary>
        public static MainWindow Instance;
        public static bool MouseEvBlock;
        public static int CellEditInRow, CellEditInCol;

        public CtrlZX CtrlZXController;
        public ViewModelVideo VM { get; private set; }
        public CRCTable CRC { get; private set; }

        // Counts last seen, so a change can be recorded as the difference.
        private int lastFrameCount, lastChanCount;

        public MainWindow()
        {
            Instance = this;
            // Taken before SetTable, which resets this controller's TB history.
            CtrlZXController = CtrlZX.GetCtrlZX();
            InitializeComponent();

            // The program starts with one field and one frame.
            var vm = new ViewModelVideo();
            // The ChanCount handler divides channel changes by ChannelsPerColor, so one field is
            // ChannelsPerColor channels; one timing entry goes with the one frame.
            vm._ChanCount = vm.ChannelsPerColor;
            vm._FrameCount = 1;
            vm.Timings = new ObservableCollection<byte> { vm._TimingsCommon };
            SetVM(vm);
            // SetVM comes first because SetTable reads the VM's counts as its baseline.
            SetTable(new CRCTable(1, 1, new Tuple<byte, byte, byte>(0, 0, 0)));

            CanvasWithSelection.GetAllElementIsSelected().CollectionChanged += (s, e) => UpdateAdorners();
            // A release anywhere in the grid, or outside it while captured, ends a paint or a drag.
            TableGrid.AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler((s, e) =>
            {
                UIDataTable.CellLMBD = false;
                UIDataTable.CellDRAW = false;
                TableGrid.ReleaseMouseCapture();
            }), true);
            Loaded += (s, e) => InitDevices();
        }

        private void SetVM(ViewModelVideo vm)
        {
            // Unsubscribing the replaced VM keeps its later count changes out of the undo history.
            if (VM != null)
                VM.PropertyChanged -= VM_PropertyChanged;
            VM = vm;
            DataContext = VM;
            VM.PropertyChanged += VM_PropertyChanged;
        }

        /// <summary>
        /// Shows a new table. VM's counts and timings must already match it; the table's undo
        /// history starts again.
        /// </summary>
        private void SetTable(CRCTable table)
        {
            CRC = table;
            TableGrid.ItemsSource = CRC;
            TableGrid.ColumnsSource = CRC.innerDic;
            // Baselines for the next count change, so that change is recorded as a difference from
            // this table's size.
            lastFrameCount = VM.FrameCount;
            lastChanCount = VM.ChanCount;
            // Recorded commands write by index into MainWindow.Instance.CRC, so the history of a
            // previous table cannot be replayed on this one.
            CtrlZXController.VidTBComReset(CommandType.TB);
            MasterLoadUpdate();
        }

        /// <summary>
        /// A count change that the program made itself carries the block flag, which is cleared
        /// here; any other change is the user's and is recorded for undo.
        /// </summary>
        private void VM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "FrameCount")
            {
                // For example, FrameCount going from 3 to 5 gives diff 2 and records
                // CommandTBAddCols(2). The baseline moves even when the change is blocked, so
                // later diffs stay relative to the real size.
                int diff = VM.FrameCount - lastFrameCount;
                lastFrameCount = VM.FrameCount;
                // The flag is consumed here, so it skips only the first FrameCount change after it
                // is set.
                if (CtrlZX.BlockFrameCh)
                    CtrlZX.BlockFrameCh = false;
                else if (diff != 0)
                    CtrlZXController.VidTBComAdd(CommandType.TB, new CommandTBAddCols(diff));
            }
            else if (e.PropertyName == "ChanCount")
            {
                // The diff is in channels. With ChannelsPerColor 3, going from 3 to 9 channels
                // gives 6 / 3 = 2 added rows.
                int diff = VM.ChanCount - lastChanCount;
                lastChanCount = VM.ChanCount;
                if (CtrlZX.BlockFieldCh)
                    CtrlZX.BlockFieldCh = false;
                else if (diff != 0)
                    CtrlZXController.VidTBComAdd(CommandType.TB,
                        new CommandTBAddRows(diff / VM.ChannelsPerColor, VM.Mode_0_RGB_1_Gray));
                // Runs on every channel change, whether it is blocked, recorded or zero.
                MasterLoadUpdate();
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Text boxes keep their own undo.
            if (Keyboard.Modifiers != ModifierKeys.Control || Keyboard.FocusedElement is TextBox)
                return;
            if (e.Key == Key.Z)
            {
                // Commits a pending cell edit before undo changes the table under it.
                TableGrid.EndEdit();
                CtrlZXController.VidTBComBack(CommandType.TB);
                e.Handled = true;
            }
            else if (e.Key == Key.Y)
            {
                TableGrid.EndEdit();
                CtrlZXController.VidTBComApply(CommandType.TB);
                e.Handled = true;
            }
        }

        #region Table tools

        /// <summary>
        /// On cancel it returns the current colour, so callers can assign the result
        /// unconditionally.
        /// </summary>
        private static Tuple<byte, byte, byte> PickColor(Tuple<byte, byte, byte> current)
        {
            var dlg = new System.Windows.Forms.ColorDialog
            {
                Color = System.Drawing.Color.FromArgb(current.Item1, current.Item2, current.Item3),
                FullOpen = true
            };
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return current;
            return new Tuple<byte, byte, byte>(dlg.Color.R, dlg.Color.G, dlg.Color.B);
        }

        private void FillColor_Click(object sender, RoutedEventArgs e)
        {
            VM.FillWith = PickColor(VM.FillWith);
        }

        private void GradStart_Click(object sender, RoutedEventArgs e)
        {
            VM.GradStart = PickColor(VM.GradStart);
        }

        private void GradStop_Click(object sender, RoutedEventArgs e)
        {
            VM.GradStop = PickColor(VM.GradStop);
        }

        /// <summary>
        /// Fills the box around the selected cells with the gradient, in the direction of
        /// GradLRTB03 (0 left to right, 1 right to left, 2 top to bottom, 3 bottom to top).
        /// </summary>
        private void GradFill_Click(object sender, RoutedEventArgs e)
        {
            IList<SelectionCellRange> sel = TableGrid.SelectedCellRanges;
            if (sel.Count == 0)
                return;
            // The box spans from the smallest start to the largest end over all ranges. For
            // example, row ranges 2..3 and 5..5 give row 2 and height 4, so unselected cells
            // inside the box are written too.
            int row = sel.Min(o => o.ItemRange.StartIndex), col = sel.Min(o => o.ColumnRange.StartIndex);
            int height = sel.Max(o => o.ItemRange.EndIndex) - row + 1, width = sel.Max(o => o.ColumnRange.EndIndex) - col + 1;

            var backUp = new Tuple<byte, byte, byte>[height, width];
            var forward = new Tuple<byte, byte, byte>[height, width];
            for (int i = 0; i < height; i++)
                for (int j = 0; j < width; j++)
                {
                    double t;
                    // Directions 0 and 1 vary along columns, 2 and 3 along rows. With width 5, j =
                    // 2 gives t = 0.5. A single column or row gives t = 0, which is all GradStart,
                    // or all GradStop when reversed.
                    if (VM.GradLRTB03 < 2)
                        t = width > 1 ? (double)j / (width - 1) : 0;
                    else
                        t = height > 1 ? (double)i / (height - 1) : 0;
                    if (VM.GradLRTB03 == 1 || VM.GradLRTB03 == 3)
                        t = 1 - t;
                    // With a = 0, b = 255 and t = 0.5, a + (b - a) * t is 127.5, which Math.Round
                    // turns into 128.
                    Func<byte, byte, byte> mix = (a, b) => (byte)Math.Round(a + (b - a) * t);
                    // The old value is read before anything is written, so Back restores the exact
                    // prior cells.
                    backUp[i, j] = CRC[row + i][col + j];
                    forward[i, j] = new Tuple<byte, byte, byte>(mix(VM.GradStart.Item1, VM.GradStop.Item1),
                        mix(VM.GradStart.Item2, VM.GradStop.Item2), mix(VM.GradStart.Item3, VM.GradStop.Item3));
                }
            // The offsets are the last indices written, not sizes.
            var command = new CommandTBFillWith(backUp, forward, row, col, width - 1, height - 1);
            // Applied first and then recorded, so the history holds a command that is already
            // done.
            command.Apply();
            CtrlZXController.VidTBComAdd(CommandType.TB, command);
        }

        #endregion

        #region Project files and About

        private void SaveProject_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog { Filter = "Проект LED Controller (*.lcp)|*.lcp" };
            if (dlg.ShowDialog(this) != true)
                return;
            TableGrid.EndEdit();
            var save = new MWSave { VM = VM, rowCount = CRC.Count, colCount = CRC.innerDic.Count };
            // MWSave's own new VM resets the canvas mode; the shown VM's mode stands.
            CanvasWithSelection.EditMode = VM.EMode;
            // Row-major, 3 bytes per cell: cell (r, c) starts at (r * colCount + c) * 3. With
            // colCount 4, cell (1, 2) starts at byte 18.
            save.DT = new byte[save.rowCount * save.colCount * 3];
            for (int r = 0; r < save.rowCount; r++)
                for (int c = 0; c < save.colCount; c++)
                {
                    int at = (r * save.colCount + c) * 3;
                    save.DT[at] = CRC[r][c].Item1;
                    save.DT[at + 1] = CRC[r][c].Item2;
                    save.DT[at + 2] = CRC[r][c].Item3;
                }
            // Only ContentControl children of EditCanvas are stored, each converted by
            // ToFieldInfo; FI gets a separate copy of the same list.
            save.FList = EditCanvas.Children.OfType<ContentControl>().Select(ToFieldInfo).ToList();
            save.FI = new List<fieldINFO>(save.FList);
            // A failed write is reported in a message box and the shown project stays as it is.
            try
            {
                using (var stream = File.Create(dlg.FileName))
                    new BinaryFormatter().Serialize(stream, save);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Ошибка сохранения проекта", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OpenProject_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Filter = "Проект LED Controller (*.lcp)|*.lcp" };
            if (dlg.ShowDialog(this) != true)
                return;
            MWSave save;
            try
            {
                // A file that cannot be read or cast to MWSave shows an error and leaves the
                // current project untouched.
                using (var stream = File.OpenRead(dlg.FileName))
                    save = (MWSave)new BinaryFormatter().Deserialize(stream);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Ошибка открытия проекта", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            TableGrid.EndEdit();
            // The device state is not saved: it stays as the connection has it.
            ViewModelVideo old = VM;
            SetVM(save.VM);
            VM.DevConnected = old.DevConnected;
            VM.DevStat = old.DevStat;
            VM.DevInfoVis = old.DevInfoVis;
            VM.LoadBtnEnable = old.LoadBtnEnable;
            VM.IsUpdateNeeded = old.IsUpdateNeeded;
            // Uses the same row-major, 3-bytes-per-cell layout that SetTable's caller wrote when
            // saving.
            var table = new CRCTable(save.rowCount, save.colCount, new Tuple<byte, byte, byte>(0, 0, 0));
            for (int r = 0; r < save.rowCount; r++)
                for (int c = 0; c < save.colCount; c++)
                {
                    int at = (r * save.colCount + c) * 3;
                    table[r][c] = new Tuple<byte, byte, byte>(save.DT[at], save.DT[at + 1], save.DT[at + 2]);
                }
            // SetVM has already run, so the baselines and the reset history match the loaded
            // counts.
            SetTable(table);

            // The selection is cleared before the elements are removed.
            CanvasWithSelection.SetNoElementIsSelected();
            EditCanvas.Children.Clear();
            // Field controls are rebuilt from the saved rectangles, in the saved order.
            foreach (fieldINFO f in save.FList)
                AddFieldControl(f.X, f.Y, f.Width, f.Height);
            // The video comes back only when its file is still there.
            string path = VM.VidFile.FilePath;
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
                OpenVideoFile(path);
            else
                VM.SetNoFile();
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            new AboutWnd { Owner = this }.ShowDialog();
        }

        private void Emul_Click(object sender, RoutedEventArgs e)
        {
            new EmulWND { Owner = this }.Show();
        }

        #endregion
    }
}
