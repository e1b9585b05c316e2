using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace LEDController
{
    /// <summary>
    /// Preview of the current frame: one element per table row on a CanvasAutoSized. Each
    /// element's Content is the row's value at VM.CurCellNom; it is refreshed here when the frame
    /// or a row changes, and the elements are rebuilt when rows come or go.
    /// </summary>
    public partial class EmulWND : Window
    {
        /// <summary>
        /// Ellipse size in px for each grey value 0..255 (grey mode).
        /// </summary>
        public static double[] RadEmArray = Enumerable.Range(0, 256).Select(v => 4.0 + 36.0 * v / 255.0).ToArray();

        private const int PerLine = 10;
        private const double Step = 50;
        private const double Start = 5;
        private static readonly Tuple<byte, byte, byte> Black = new Tuple<byte, byte, byte>(0, 0, 0);

        // MainWindow replaces the table through TableGrid.ItemsSource and the VM through DataContext.
        private static readonly DependencyPropertyDescriptor ItemsSourceDescriptor =
            DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty, typeof(ItemsControl));

        private ViewModelVideo vm;
        private CRCTable crc;
        private readonly List<CRCRow> rows = new List<CRCRow>();
        private bool attachQueued;
        private bool closed;

        public EmulWND()
        {
            InitializeComponent();
            Attach();
            MainWindow.Instance.DataContextChanged += MainWindow_DataContextChanged;
            ItemsSourceDescriptor.AddValueChanged(MainWindow.Instance.TableGrid, TableGrid_ItemsSourceChanged);
            Closed += EmulWND_Closed;
        }

        private void EmulWND_Closed(object sender, EventArgs e)
        {
            closed = true;
            MainWindow.Instance.DataContextChanged -= MainWindow_DataContextChanged;
            ItemsSourceDescriptor.RemoveValueChanged(MainWindow.Instance.TableGrid, TableGrid_ItemsSourceChanged);
            Detach();
            // Removing the elements takes them out of CanvasAutoSized's static selection.
            EmulCanvas.Children.Clear();
        }

        private void MainWindow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            QueueAttach();
        }

        private void TableGrid_ItemsSourceChanged(object sender, EventArgs e)
        {
            QueueAttach();
        }

        /// <summary>
        /// Waits until MainWindow has set both its new VM and table.
        /// </summary>
        private void QueueAttach()
        {
            if (attachQueued)
                return;
            attachQueued = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                attachQueued = false;
                if (!closed)
                    Attach();
            }));
        }

        private void Attach()
        {
            Detach();
            vm = MainWindow.Instance.VM;
            crc = MainWindow.Instance.CRC;
            DataContext = vm;
            vm.PropertyChanged += VM_PropertyChanged;
            crc.CollectionChanged += CRC_CollectionChanged;
            Rebuild();
        }

        private void Detach()
        {
            if (vm != null)
                vm.PropertyChanged -= VM_PropertyChanged;
            if (crc != null)
                crc.CollectionChanged -= CRC_CollectionChanged;
            foreach (CRCRow row in rows)
                row.CollectionChanged -= Row_CollectionChanged;
            rows.Clear();
            vm = null;
            crc = null;
        }

        /// <summary>
        /// Makes one element per row; existing elements keep their places, new ones go to the
        /// next place of the initial grid.
        /// </summary>
        private void Rebuild()
        {
            foreach (CRCRow row in rows)
                row.CollectionChanged -= Row_CollectionChanged;
            rows.Clear();
            rows.AddRange(crc);
            foreach (CRCRow row in rows)
                row.CollectionChanged += Row_CollectionChanged;

            while (EmulCanvas.Children.Count > crc.Count)
                EmulCanvas.Children.RemoveAt(EmulCanvas.Children.Count - 1);
            for (int r = EmulCanvas.Children.Count; r < crc.Count; r++)
            {
                var element = new ContentControl
                {
                    Style = (Style)FindResource("EmulItemStyle"),
                    Tag = r,
                    Content = ValueOf(r)
                };
                Canvas.SetLeft(element, Start + (r % PerLine) * Step);
                Canvas.SetTop(element, Start + (r / PerLine) * Step);
                EmulCanvas.Children.Add(element);
            }
            RefreshAll();
        }

        /// <summary>
        /// The row's value at the current frame (CurCellNom is 1-based).
        /// </summary>
        private Tuple<byte, byte, byte> ValueOf(int r)
        {
            CRCRow row = crc[r];
            if (row.Count == 0)
                return Black;
            int c = Math.Max(0, Math.Min(vm.CurCellNom - 1, row.Count - 1));
            return row[c] ?? Black;
        }

        private void Refresh(int r)
        {
            if (r >= 0 && r < EmulCanvas.Children.Count && r < crc.Count)
                ((ContentControl)EmulCanvas.Children[r]).Content = ValueOf(r);
        }

        private void RefreshAll()
        {
            for (int r = 0; r < EmulCanvas.Children.Count; r++)
                Refresh(r);
        }

        private void VM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurCellNom")
                RefreshAll();
        }

        private void CRC_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Rebuild();
        }

        private void Row_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (crc != null)
                Refresh(crc.IndexOf((CRCRow)sender));
        }

        /// <summary>
        /// Reached only by clicks beside the elements (their thumbs handle the others).
        /// </summary>
        private void Background_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CanvasAutoSized.SetNoElementIsSelected();
        }

        /// <summary>
        /// Ctrl+click adds an element to the selection or takes it out.
        /// </summary>
        private void Background_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
                return;
            ContentControl element = ElementOf(e.OriginalSource as DependencyObject);
            if (element == null)
                return;
            CanvasAutoSized.SetElementIsSelected(element, !CanvasAutoSized.GetElementIsSelected(element));
            e.Handled = true;
        }

        private ContentControl ElementOf(DependencyObject source)
        {
            ContentControl cc = source as ContentControl ?? source?.FindParent<ContentControl>();
            while (cc != null && VisualTreeHelper.GetParent(cc) != EmulCanvas)
                cc = cc.FindParent<ContentControl>();
            return cc;
        }
    }
}
