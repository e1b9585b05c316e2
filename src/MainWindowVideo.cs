/*
 * Plays the video and lets the user draw fields over it whose colours become a new table.
 * OpenVideoFile and ShowFrameAt use the native MFD3D reader and show its Direct3D 9 surface
 * through d3dImage. Each field is a ContentControl on EditCanvas, and VM.Tags holds its FieldTag
 * at the same index. Because of that, adding and removing work on both collections in step, and
 * selection is copied between the canvas and FldList by index. The mouse handlers drag a band that
 * either draws a field or selects fields. VideoData_Click reads every field in every frame on a
 * worker thread and replaces the table.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Win32;

namespace LEDController
{
    public partial class MainWindow
    {
        /// <summary>
        /// One D3DImage is reused for every frame; each new surface becomes its back buffer.
        /// </summary>
        private readonly D3DImage d3dImage = new D3DImage();
        /// <summary>
        /// Maps each selected field to its SizeAdorner, so the adorner can be removed when the
        /// field is deselected.
        /// </summary>
        private readonly Dictionary<ContentControl, SizeAdorner> adorners = new Dictionary<ContentControl, SizeAdorner>();
        /// <summary>
        /// Holds the canvas point where the mouse was pressed, and is non-null only while a band
        /// drag is in progress.
        /// </summary>
        private Point? bandStart;
        /// <summary>
        /// Set while code changes one selection, so that the handler of the other selection does
        /// not copy it back.
        /// </summary>
        private bool syncingSelection;

        #region Video

        private void OpenVideo_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Filter = "Видео|*.*" };
            if (dlg.ShowDialog(this) == true)
                OpenVideoFile(dlg.FileName);
        }

        private void OpenVideoFile(string path)
        {
            var info = new VIDINFO();
            try
            {
                // A negative return from the reader means the file could not be opened.
                if (MFD3D.MF3DOpenFile(path, ref info) < 0)
                {
                    MessageBox.Show(this, "Не удалось открыть видео.", App.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Ошибка открытия видео", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // The file is set before ShowFrameAt, because ShowFrameAt writes
            // VM.VidFile.CurPosition.
            VM.SetFile(info, path);
            VideoImage.Source = d3dImage;
            // Setting the slider to 0 fires ValueChanged only if the value changes, so the next
            // line still shows frame 0 when the slider was already there.
            PosSlider.Value = 0;
            ShowFrameAt(0);
        }

        private void PosSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Slider moves are ignored when no view model exists yet or no file is open.
            if (VM != null && VM.isFileOpen)
                ShowFrameAt((ulong)e.NewValue);
        }

        /// <summary>
        /// Seeks the video and shows that frame; a reader that gives no surface shows no picture.
        /// </summary>
        private void ShowFrameAt(ulong position)
        {
            ulong actual = 0;
            // The requested position is passed by reference, and the position the reader actually
            // reached comes back in actual.
            if (MFD3D.MF3DGetFrameAtPosition(ref position, ref actual, out IntPtr surface) < 0)
                return;
            VM.VidFile.CurPosition = actual;
            // The position is updated even when no surface comes back; the old picture simply
            // stays.
            if (surface == IntPtr.Zero)
                return;
            // D3DImage requires Lock, then SetBackBuffer, then a dirty rect, then Unlock. The rect
            // covers the whole surface, so the entire frame is redrawn.
            d3dImage.Lock();
            d3dImage.SetBackBuffer(D3DResourceType.IDirect3DSurface9, surface);
            d3dImage.AddDirtyRect(new Int32Rect(0, 0, d3dImage.PixelWidth, d3dImage.PixelHeight));
            d3dImage.Unlock();
        }

        /// <summary>
        /// Takes the fields' colours from the whole video into a new table: one row per field,
        /// one column per frame, timings from the rate.
        /// </summary>
        private async void VideoData_Click(object sender, RoutedEventArgs e)
        {
            // Fields are taken in canvas child order, which is also the order of VM.Tags and of
            // the table rows.
            var fields = EditCanvas.Children.OfType<ContentControl>().Select(ToFieldInfo).ToArray();
            if (fields.Length == 0)
            {
                MessageBox.Show(this, "Нарисуйте поля на видео.", App.Name, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (new WinVideoSel { Owner = this, DataContext = VM }.ShowDialog() != true)
                return;

            VideoFile file = VM.VidFile;
            // A positive GetVideoWithFPS replaces the file's rate with that value over 1;
            // otherwise the file's own fraction is used.
            var rate = VM.GetVideoWithFPS > 0 ? new NomDenom((uint)VM.GetVideoWithFPS, 1) : file.FPS;
            double fps = (double)rate.nom / rate.denom;
            // Whole frames in Duration (100 ns units), counted in integers so none is lost to rounding.
            int frames = Math.Max(1, (int)(file.Duration * rate.nom / (rate.denom * 10000000UL)));
            // Three bytes are reserved for each field in each frame, in gray mode too.
            var data = new byte[frames * fields.Length * 3];
            bool gray = VM.Mode_0_RGB_1_Gray;

            // Show is not modal, so the method carries on to the await while the dialog stays
            // open.
            var wait = new DialogWaiting { Owner = this, CanCancel = true };
            wait.label_TOP.Text = "Получение данных из видео...";
            wait.progressBarMaximum = 100;
            wait.Show();
            // Nothing else may touch the video until the work ends.
            IsEnabled = false;
            // The progress callback runs off the UI thread, so it posts to the Dispatcher. The
            // cancel callback reads wait.IsCancelled from the worker thread.
            var negotiator = new WorkProgressInteropNegotiator(
                (percentage, message) => Dispatcher.BeginInvoke(new Action(() => wait.progressBarValue = percentage)),
                () => wait.IsCancelled);
            int result;
            try
            {
                // The native call runs on a worker thread and fills data.
                result = await Task.Run(() => MFD3D.MF3DGetDataFromVideo(negotiator, fields, data, fields.Length, frames, VM.GetVideoWithFPS, gray));
            }
            catch (Exception ex)
            {
                result = -1;
                MessageBox.Show(this, ex.Message, "Ошибка чтения видео", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // This keeps the negotiator and its delegates reachable until the native call has
            // returned.
            GC.KeepAlive(negotiator);
            IsEnabled = true;
            wait.Close();
            // Any nonzero result, including -1 from an exception, leaves the current table and
            // settings unchanged.
            if (result != 0)
                return;

            var table = new CRCTable(fields.Length, frames, new Tuple<byte, byte, byte>(0, 0, 0));
            for (int c = 0; c < frames; c++)
                for (int r = 0; r < fields.Length; r++)
                {
                    // Data is ordered frame-major. For example, with 4 fields, frame 2 field 1
                    // starts at (2 × 4 + 1) × 3 = 27.
                    int at = (c * fields.Length + r) * 3;
                    table[r][c] = new Tuple<byte, byte, byte>(data[at], data[at + 1], data[at + 2]);
                }
            // Every frame gets the same timing, derived from the rate actually used.
            byte timing = Helper.TimingFromFPS(fps);
            // Backing fields are written directly, and the change notices are raised only after
            // SetTable, so bindings see the counts and the table together.
            VM._TimingsCommon = timing;
            VM.Timings = new ObservableCollection<byte>(Enumerable.Repeat(timing, frames));
            VM._FrameCount = frames;
            // For example, with a ChannelsPerColor of 3, five fields give 15 channels.
            VM._ChanCount = fields.Length * VM.ChannelsPerColor;
            SetTable(table);
            VM.OnPropertyChanged("FrameCount");
            VM.OnPropertyChanged("ChanCount");
            VM.OnPropertyChanged("TimingsCommon");
            VM.OnPropertyChanged("ValGcStr");
            VM.ReadyToLoad = true;
        }

        #endregion

        #region Fields

        private static fieldINFO ToFieldInfo(ContentControl field)
        {
            // Negative positions or sizes are raised to 0 before the cast to unsigned.
            return new fieldINFO
            {
                X = (uint)Math.Max(0, Canvas.GetLeft(field)),
                Y = (uint)Math.Max(0, Canvas.GetTop(field)),
                Width = (uint)Math.Max(0, field.Width),
                Height = (uint)Math.Max(0, field.Height)
            };
        }

        private ContentControl AddFieldControl(double x, double y, double width, double height)
        {
            // The minimum size of 2 matches the smallest band that DRAW mode turns into a field.
            var field = new ContentControl
            {
                Style = (Style)FindResource("FieldItemStyle"),
                DataContext = VM,
                Width = width,
                Height = height,
                MinWidth = 2,
                MinHeight = 2
            };
            Canvas.SetLeft(field, x);
            Canvas.SetTop(field, y);
            EditCanvas.Children.Add(field);
            return field;
        }

        /// <summary>
        /// A new field takes the channels after the last tag's.
        /// </summary>
        private void AddField(double x, double y, double width, double height)
        {
            AddFieldControl(x, y, width, height);
            // The new tag is passed the last channel number of the current last tag, or 0 when
            // there are no tags.
            int last = VM.Tags.Count > 0 ? VM.Tags.Last().ChNoms.Last() : 0;
            VM.Tags.Add(new FieldTag(last, VM.Mode_0_RGB_1_Gray));
        }

        private void RenumberTags()
        {
            // After a removal, tag i starts again at i × ChannelsPerColor, so the channel numbers
            // stay contiguous.
            for (int i = 0; i < VM.Tags.Count; i++)
                VM.Tags[i] = new FieldTag(i * VM.ChannelsPerColor, VM.Mode_0_RGB_1_Gray);
        }

        public void DelBtn_Click(object sender, RoutedEventArgs e)
        {
            var selected = CanvasWithSelection.GetAllElementIsSelected().OfType<ContentControl>().ToList();
            // Indexes go in descending order so that each removal leaves the indexes still to
            // remove unshifted, in both Children and Tags.
            var indexes = selected.Select(c => EditCanvas.Children.IndexOf(c)).Where(i => i >= 0).OrderByDescending(i => i).ToList();
            // This keeps FldList's handler quiet while its items are being removed.
            syncingSelection = true;
            CanvasWithSelection.SetNoElementIsSelected();
            foreach (int i in indexes)
            {
                EditCanvas.Children.RemoveAt(i);
                VM.Tags.RemoveAt(i);
            }
            RenumberTags();
            syncingSelection = false;
        }

        public void CtrlVBtn_Click(object sender, RoutedEventArgs e)
        {
            VM.CopyList = new ObservableCollection<fieldINFO>(
                CanvasWithSelection.GetAllElementIsSelected().OfType<ContentControl>().Select(ToFieldInfo));
            CanvasWithSelection.SetNoElementIsSelected();
            // The copies are shifted 10 px, kept inside the picture, and become the selection.
            foreach (fieldINFO f in VM.CopyList)
            {
                // For example, a field at X 630 that is 20 wide in a 640-wide video moves to
                // min(640, 620) = 620.
                double x = Math.Max(0, Math.Min(f.X + 10, VM.VidFile.Width - f.Width));
                double y = Math.Max(0, Math.Min(f.Y + 10, VM.VidFile.Height - f.Height));
                AddField(x, y, f.Width, f.Height);
                // The field just added is the last child, so it is the one selected here.
                CanvasWithSelection.SetElementIsSelected(EditCanvas.Children[EditCanvas.Children.Count - 1], true);
            }
            SyncListSelection();
        }

        private void FldList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (syncingSelection)
                return;
            syncingSelection = true;
            CanvasWithSelection.SetNoElementIsSelected();
            foreach (object tag in FldList.SelectedItems)
            {
                // A tag's index in Tags is also the index of its field among the canvas children.
                int i = VM.Tags.IndexOf((FieldTag)tag);
                if (i >= 0 && i < EditCanvas.Children.Count)
                    CanvasWithSelection.SetElementIsSelected(EditCanvas.Children[i], true);
            }
            syncingSelection = false;
        }

        private void SyncListSelection()
        {
            syncingSelection = true;
            FldList.SelectedItems.Clear();
            foreach (var field in CanvasWithSelection.GetAllElementIsSelected().OfType<UIElement>())
            {
                int i = EditCanvas.Children.IndexOf(field);
                if (i >= 0 && i < VM.Tags.Count)
                    FldList.SelectedItems.Add(VM.Tags[i]);
            }
            syncingSelection = false;
        }

        /// <summary>
        /// Selected fields carry the resize chrome.
        /// </summary>
        private void UpdateAdorners()
        {
            var selected = CanvasWithSelection.GetAllElementIsSelected().OfType<ContentControl>().ToList();
            // The keys are copied with ToList first, because the dictionary is changed inside the
            // loop.
            foreach (var pair in adorners.Where(p => !selected.Contains(p.Key)).ToList())
            {
                AdornerLayer.GetAdornerLayer(pair.Key)?.Remove(pair.Value);
                adorners.Remove(pair.Key);
            }
            foreach (var field in selected.Where(f => !adorners.ContainsKey(f)))
            {
                var layer = AdornerLayer.GetAdornerLayer(field);
                // A field that has no adorner layer yet is not recorded, so the next call tries it
                // again.
                if (layer == null)
                    continue;
                adorners[field] = new SizeAdorner(field);
                layer.Add(adorners[field]);
            }
        }

        private void EditCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A click on a field is handled by the field itself.
            if (CanvasWithSelection.EditMode == VideoEditingMode.NONE || CanvasWithSelection.MouseOverObjectCount > 0)
                return;
            // In EDIT mode, a press on empty canvas clears the selection before the band starts.
            // DRAW mode keeps the selection.
            if (CanvasWithSelection.EditMode == VideoEditingMode.EDIT)
            {
                CanvasWithSelection.SetNoElementIsSelected();
                SyncListSelection();
            }
            bandStart = e.GetPosition(EditCanvas);
            UpdateBand(bandStart.Value);
            BandRect.Visibility = Visibility.Visible;
            // Capturing the mouse lets MouseUp arrive even when the button is released outside the
            // canvas.
            EditCanvas.CaptureMouse();
            e.Handled = true;
        }

        private void EditCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (bandStart != null)
                UpdateBand(e.GetPosition(EditCanvas));
        }

        private void UpdateBand(Point p)
        {
            // The moving corner is clamped to the canvas, so the band never extends past it.
            p = new Point(Math.Max(0, Math.Min(p.X, EditCanvas.ActualWidth)), Math.Max(0, Math.Min(p.Y, EditCanvas.ActualHeight)));
            Canvas.SetLeft(BandRect, Math.Min(p.X, bandStart.Value.X));
            Canvas.SetTop(BandRect, Math.Min(p.Y, bandStart.Value.Y));
            BandRect.Width = Math.Abs(p.X - bandStart.Value.X);
            BandRect.Height = Math.Abs(p.Y - bandStart.Value.Y);
        }

        /// <summary>
        /// DRAW mode makes a field of the band; EDIT mode selects the fields it overlaps.
        /// </summary>
        private void EditCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (bandStart == null)
                return;
            EditCanvas.ReleaseMouseCapture();
            bandStart = null;
            BandRect.Visibility = Visibility.Collapsed;
            int left = (int)Canvas.GetLeft(BandRect), top = (int)Canvas.GetTop(BandRect);
            int right = left + (int)BandRect.Width, bottom = top + (int)BandRect.Height;

            if (CanvasWithSelection.EditMode == VideoEditingMode.DRAW)
            {
                // A band under 2 px in either direction, such as a plain click, makes no field.
                if (right - left >= 2 && bottom - top >= 2)
                    AddField(left, top, right - left, bottom - top);
                return;
            }
            foreach (var field in EditCanvas.Children.OfType<ContentControl>())
            {
                int fl = (int)Canvas.GetLeft(field), ft = (int)Canvas.GetTop(field);
                // Fields the band overlaps are added to the selection, with the band's and the
                // field's edges passed in pairs by side.
                if (CanvasWithSelection.CheckRectOverlap(left, fl, right, fl + (int)field.Width, top, ft, bottom, ft + (int)field.Height))
                    CanvasWithSelection.SetElementIsSelected(field, true);
            }
            SyncListSelection();
        }

        #endregion
    }
}
