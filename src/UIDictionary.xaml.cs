/*
 * Context-menu and mouse handlers for rectangles on the edit canvas, each reaching the canvas item
 * through the sender's DataContext and returning early when the sender or the item is of another
 * type. For an unselected item, delete and copy first move the FldList selection to the matching
 * tag, then call MainWindow's DelBtn_Click or CtrlVBtn_Click. A left press either makes the item
 * the only selection and syncs FldList, or, inside a multiple selection, records in
 * CanvasWithSelection how far the group lies from each edge of the video frame.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;

namespace LEDController
{
    public partial class UIDictionary : ResourceDictionary
    {
        private void Rect_Menu_Delete_Click(object sender, RoutedEventArgs e)
        {
            MenuItem item = sender as MenuItem;
            if (item == null)
                return;

            ContentControl cc = item.DataContext as ContentControl;
            if (cc == null)
                return;

            if (!CanvasWithSelection.GetElementIsSelected(cc)) //right-clicked isn't part of selection
            {
                // The tag is picked by the item's index among the EditCanvas children, so Tags and
                // Children must stay in the same order; the scroll is queued on the dispatcher so
                // it runs after the list has laid out the new selection.
                MainWindow.Instance.FldList.Focus();
                MainWindow.Instance.FldList.SelectedItem = MainWindow.Instance.VM.Tags[MainWindow.Instance.EditCanvas.Children.IndexOf(cc)];
                MainWindow.Instance.FldList.Dispatcher.BeginInvoke(new Action(() =>
                {
                    MainWindow.Instance.FldList.UpdateLayout();
                    if (MainWindow.Instance.FldList.SelectedItem != null)
                        MainWindow.Instance.FldList.ScrollIntoView(MainWindow.Instance.FldList.SelectedItem);
                }));
            }

            // Runs in both cases, so for an already selected item the existing selection is left
            // as it is before the window's delete handler is called with a placeholder sender and
            // args.
            MainWindow.Instance.DelBtn_Click(new object(), new RoutedEventArgs());
        }

        private void Rect_Menu_Copy_Click(object sender, RoutedEventArgs e)
        {
            MenuItem item = sender as MenuItem;
            if (item == null)
                return;

            ContentControl cc = item.DataContext as ContentControl;
            if (cc == null)
                return;

            if (!CanvasWithSelection.GetElementIsSelected(cc)) //right-clicked isn't part of selection
            {
                MainWindow.Instance.FldList.Focus();
                MainWindow.Instance.FldList.SelectedItem = MainWindow.Instance.VM.Tags[MainWindow.Instance.EditCanvas.Children.IndexOf(cc)];
                MainWindow.Instance.FldList.Dispatcher.BeginInvoke(new Action(() =>
                {
                    MainWindow.Instance.FldList.UpdateLayout();
                    if (MainWindow.Instance.FldList.SelectedItem != null)
                        MainWindow.Instance.FldList.ScrollIntoView(MainWindow.Instance.FldList.SelectedItem);
                }));
            }

            // Same flow as delete, ending in CtrlVBtn_Click instead.
            MainWindow.Instance.CtrlVBtn_Click(new object(), new RoutedEventArgs());
        }

        private void RectMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Rectangle rect = sender as Rectangle;
            if (rect == null)
                return;

            ContentControl cc = rect.DataContext as ContentControl;
            if (cc == null)
                return;

            if (!CanvasWithSelection.GetElementIsSelected(cc)) //left-clicked isn't part of selection
            {
                // Replaces any previous selection with this item before the list is synced to it.
                CanvasWithSelection.SetOnlyElementIsSelected(cc);

                MainWindow.Instance.FldList.Focus();
                MainWindow.Instance.FldList.SelectedItem = MainWindow.Instance.VM.Tags[MainWindow.Instance.EditCanvas.Children.IndexOf(cc)];
                MainWindow.Instance.FldList.Dispatcher.BeginInvoke(new Action(() =>
                {
                    MainWindow.Instance.FldList.UpdateLayout();
                    if (MainWindow.Instance.FldList.SelectedItem != null)
                        MainWindow.Instance.FldList.ScrollIntoView(MainWindow.Instance.FldList.SelectedItem);
                }));
            }
            else
            {
                if (CanvasWithSelection.GetAllElementIsSelected().Count > 1) //def it's part of selection and selection is multiple
                {
                    ViewModelVideo viewModel = cc.DataContext as ViewModelVideo;

                    var group = CanvasWithSelection.GetAllElementIsSelected();

                    CanvasWithSelection.MaxLeft = Convert.ToInt32(group.Min(o => Canvas.GetLeft(o as Control)));
                    CanvasWithSelection.MaxTop = Convert.ToInt32(group.Min(o => Canvas.GetTop(o as Control)));
                    // Distance from the group's rightmost edge to the frame width; with width 640
                    // and items at left 100 width 50 and left 300 width 80, the edge is 380 and
                    // MaxRight is 260, and MaxBottom follows the same way from Top, Height and the
                    // frame height.
                    CanvasWithSelection.MaxRight = viewModel.VidFile.Width - Convert.ToInt32(group.Max(o => Canvas.GetLeft(o as Control) + (o as Control).Width));
                    CanvasWithSelection.MaxBottom = viewModel.VidFile.Height - Convert.ToInt32(group.Max(o => Canvas.GetTop(o as Control) + (o as Control).Height));

                    CanvasWithSelection.CurLeft = 0;
                    CanvasWithSelection.CurRight = 0;
                    CanvasWithSelection.CurTop = 0;
                    CanvasWithSelection.CurBottom = 0;
                }
            }
        }
    }
}
