/*
 * Event handlers behind an Xceed DataGridControl that shows a grid of colour triples, read and
 * written through MainWindow.Instance.CRC[row][column], where columns are frames
 * (CRC.innerDic.Count) and rows are fields (CRC.Count). Mouse handlers share static drag state: a
 * left-button press either anchors a rectangular selection (EDIT mode) or paints VM.FillWith (DRAW
 * mode), mouse-enter extends or keeps painting, and button-up or double-click ends it. Column and
 * row header buttons open context menus that insert, copy or delete frames and fields, and a
 * timing dialog edits per-frame timings. Cell context menus copy, paste or clear the selected
 * block. Each change to the grid's cells, columns or rows is also passed to CtrlZX through
 * VidTBComAdd, along with the prior values it needs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Xceed.Wpf.DataGrid;

namespace LEDController
{
    public partial class UIDataTable : ResourceDictionary 
    {
        /// <summary>
        /// Set on an EDIT-mode press that starts a drag selection; cleared on button-up or
        /// double-click. While set, DataCell_MouseEnter resizes the selection.
        /// </summary>
        public static bool CellLMBD;
        /// <summary>
        /// Set on a DRAW-mode press so DataCell_MouseEnter keeps painting entered cells; cleared on
        /// button-up, on double-click, or at once when the press lands in the last column.
        /// </summary>
        public static bool CellDRAW;
        /// <summary>
        /// Anchor of the current drag selection. MouseEnter builds the rectangle from
        /// FromColInd/FromRowInd to the entered cell.
        /// </summary>
        public static Cell FromCell;
        public static int FromColInd, FromRowInd;

        /// <summary>
        /// Scales the value and both thresholds by brightness_mul and then clamps: at or below the
        /// scaled minimum gives 0, at or above the scaled maximum gives scaled white, anything
        /// between is returned scaled. Example: val 100, mul 0.5, wb_min 20, wb_max 200 gives val
        /// 50, min 10, max 100, so 50 is returned.
        /// </summary>
        public static byte CalcFinalGrayValue(byte val, double brightness_mul, byte wb_min, byte wb_max)
        {
            byte white = (byte)(255 * brightness_mul);
            byte black = 0;

            // Scaling happens before the comparisons, so the thresholds apply to the scaled value;
            // the byte casts truncate, e.g. 255 * 0.5 becomes 127.
            val = (byte)(val * brightness_mul);
            wb_min = (byte)(wb_min * brightness_mul);
            wb_max = (byte)(wb_max * brightness_mul);

            if (val > wb_min)
            {
                if (val < wb_max)
                {
                    return val;
                }
                else
                {
                    return white;
                }
            }
            else
            {
                return black;
            }
        }

        /// <summary>
        /// Same scaling as CalcFinalGrayValue with no thresholds; the double product is truncated
        /// by the byte cast.
        /// </summary>
        public static byte CalcFinalValue(byte val, double brightness_mul)
        {
            return (byte)(val * brightness_mul);
        }

        private void tb_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox)?.SelectAll();
        }

        /// <summary>
        /// Starts a selection or a paint stroke. The two up-down controls are checked so a click
        /// does not start one while either control is being typed into.
        /// </summary>
        private void DataCell_MouseLeftButtonDown(object sender, MouseEventArgs e)
        {
            if (MainWindow.MouseEvBlock)
                return;

            if (MainWindow.Instance.FrUpDwn.IsKeyboardFocusWithin || MainWindow.Instance.ChUpDwn.IsKeyboardFocusWithin)
                return;

            if (sender is Cell Cell)
            {
                // CurCellNom is one-based: the first column gives 1.
                MainWindow.Instance.VM.CurCellNom = Cell.ParentColumn.Index + 1;

                if (MainWindow.Instance.VM.TBMode == TBEditingMode.EDIT)
                {
                    DataGridControl p = DataGridControl.GetParentDataGridControl(Cell);

                    // Shift extends only when there is exactly one range. The new rectangle spans
                    // from that range's start corner to the clicked cell, with min/max ordering
                    // the corners so it is valid in any drag direction.
                    if (Keyboard.Modifiers == ModifierKeys.Shift && p.SelectedCellRanges.Count == 1)
                    {
                        int _firstColInd = p.SelectedCellRanges[0].ColumnRange.StartIndex;
                        int _firstRowInd = p.SelectedCellRanges[0].ItemRange.StartIndex;
                        int _lastColInd = Cell.ParentColumn.Index;
                        int _lastRowInd = DataGridVirtualizingPanel.GetItemIndex(Cell.ParentRow);

                        int _CurColFlrInd = Math.Min(_lastColInd, _firstColInd);
                        int _CurRowFlrInd = Math.Min(_lastRowInd, _firstRowInd);
                        int _CurColCeilInd = Math.Max(_lastColInd, _firstColInd);
                        int _CurRowCeilInd = Math.Max(_lastRowInd, _firstRowInd);

                        p.SelectedCellRanges.Clear();
                        p.SelectedCellRanges.Add(new SelectionCellRange(_CurRowFlrInd, _CurColFlrInd, _CurRowCeilInd, _CurColCeilInd));
                    }
                    else
                    {
                        // Plain click: single-cell selection, and the clicked cell becomes the
                        // drag anchor kept in the static fields.
                        p.SelectedCellRanges.Clear();

                        int _CurRowInd = DataGridVirtualizingPanel.GetItemIndex(Cell.ParentRow);

                        p.SelectedCellRanges.Add(new SelectionCellRange(_CurRowInd, Cell.ParentColumn.Index));

                        CellLMBD = true;
                        FromCell = Cell;
                        FromColInd = Cell.ParentColumn.Index;
                        FromRowInd = _CurRowInd;

                        // SubTree capture keeps the mouse events inside the grid while the button
                        // is held, so cells still get MouseEnter and the release reaches
                        // DataCell_MouseLeftButtonUp even if the pointer leaves a cell.
                        Mouse.Capture(p, CaptureMode.SubTree);
                        Cell.BringIntoView();
                    }
                }

                else if (MainWindow.Instance.VM.TBMode == TBEditingMode.DRAW)
                {

                    int _CurRowInd = DataGridVirtualizingPanel.GetItemIndex(Cell.ParentRow);
                    DataGridControl p = DataGridControl.GetParentDataGridControl(Cell);

                    p.SelectedCellRanges.Clear();

                    // The command is recorded with the old value before CRC is overwritten, so the
                    // previous colour is what gets stored.
                    CtrlZX.CtrlZXObj.VidTBComAdd(CommandType.TB,
                        new CommandTBChangeCellVal(_CurRowInd, Cell.ParentColumn.Index,
                            MainWindow.Instance.CRC[_CurRowInd][Cell.ParentColumn.Index], MainWindow.Instance.VM.FillWith));
                    MainWindow.Instance.CRC[_CurRowInd][Cell.ParentColumn.Index] = MainWindow.Instance.VM.FillWith;

                    CellDRAW = true;

                    // True when the painted cell is in the rightmost frame; painting there appends
                    // a new empty frame after it.
                    bool _last = MainWindow.Instance.CRC.innerDic.Count == Cell.ParentColumn.Index+1;

                    if (_last)
                    {
                        // The stroke ends here: CellDRAW is cleared and the capture below is
                        // skipped, so dragging on does not paint into the new column.
                        CellDRAW = false;

                        CtrlZX.BlockFrameCh = true;
                        MainWindow.Instance.VM.AddFrameAtPos(MainWindow.Instance.CRC.innerDic.Count);
                        // The index is read after AddFrameAtPos has run, so Count - 1 refers to
                        // the last column at that moment.
                        CtrlZX.CtrlZXObj.VidTBComAdd(CommandType.TB,
                            new CommandTBAddColsAt(MainWindow.Instance.CRC.innerDic.Count - 1));

                        var viewer = GetVisualChild<ScrollViewer>(p);
                        if (viewer != null)
                        {
                            // Scrolling is deferred to Background priority so it runs after the
                            // grid has had a chance to lay out the added column.
                            Dispatcher.CurrentDispatcher.BeginInvoke((Action)(() =>
                            {
                                viewer.ScrollToRightEnd();
                            }), DispatcherPriority.Background);
                        }
                    }

                    if(!_last)
                    Mouse.Capture(p, CaptureMode.SubTree);
                    // Handled stops the grid's own click handling from changing the selection that
                    // was cleared above.
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Ends either kind of drag. Capture is released only in the branch that matches the active
        /// flag, but both flags are reset at the end whatever happened.
        /// </summary>
        private void DataCell_MouseLeftButtonUp(object sender, MouseEventArgs e)
        {
            if (sender is DataCell DataG)
            {
                // When MouseEvBlock is set during a selection drag, the first branch is skipped
                // and capture is not released here, but CellLMBD is still cleared below.
                if (CellLMBD && !MainWindow.MouseEvBlock)
                {
                    CellLMBD = false;
                    DataGridControl p = DataGridControl.GetParentDataGridControl(DataG);
                    p.ReleaseMouseCapture();
                }
                else if (CellDRAW)
                {
                    CellDRAW = false;
                    DataGridControl p = DataGridControl.GetParentDataGridControl(DataG);
                    p.ReleaseMouseCapture();
                }

                CellLMBD = false;
                CellDRAW = false;
            }
        }

        /// <summary>
        /// While a selection drag is active, rebuilds the rectangle from the anchor to the entered
        /// cell and scrolls a neighbouring column into view. While painting, writes FillWith into
        /// the entered cell.
        /// </summary>
        private void DataCell_MouseEnter(object sender, MouseEventArgs e)
        {
            if (CellLMBD && FromCell != null && !MainWindow.MouseEvBlock)
            {
                DataCell datCell = sender as DataCell;
                DataGridControl p = DataGridControl.GetParentDataGridControl(datCell);

                int _CurInd = datCell.ParentColumn.Index;
                int _CurRowInd = DataGridVirtualizingPanel.GetItemIndex(datCell.ParentRow);

                int _CurColFlrInd = Math.Min(_CurInd, FromColInd);
                int _CurRowFlrInd = Math.Min(_CurRowInd, FromRowInd);
                int _CurColCeilInd = Math.Max(_CurInd, FromColInd);
                int _CurRowCeilInd = Math.Max(_CurRowInd, FromRowInd);

                int _widthLast = 0;

                // Width of the previous selection, kept to tell whether the drag is growing or
                // shrinking the rectangle.
                if (p.SelectedCellRanges.Count > 0)
                {
                    _widthLast = p.SelectedCellRanges[0].ColumnRange.Length;
                }

                p.SelectedCellRanges.Clear();
                p.SelectedCellRanges.Add(new SelectionCellRange(_CurRowFlrInd, _CurColFlrInd, _CurRowCeilInd, _CurColCeilInd));

                // Direction is judged against the anchor column, not the previous pointer
                // position. The neighbour chosen below for BringIntoView is the column past the
                // current one in the direction the selection is moving, so the grid scrolls ahead
                // of the pointer.
                bool _mvRight = _CurInd > FromColInd;
                int _colVis = _CurInd;
                int _rowVis = _CurRowInd;

                if (_mvRight)
                {
                    // Right of the anchor. Growing or same width brings the next column into view
                    // if one exists; shrinking brings the previous one. Example: anchor 3, pointer
                    // moves from 5 back to 4: new width 2, old width 3, so column 3 is shown.
                    if (MainWindow.Instance.CRC.innerDic.Count > _CurInd + 1 && _widthLast <= _CurColCeilInd - _CurColFlrInd + 1)
                    {
                        _colVis++;
                    }
                    else if (_CurInd > 0)
                        _colVis--;

                }
                else
                {
                    // Left of or on the anchor. Growing brings the previous column into view if
                    // there is one, otherwise the next. Example: anchor 5, pointer enters 3 from
                    // 4: width goes from 2 to 3, so column 2 is shown.
                    if (_widthLast < _CurColCeilInd - _CurColFlrInd + 1 && _CurInd > 0)
                    {
                        _colVis--;
                    }
                    else if (MainWindow.Instance.CRC.innerDic.Count > _CurInd + 1)
                    {
                        _colVis++;
                    }

                }

                // Only the column is shifted; the row shown is the entered cell's own row. The row
                // container is looked up through the grid's items.
                DataCell Cell = ((p.GetContainerFromItem(p.Items[_rowVis]) as Row)?.Cells)[_colVis] as DataCell;


                // BringIntoView is deferred to Background so it runs after the selection change
                // has been processed.
                Cell.Dispatcher.BeginInvoke((Action)(() =>
                {
                    Cell.BringIntoView();
                }), DispatcherPriority.Background);
            }
            else if (CellDRAW && !MainWindow.MouseEvBlock)
            {
                DataCell datCell = sender as DataCell;
                DataGridControl p = DataGridControl.GetParentDataGridControl(datCell);
                p.SelectedCellRanges.Clear();

                int _CurInd = datCell.ParentColumn.Index;
                int _CurRowInd = DataGridVirtualizingPanel.GetItemIndex(datCell.ParentRow);

                // Same record-then-write order as the paint in DataCell_MouseLeftButtonDown, so
                // each entered cell gets its own command holding its previous value.
                CtrlZX.CtrlZXObj.VidTBComAdd(CommandType.TB,
                    new CommandTBChangeCellVal(_CurRowInd, datCell.ParentColumn.Index,
                        MainWindow.Instance.CRC[_CurRowInd][datCell.ParentColumn.Index], MainWindow.Instance.VM.FillWith));
                MainWindow.Instance.CRC[_CurRowInd][datCell.ParentColumn.Index] = MainWindow.Instance.VM.FillWith;
               
            }
        }

        /// <summary>
        /// Starts in-place editing of the cell. Before that it switches navigation to RowOrCell and
        /// stores the edited row and column on MainWindow.
        /// </summary>
        private void DataCell_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (sender is DataCell DataG)
            {
                DataGridControl p = DataGridControl.GetParentDataGridControl(DataG);
                p.NavigationBehavior = NavigationBehavior.RowOrCell;

                DataG.Focus();
                DataG.BeginEdit();

                int _CurRowInd = DataGridVirtualizingPanel.GetItemIndex(DataG.ParentRow);
                MainWindow.CellEditInCol = DataG.ParentColumn.Index;
                MainWindow.CellEditInRow = _CurRowInd;

                // Ends any drag or paint the first click of the double-click began, so a later
                // mouse-enter does not extend a selection or paint.
                p.ReleaseMouseCapture();
                CellLMBD = false;
                CellDRAW = false;

                e.Handled = true;
            }
        }

        /// <summary>
        /// Walks up the visual tree from the given object until it reaches an element of type T.
        /// Returns null if the object is not a DependencyObject or no ancestor matches.
        /// </summary>
        public static T GetVisualParent<T>(object childObject) where T : Visual
        {
            DependencyObject child = childObject as DependencyObject;
            while ((child != null) && !(child is T))
            {
                child = VisualTreeHelper.GetParent(child);
            }
            return child as T;
        }

        /// <summary>
        /// Walks down the visual tree taking child 0 at each level, so it finds T only along the
        /// first-child chain and misses a T in any later sibling branch.
        /// </summary>
        public static T GetVisualChild<T>(object parentObject) where T : Visual
        {
            DependencyObject parent = parentObject as DependencyObject;
            while ((parent != null) && !(parent is T))
            {
                parent = VisualTreeHelper.GetChild(parent, 0);
            }
            return parent as T;
        }

        /// <summary>
        /// Opens the timing dialog for the clicked frame column and, if anything changed, writes
        /// the chosen timing into one or more consecutive frames starting at that column.
        /// </summary>
        private void ColHeaderClick(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button))
                return;

            int _CurColInd = ((ColumnManagerCell) button.TemplatedParent).ParentColumn.Index;

            int _CurTiming = MainWindow.Instance.VM.Timings[_CurColInd];

            // Frames from this column to the end, used as the dialog's limit. Example: 10 frames,
            // column 7 gives 3 (columns 7, 8, 9).
            int _CurAllowTiming = MainWindow.Instance.CRC.innerDic.Count - _CurColInd;

            TimingWnd tw = new TimingWnd()
            {
                Owner = MainWindow.Instance,
                Valt = _CurTiming,
                Val = _CurTiming,
                fMax = _CurAllowTiming,
                FrameCount = 1,
            };

            tw.ShowDialog();

            var result_All = tw.IsAll;
            var result_frames = tw.FrameCount;
            var result_timing = tw.Val;

            // Timings are rewritten only if the value changed or more than one frame was
            // requested. IsAll takes every frame up to the last; otherwise FrameCount frames are
            // taken.
            if (result_timing != _CurTiming || result_All || result_frames != 1)
            {
                int _actualcount = result_All ? _CurAllowTiming : result_frames;

                for (int i = 0; i < _actualcount; i++)
                    MainWindow.Instance.VM.Timings[_CurColInd + i] = Convert.ToByte(result_timing);

                // Raised explicitly because the loop assigns elements of Timings in place, which
                // does not by itself raise a change for the Timings property.
                MainWindow.Instance.VM.OnPropertyChanged(nameof(MainWindow.Instance.VM.Timings));
            }

            e.Handled = true;
        }

        /// <summary>
        /// Shows the header button's own context menu below it. The view model goes into the menu's
        /// Tag, where the menu and its items can reach it.
        /// </summary>
        private void ColHeaderClickFr(object sender, RoutedEventArgs e)
        {

            if (sender is Button button)
            {
                button.ContextMenu.Tag = MainWindow.Instance.VM;

                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.Placement = PlacementMode.Bottom;
                button.ContextMenu.IsOpen = true;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Inserts a frame after the clicked column holding a copy of its values. The values are
        /// captured now, before the deferred insert shifts any columns.
        /// </summary>
        private void ColHeader_Menu_Add_Copy_After_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem item))
                return;

            CtrlZX.BlockFrameCh = true;
            int _ind = ((ColumnManagerCell) item.TemplatedParent).ParentColumn.Index;

            List<Tuple<byte, byte, byte>> ColValues = new List<Tuple<byte, byte, byte>>();

            for (int i = 0; i < MainWindow.Instance.CRC.Count; i++)
            {
                ColValues.Add(MainWindow.Instance.CRC[i][_ind]);
            }

            // The insert and fill run later at Background priority, while the command below is
            // recorded immediately, before that insert has run.
            Dispatcher.CurrentDispatcher.BeginInvoke((Action) (() =>
            {
                MainWindow.Instance.VM.AddFrameAtPos(_ind + 1);
                
                for (int i = 0; i < MainWindow.Instance.CRC.Count; i++)
                {
                    MainWindow.Instance.CRC[i][_ind + 1] = ColValues[i];
                }
            }), DispatcherPriority.Background);


            // The command gets the new column index, the copied values and the row count.
            CtrlZX.CtrlZXObj.VidTBComAdd(CommandType.TB, new CommandTBAddCopyColAt(_ind + 1, ColValues, MainWindow.Instance.CRC.Count));

            e.Handled = true;
        }

        /// <summary>
        /// Inserts an empty frame after the clicked column. The insert is deferred to Background
        /// priority and the command is recorded immediately.
        /// </summary>
        private void ColHeader_Menu_Add_After_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem item))
                return;

            CtrlZX.BlockFrameCh = true;
            int _ind = ((ColumnManagerCell) item.TemplatedParent).ParentColumn.Index;

            Dispatcher.CurrentDispatcher.BeginInvoke((Action)(() =>
            {
                MainWindow.Instance.VM.AddFrameAtPos(_ind + 1);
            }), DispatcherPriority.Background);

            CtrlZX.CtrlZXObj.VidTBComAdd(CommandType.TB, new CommandTBAddColsAt(_ind + 1));

            e.Handled = true;
        }

        /// <summary>
        /// Same as Add_After but inserts at the clicked index, so the new frame sits before the
        /// clicked column and the clicked column moves right by one.
        /// </summary>
        private void ColHeader_Menu_Add_Before_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem item))
                return;

            CtrlZX.BlockFrameCh = true;
            int _ind = ((ColumnManagerCell) item.TemplatedParent).ParentColumn.Index;

            Dispatcher.CurrentDispatcher.BeginInvoke((Action)(() =>
            {
                MainWindow.Instance.VM.AddFrameAtPos(_ind);
            }), DispatcherPriority.Background);

            CtrlZX.CtrlZXObj.VidTBComAdd(CommandType.TB, new CommandTBAddColsAt(_ind));

            e.Handled = true;
        }

        /// <summary>
        /// Deletes the clicked frame. Before deleting, it saves the column's values, one per row,
        /// and records them in the command.
        /// </summary>
        private void ColHeader_Menu_DeleteFr_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem item))
                return;
            // The last frame is never deleted, so there is nothing to record.
            if (MainWindow.Instance.CRC.innerDic.Count <= 1)
                return;

            CtrlZX.BlockFrameCh = true;
            int _ind = ((ColumnManagerCell) item.TemplatedParent).ParentColumn.Index;

            List<Tuple<byte, byte, byte>> ColValues = new List<Tuple<byte, byte, byte>>();
            int _icount = MainWindow.Instance.CRC.Count;

            for (int i = 0; i < _icount; i++)
            {
                ColValues.Add(MainWindow.Instance.CRC[i][_ind]);
            }

            CtrlZX.CtrlZXObj.VidTBComAdd(CommandType.TB, new CommandTBDeleteColsAt(_ind, ColValues, _icount));

            // Deletion is deferred, but the values were read above while the column was still in
            // place.
            Dispatcher.CurrentDispatcher.BeginInvoke((Action)(() =>
            {
                MainWindow.Instance.VM.DeleteFrameAtPos(_ind);
            }), DispatcherPriority.Background);

            e.Handled = true;
        }

        /// <summary>
        /// Inserts a field row after the one whose selector opened the menu. The view model comes
        /// from the menu's Tag, set in RowHeader_Click. Unlike the frame handlers, the insert runs
        /// right away, not deferred.
        /// </summary>
        private void RowHeader_Menu_Add_After_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem item))
                return;

            CtrlZX.BlockFieldCh = true;
            ViewModelVideo VideoController = ((((ContextMenu)item.Parent).Tag) as ViewModelVideo);
            int _ind = ((RowSelector)((ContextMenu)item.Parent).TemplatedParent).ItemIndex;

            VideoController.AddFieldAtPos(_ind + 1);

            CtrlZX.CtrlZXObj.VidTBComAdd(CommandType.TB, new CommandTBAddRowsAt(_ind + 1));

            e.Handled = true;
        }

        /// <summary>
        /// Same as the Add_After handler but inserts at the clicked row index, pushing that row
        /// down.
        /// </summary>
        private void RowHeader_Menu_Add_Before_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem item))
                return;

            CtrlZX.BlockFieldCh = true;
            ViewModelVideo VideoController = ((((ContextMenu)item.Parent).Tag) as ViewModelVideo);
            int _ind = ((RowSelector)((ContextMenu)item.Parent).TemplatedParent).ItemIndex;

            VideoController.AddFieldAtPos(_ind);

            CtrlZX.CtrlZXObj.VidTBComAdd(CommandType.TB, new CommandTBAddRowsAt(_ind));

            e.Handled = true;
        }

        /// <summary>
        /// Deletes the clicked field row at once, after recording a command with the row's values
        /// across every frame.
        /// </summary>
        private void RowHeader_Menu_DeleteFi_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem item))
                return;
            // The last row is never deleted, so there is nothing to record.
            if (MainWindow.Instance.CRC.Count <= 1)
                return;

            CtrlZX.BlockFieldCh = true;
            ViewModelVideo VideoController = ((((ContextMenu)item.Parent).Tag) as ViewModelVideo);
            int _ind = ((RowSelector)((ContextMenu)item.Parent).TemplatedParent).ItemIndex;

            Tuple<byte, byte, byte> _t = new Tuple<byte, byte, byte>(0, 0, 0);

            List<Tuple<byte, byte, byte>> _backupV = null;

            int _icount = MainWindow.Instance.CRC.innerDic.Count;
            // The backup list is built only when this Any test passes; otherwise null goes to the
            // command in place of row values.
            if (MainWindow.Instance.CRC[_ind].ItemArray.Any(o => o != _t))
            {
                _backupV = new List<Tuple<byte, byte, byte>>();
                for (int i = 0; i < _icount; i++)
                {
                    _backupV.Add(MainWindow.Instance.CRC[_ind][i]);
                }
            }

            CtrlZX.CtrlZXObj.VidTBComAdd(CommandType.TB, new CommandTBDeleteRowsAt(_ind, _backupV, _icount));

            VideoController.DeleteFieldAtPos(_ind);

            e.Handled = true;
        }

        /// <summary>
        /// Same menu-opening code as ColHeaderClickFr, but marks the event handled even when the
        /// sender is not a Button.
        /// </summary>
        private void RowHeader_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                button.ContextMenu.Tag = MainWindow.Instance.VM;

                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.Placement = PlacementMode.Bottom;
                button.ContextMenu.IsOpen = true;

            }
            e.Handled = true;
        }

        /// <summary>
        /// Copies the bounding rectangle of all selected ranges into VM.CopyArray as a list of
        /// rows. With disjoint ranges the whole box between them is copied. Example: rows 1-2 cols
        /// 3-4 plus row 5 col 0 give a 5x5 block.
        /// </summary>
        private void Menu_Copy_Click(object sender, RoutedEventArgs e)
        {
            var x = (sender as MenuItem)?.Parent as ContextMenu;

            if (x?.PlacementTarget is Border b)
            {
                DataGridControl control = GetVisualParent<DataGridControl>(b);

                IList<SelectionCellRange> _selected = control.SelectedCellRanges;

                if (_selected.Count == 0)
                    return;

                int _firstColInd = _selected.Min(o => o.ColumnRange.StartIndex);
                int _firstRowInd = _selected.Min(o => o.ItemRange.StartIndex);
                int _lastColInd = _selected.Max(o => o.ColumnRange.EndIndex);
                int _lastRowInd = _selected.Max(o => o.ItemRange.EndIndex);

                int _width = _lastColInd - _firstColInd + 1;
                int _height = _lastRowInd - _firstRowInd + 1;

                // CopyArray is replaced, not appended to, so each copy discards the previous
                // clipboard content.
                MainWindow.Instance.VM.CopyArray = new ObservableCollection<ObservableCollection<Tuple<byte, byte, byte>>>();

                for (int tmrow = 0; tmrow < _height; tmrow++)
                {
                    ObservableCollection<Tuple<byte, byte, byte>> Col =
                        new ObservableCollection<Tuple<byte, byte, byte>>();

                    for (int tmcol = 0; tmcol < _width; tmcol++)
                    {
                        Tuple<byte, byte, byte> x1 = MainWindow.Instance.CRC[_firstRowInd + tmrow][_firstColInd + tmcol];

                        // A new tuple is built for each cell, so later edits to CRC do not change
                        // the copied values.
                        Col.Add(new Tuple<byte, byte, byte>(x1.Item1, x1.Item2, x1.Item3));
                    }

                    MainWindow.Instance.VM.CopyArray.Add(Col);
                }
            }
        }

        /// <summary>
        /// Pastes CopyArray at the top-left of the selection's bounding box. Prior cell values and
        /// pasted values are saved in matching arrays and passed to a CommandTBFillWith.
        /// </summary>
        private void Menu_Paste_Click(object sender, RoutedEventArgs e)
        {
            var x = (sender as MenuItem)?.Parent as ContextMenu;

            if (x?.PlacementTarget is Border b)
            {
                DataGridControl control = GetVisualParent<DataGridControl>(b);

                IList<SelectionCellRange> _selected = control.SelectedCellRanges;

                if (_selected.Count == 0)
                    return;

                if (MainWindow.Instance.VM.CopyArray.Count > 0)
                {
                    // Width is taken from the first copied row; every row written by
                    // Menu_Copy_Click has the same length.
                    int _width = MainWindow.Instance.VM.CopyArray[0].Count;
                    int _height = MainWindow.Instance.VM.CopyArray.Count;

                    int _firstColInd = _selected.Min(o => o.ColumnRange.StartIndex);
                    int _firstRowInd = _selected.Min(o => o.ItemRange.StartIndex);
                    int _lastColInd = _selected.Max(o => o.ColumnRange.EndIndex);
                    int _lastRowInd = _selected.Max(o => o.ItemRange.EndIndex);

                    int _areaWidth = _lastColInd - _firstColInd + 1;
                    int _areaHeight = _lastRowInd - _firstRowInd + 1;

                    int _actualWidth = 0;
                    int _actualHeight = 0;

                    // A multi-cell selection clips the paste to the selected area. A single cell
                    // pastes the full clipboard, clipped only at the grid's right and bottom
                    // edges. Example: 10 frames, 4-wide clipboard, single cell at column 8 gives
                    // width min(2, 4) = 2.
                    if (_firstColInd != _lastColInd || _firstRowInd != _lastRowInd)
                    {
                        _actualWidth = Math.Min(_areaWidth, _width);
                        _actualHeight = Math.Min(_areaHeight, _height);
                    }
                    else
                    {
                        _actualWidth = Math.Min(MainWindow.Instance.CRC.innerDic.Count - _firstColInd, _width);
                        _actualHeight = Math.Min(MainWindow.Instance.CRC.Count - _firstRowInd, _height);
                    }

                    Tuple<byte, byte, byte>[,] backUpV = new Tuple<byte, byte, byte>[_actualHeight, _actualWidth];
                    Tuple<byte, byte, byte>[,] forwardV = new Tuple<byte, byte, byte>[_actualHeight, _actualWidth];


                    for (int i = 0; i < _actualHeight; i++)
                    {
                        for (int j = 0; j < _actualWidth; j++)
                        {
                            backUpV[i, j] = MainWindow.Instance.CRC[_firstRowInd + i][_firstColInd + j];
                            forwardV[i, j] = MainWindow.Instance.VM.CopyArray[i][j];
                            MainWindow.Instance.CRC[_firstRowInd + i][_firstColInd + j] =
                                MainWindow.Instance.VM.CopyArray[i][j];
                        }
                    }


                    // The extents passed are width - 1 and height - 1, the same inclusive spans
                    // Menu_Clear_Click passes. This command goes through
                    // MainWindow.Instance.CtrlZXController, not CtrlZX.CtrlZXObj.
                    MainWindow.Instance.CtrlZXController.VidTBComAdd(CommandType.TB,
                        new CommandTBFillWith(backUpV, forwardV, _firstRowInd, _firstColInd, _actualWidth - 1,
                            _actualHeight - 1));
                }
            }
        }

        /// <summary>
        /// Sets every cell in the bounding rectangle of the selection to (0,0,0). Old values and
        /// zero values are saved in matching arrays, and one CommandTBFillWith is recorded after
        /// the cells are cleared.
        /// </summary>
        private void Menu_Clear_Click(object sender, RoutedEventArgs e)
        {
            var x = (sender as MenuItem)?.Parent as ContextMenu;

            if (x?.PlacementTarget is Border b)
            {
                DataGridControl control = GetVisualParent<DataGridControl>(b);


                IList<SelectionCellRange> _selected = control.SelectedCellRanges;

                if (_selected.Count > 0)
                {

                    int _firstRowInd = _selected.Min(o => o.ItemRange.StartIndex);
                    int _firstColInd = _selected.Min(o => o.ColumnRange.StartIndex);
                    int _lastRowInd = _selected.Max(o => o.ItemRange.EndIndex);
                    int _lastColInd = _selected.Max(o => o.ColumnRange.EndIndex);

                    // Both arrays are sized rows by columns of the inclusive bounding box, indexed
                    // from its top-left corner.
                    Tuple<byte, byte, byte>[,] backUpV = new Tuple<byte, byte, byte>[_lastRowInd - _firstRowInd + 1, _lastColInd - _firstColInd + 1];
                    Tuple<byte, byte, byte>[,] forwardV = new Tuple<byte, byte, byte>[_lastRowInd - _firstRowInd + 1, _lastColInd - _firstColInd + 1];

                    for (int i = 0; i <= _lastRowInd - _firstRowInd; i++)
                    {
                        for (int j = 0; j <= _lastColInd - _firstColInd; j++)
                        {
                            backUpV[i, j] = MainWindow.Instance.CRC[i + _firstRowInd][j + _firstColInd];
                            forwardV[i, j] = new Tuple<byte, byte, byte>(0, 0, 0);
                        }
                    }


                    // This loop runs columns outer and rows inner, opposite to the backup loop,
                    // but covers the same cells.
                    for (int i = _firstColInd; i <= _lastColInd; i++)
                    {
                        for (int j = _firstRowInd; j <= _lastRowInd; j++)
                        {
                            MainWindow.Instance.CRC[j][i] = new Tuple<byte, byte, byte>(0, 0, 0);
                        }
                    }
                    MainWindow.Instance.CtrlZXController.VidTBComAdd(CommandType.TB, new CommandTBFillWith(backUpV, forwardV, _firstRowInd, _firstColInd, _lastColInd - _firstColInd, _lastRowInd - _firstRowInd));
                }
            }
        }
    }
}
