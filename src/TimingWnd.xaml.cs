using System;
using System.ComponentModel;
using System.Windows;

namespace LEDController
{
    /// <summary>
    /// Timing dialog of a frame column. OK keeps the choices; Cancel or any other close restores
    /// Val = Valt, FrameCount = 1 and IsAll = false.
    /// </summary>
    public partial class TimingWnd : Window, INotifyPropertyChanged
    {
        private int _Val;
        private int _fMax = 1;
        private int _FrameCount = 1;
        private bool _IsAll;

        public event PropertyChangedEventHandler PropertyChanged;

        public TimingWnd()
        {
            InitializeComponent();
            DataContext = this;
        }

        /// <summary>
        /// Timing before the dialog.
        /// </summary>
        public int Valt { get; set; }

        /// <summary>
        /// New timing, 0..255.
        /// </summary>
        public int Val
        {
            get { return _Val; }
            set
            {
                _Val = Math.Max(0, Math.Min(255, value));
                OnPropertyChanged("Val");
                OnPropertyChanged("ValStr");
            }
        }

        /// <summary>
        /// Duration and rate of Val, e.g. "0,03 с / 33,33 Гц".
        /// </summary>
        public string ValStr
        {
            get
            {
                byte t = (byte)Val;
                return string.Format("{0:0.00} с / {1:0.00} Гц", Helper.GetFrameDuration(t).TotalSeconds, Helper.GetFPS(t));
            }
        }

        /// <summary>
        /// Frames from this one to the end.
        /// </summary>
        public int fMax
        {
            get { return _fMax; }
            set
            {
                _fMax = Math.Max(1, value);
                OnPropertyChanged("fMax");
                if (_FrameCount > _fMax)
                    FrameCount = _fMax;
            }
        }

        /// <summary>
        /// Frames to set, 1..fMax.
        /// </summary>
        public int FrameCount
        {
            get { return _FrameCount; }
            set
            {
                _FrameCount = Math.Max(1, Math.Min(_fMax, value));
                OnPropertyChanged("FrameCount");
            }
        }

        /// <summary>
        /// Set the timing from this frame to the end.
        /// </summary>
        public bool IsAll
        {
            get { return _IsAll; }
            set
            {
                _IsAll = value;
                OnPropertyChanged("IsAll");
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Anything but OK leaves the timings as they were.
            if (DialogResult != true)
            {
                Val = Valt;
                FrameCount = 1;
                IsAll = false;
            }
            base.OnClosed(e);
        }
    }
}
