using System;
using System.Windows;

namespace LEDController
{
    /// <summary>
    /// Asks how many frames per second to take from the open video (VM.GetVideoWithFPS, 0 = the
    /// video's own rate). OK gives DialogResult true; Cancel restores the old value.
    /// </summary>
    public partial class WinVideoSel : Window
    {
        private ViewModelVideo vm;
        private int oldFps;

        public WinVideoSel()
        {
            InitializeComponent();
            DataContextChanged += (s, e) => TakeVM();
            if (MainWindow.Instance != null)
                DataContext = MainWindow.Instance.VM;
        }

        private void TakeVM()
        {
            vm = DataContext as ViewModelVideo;
            if (vm == null)
                return;
            oldFps = vm.GetVideoWithFPS;
            NomDenom fps = vm.VidFile.FPS;
            FpsText.Text = fps.denom != 0 ? string.Format("{0:0.###}", (double)fps.nom / fps.denom) : "";
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        protected override void OnClosed(EventArgs e)
        {
            if (DialogResult != true && vm != null)
                vm.GetVideoWithFPS = oldFps;
            base.OnClosed(e);
        }
    }
}
