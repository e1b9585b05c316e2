using System;
using System.ComponentModel;
using System.Windows;

namespace LEDController
{
    /// <summary>
    /// Progress window of a long work. Callers set label_TOP.Text, progressBarMaximum and
    /// progressBarValue from the UI thread and close it when the work ends. With CanCancel the
    /// user may ask to stop (button or closing the window): IsCancelled becomes true and the
    /// window stays until the caller closes it; without CanCancel the user cannot close it.
    /// </summary>
    public partial class DialogWaiting : Window
    {
        private bool canCancel;
        private volatile bool isCancelled;
        private bool closeRequested;

        public DialogWaiting()
        {
            InitializeComponent();
        }

        public double progressBarMaximum
        {
            get { return progressBar.Maximum; }
            set { progressBar.Maximum = value; }
        }

        public double progressBarValue
        {
            get { return progressBar.Value; }
            set { progressBar.Value = value; }
        }

        public bool CanCancel
        {
            get { return canCancel; }
            set
            {
                canCancel = value;
                CancelBtn.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Plain flag, safe to poll from a worker thread.
        /// </summary>
        public bool IsCancelled
        {
            get { return isCancelled; }
            private set { isCancelled = value; }
        }

        /// <summary>
        /// Closes the window; later calls do nothing.
        /// </summary>
        public new void Close()
        {
            if (closeRequested)
                return;
            closeRequested = true;
            base.Close();
        }

        private void Cancel()
        {
            IsCancelled = true;
            CancelBtn.IsEnabled = false;
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            Cancel();
        }

        /// <summary>
        /// A close that did not come from Close() is the user's: it only asks to cancel.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!closeRequested)
            {
                e.Cancel = true;
                if (CanCancel)
                    Cancel();
            }
            base.OnClosing(e);
        }
    }
}
