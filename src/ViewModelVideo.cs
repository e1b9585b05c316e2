/*
 * Holds the bindable state for an editor: the channel table's size and colour mode, per-frame
 * timings with their common shift and total time, the fill and gradient tools, the opened video
 * file, and the device and loading status. Each of these raises PropertyChanged for its bindings.
 * Channel count changes go through ChanCount or the field add/delete methods into UpdateChanNom,
 * which resizes the row table held by MainWindow.Instance.CRC. Switching between RGB and gray mode
 * rebuilds the tags and converts the count. Serialization hooks recreate members that are not
 * serialized and renumber the scenario channels, while VideoFile turns 100-nanosecond values into
 * TimeSpans and text.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Xceed.Wpf.DataGrid;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Threading;
using LEDController.Properties;
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization;
using System.Windows.Media;
using System.Windows.Forms;
using static LEDController.WinVideoSel;
using System.Management;

namespace LEDController
{
    [Serializable]
    public partial class ViewModelVideo : ViewModelBase
    {
        /// <summary>
        /// Pairs one fixed device channel index with the scenario channel number it is shown as.
        /// Only ScenarioChannel raises PropertyChanged, since DeviceChannel cannot change after
        /// construction. Instances are created for indexes 0 to 7, and CH8TextInit recomputes their
        /// ScenarioChannel values.
        /// </summary>
        public class ChannelBind : INotifyPropertyChanged
        {
            int _ScenarioChannel;

            public ChannelBind(int device_channel)
            {
                this.DeviceChannel = device_channel;
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public int DeviceChannel { get; }

            public int ScenarioChannel
            {
                get
                {
                    return _ScenarioChannel;
                }
                set
                {
                    _ScenarioChannel = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ScenarioChannel"));
                }
            }
        }

        public string BckgFile;
        private bool _ModeRGBGray;

        private ObservableCollection<FieldTag> _Tags;
        private ObservableCollection<fieldINFO> _CopyList;
        /// <summary>
        /// Changes only through EMode, whose setter can refuse a value.
        /// </summary>
        private VideoEditingMode _EMode;
        private bool _isFileOpen;
        private bool _isVideoEditing;
        private bool _notBlockedPr;
        private VideoFile _vidFile;
        private ObservableCollection<string> _RowNames;
        /// <summary>
        /// Its setter caps it at 255.
        /// </summary>
        private int _GetVideoWithFPS;
        /// <summary>
        /// Colour triples are (red, green, blue), in the order the brush properties below pass them
        /// to Color.FromRgb.
        /// </summary>
        private Tuple<byte, byte, byte> _FillWith;
        private Tuple<byte, byte, byte> _GradStart;
        private Tuple<byte, byte, byte> _GradStop;
        /// <summary>
        /// Selects the gradient direction; GradBrush reads values 0 to 3.
        /// </summary>
        private int _GradLRTB03;
        private TBEditingMode _TBMode;
        public ulong _changePosTo;
        [NonSerialized]
        private bool _TableView0Gr1Dig; //not serialized

        // Timings are for each one of colors

        public ObservableCollection<Byte> Tsafe;

        /// <summary>
        /// One byte per frame. TimingsChanged has to stay attached to this collection; the Timings
        /// setter and the deserialization hook attach it.
        /// </summary>
        private ObservableCollection<byte> _Timings;
        /// <summary>
        /// Only its flips matter: each assignment re-raises the Timings and FullTimeStr
        /// notifications.
        /// </summary>
        private bool _fTimingsChanged;
        public int _FrameCount;
        // Вертикальное смещение диаграммы кадров
        public static double Vert = 0, Hor = 0;

        /// <summary>
        /// Number of channels in the table. The RGB path divides channel differences by 3 to get
        /// rows, so each row there holds three channels; in gray mode each row holds one.
        /// </summary>
        public int _ChanCount;
        private ObservableCollection<ObservableCollection<Tuple<byte, byte, byte>>> _CopyArray;
        private int _CurCellNom;
        private byte _WBmin;
        private byte _WBmax;
        private double _BrightnessMultiplier;
        /// <summary>
        /// Stored common timing. The TimingsCommon getter pulls it into the current timings' range
        /// on each read.
        /// </summary>
        public byte _TimingsCommon;

        //
        // Device literal strings and settings
        //

        [NonSerialized]
        private string _dev_status;
        [NonSerialized]
        private string _DevMLoadInfo;
        [NonSerialized]
        private bool _DevConnected;
        [NonSerialized]
        private bool _IsUpdateNeeded;
        [NonSerialized]
        private double _PatchingProgress;
        private bool _ReadyToLoad;
        private bool _ScLoading;
        private bool _DevInfoVis;
        [NonSerialized]
        private bool _LoadBtnEnable;
        /// <summary>
        /// Device number. 0 marks the master device (see DevMaster), and the value feeds the
        /// channel numbering in CH8TextInit.
        /// </summary>
        private int _DevNom;
        [NonSerialized]
        private int _DevWithScenary;
        [NonSerialized]
        private int _DevNeeded;
        [NonSerialized]
        private ObservableCollection<DevItem> _DevLBItems;
        private int _Channels_Group;
        private int _Channels_Offset;

        /// <summary>
        /// Not serialized, so both the constructor and InitMissingParams build it.
        /// </summary>
        [field: NonSerialized]
        public ObservableCollection<ChannelBind> ChannelBinds { get; private set; }
        /// <summary>
        /// Each change renumbers the eight ChannelBinds through CH8TextInit.
        /// </summary>
        public int Channels_Offset
        {
            get
            {
                return _Channels_Offset;
            }
            set
            {
                _Channels_Offset = value;
                OnPropertyChanged("Channels_Offset");
                CH8TextInit();
            }
        }
        /// <summary>
        /// Divisor in CH8TextInit. A value of 0 makes CH8TextInit leave the numbers as they are.
        /// </summary>
        public int Channels_Group
        {
            get
            {
                return _Channels_Group;
            }
            set
            {
                _Channels_Group = value;
                OnPropertyChanged("Channels_Group");
                CH8TextInit();
            }
        }

        /// <summary>
        /// The order matters: ChannelBinds must exist before Channels_Offset, Channels_Group and
        /// DevNom are set, because their setters call CH8TextInit. While Channels_Group is still 0,
        /// the offset assignment leaves the numbering alone. Setting the group to 1 then numbers
        /// the channels 1 to 8.
        /// </summary>
        public ViewModelVideo():base()
        {
            WBmax = 255;
            WBmin = 0;
            BrightnessMultiplier = 1.0;
            // Eight bindings, for device channels 0 to 7.
            ChannelBinds = new ObservableCollection<ChannelBind>(Enumerable.Range(0,8)
                .Select(x=>new ChannelBind(x)));
            Channels_Offset = 0;
            Channels_Group = 1;
            Tags = new ObservableCollection<FieldTag>();
            // Assigned through the setter so that TimingsChanged is attached to the new
            // collection.
            Timings = new ObservableCollection<byte>();
            CopyList = new ObservableCollection<fieldINFO>();
            IsVideoEditing = false;
            // False here also forces EMode to NONE.
            isFileOpen = false;
            VidFile = VideoFile.None;
            DevLBItems = new ObservableCollection<DevItem>();
            GetVideoWithFPS = 0;
            TBMode = TBEditingMode.DRAW;
            FillWith = new Tuple<byte, byte, byte>(255, 255, 255);
            GradStop = new Tuple<byte, byte, byte>(255, 255, 255);
            GradStart = new Tuple<byte, byte, byte>(0, 0, 0);
            CopyArray = new ObservableCollection<ObservableCollection<Tuple<byte, byte, byte>>>();
            // Timings is still empty, so the setter stores 2 unchanged.
            TimingsCommon = 2;
            DevNom = 0;
            RowNames = new ObservableCollection<string>();
        }

        /// <summary>
        /// Runs before the stream's values are written into the fields; deserialization does not
        /// run the constructor. ChannelBinds and DevLBItems are not serialized, so they are created
        /// here. BrightnessMultiplier, Channels_Offset and Channels_Group get defaults that remain
        /// only if the stream holds no value for them. ChannelBinds is created before the offset
        /// and group setters because both call CH8TextInit.
        /// </summary>
        [OnDeserializing]
        void InitMissingParams( StreamingContext context ) {
            BrightnessMultiplier = 1.0;
            ChannelBinds = new ObservableCollection<ChannelBind>(Enumerable.Range(0,8)
                .Select(x=>new ChannelBind(x)));
            Channels_Offset = 0;
            Channels_Group = 1;
            DevLBItems = new ObservableCollection<DevItem>();
        }

        /// <summary>
        /// Once every field holds its deserialized value, the scenario channel numbers are
        /// recomputed from the restored DevNom, Channels_Group and Channels_Offset.
        /// </summary>
        [OnDeserialized]
        void InitAfterDeserialized( StreamingContext context ) { 
            CH8TextInit();
            // The collection's handler is not serialized.
            _Timings.CollectionChanged += TimingsChanged;
        }

        // When changing normal(rgb) mode and gray mode

        public bool Mode_0_RGB_1_Gray
        {
            get { return _ModeRGBGray; }
            // Returns early when the value is unchanged, so the table conversion runs only on a
            // real switch. The field is stored before the conversion, so ModeChangedToRGB,
            // ModeChangedToGr and ChannelsPerColor already see the new mode.
            set
            {
                if (_ModeRGBGray == value) return;
                _ModeRGBGray = value;
                OnPropertyChanged("Mode_0_RGB_1_Gray");
                OnPropertyChanged("NOTmodeRgbGr");
                OnPropertyChanged("ChannelsPerColor");
                if (value)
                    ModeChangedToGr();
                else
                    ModeChangedToRGB();
                //Clear ctrlZX stack
                if (CtrlZX.CtrlZXObj != null)
                    CtrlZX.CtrlZXObj.VidTBComReset(CommandType.TB);

            }
        }

        /// <summary>
        /// Inverse of Mode_0_RGB_1_Gray, offered for bindings and raised from that property's
        /// setter.
        /// </summary>
        public bool NOTmodeRgbGr
        {
            get
            {
                return !Mode_0_RGB_1_Gray;
            }
        }

        /// <summary>
        /// Channels held by one table row: 3 in RGB mode, 1 in gray mode. ChanCount and the field
        /// add and delete methods step by this amount.
        /// </summary>
        public int ChannelsPerColor
        {
            get
            {
                return Mode_0_RGB_1_Gray ? 1 : 3;
            }
        }

        /// <summary>
        /// Called from the mode setter after the field has switched to RGB, and does nothing when
        /// Tags is null. It commits any pending grid edit, then rebuilds Tags with indexes 0, 3, 6
        /// and so on, keeping the same count. The row count stays and _ChanCount is tripled
        /// directly, skipping the ChanCount setter so UpdateChanNom adds no rows. For example, 10
        /// gray channels on 10 rows become 30 RGB channels on the same 10 rows. The copied cells
        /// are then cleared.
        /// </summary>
        public void ModeChangedToRGB()
        {
            if(Tags != null)
            {
                MainWindow.Instance.TableGrid.EndEdit();
                ObservableCollection<FieldTag> new_Tags = new ObservableCollection<FieldTag>();
                for (int i = 0; i < Tags.Count; i++)
                    new_Tags.Add(new FieldTag(i * 3, Mode_0_RGB_1_Gray));
                Tags = new_Tags;
                CtrlZX.BlockFieldCh = true;
                _ChanCount = _ChanCount * 3;
                OnPropertyChanged("ChanCount");
                CopyArray = new ObservableCollection<ObservableCollection<Tuple<byte, byte, byte>>>();
                MainWindow.Instance.MasterLoadUpdate();
            }

        }

        public ObservableCollection<FieldTag> Tags
        {
            get { return _Tags; }
            set
            {
                _Tags = value;
                OnPropertyChanged("Tags");
            }
        }

        public ObservableCollection<fieldINFO> CopyList
        {
            get { return _CopyList; }
            set
            {
                _CopyList = value;
                OnPropertyChanged("CopyList");
            }
        }

        /// <summary>
        /// Редактирвоание проигрываемого видео
        /// </summary> 

        public VideoEditingMode EMode
        {
            get
            {
                return _EMode;
            }
            set
            {
                // Any mode other than NONE is ignored while no file is open. The static
                // CanvasWithSelection.EditMode is kept equal to the stored value.
                if (value == VideoEditingMode.NONE || isFileOpen)
                {
                    CanvasWithSelection.EditMode = value;
                    _EMode = value;
                    OnPropertyChanged("EMode");
                }
            }
        }

        public bool isFileOpen
        {
            get { return _isFileOpen; }
            set
            {
                _isFileOpen = value;
                // Closing the file forces EMode back to NONE.
                if (!_isFileOpen)
                    EMode = VideoEditingMode.NONE;
                OnPropertyChanged("isFileOpen");
            }
        }

        public bool IsVideoEditing
        {
            get { return _isVideoEditing; }
            set
            {
                _isVideoEditing = value;
                // Leaving editing also closes the file, and that already resets EMode.
                if (!_isVideoEditing)
                {
                    isFileOpen = false;
                    EMode = VideoEditingMode.NONE;
                }
                OnPropertyChanged("IsVideoEditing");
            }
        }

        public bool NotBlockedPr
        {
            get { return _notBlockedPr; }
            set
            {
                _notBlockedPr = value;
                OnPropertyChanged("NotBlockedPr");
            }
        }

        public VideoFile VidFile
        {
            get { return _vidFile; }
            set
            {
                _vidFile = value;
                OnPropertyChanged("VidFile");
            }
        }

        /// <summary>
        /// Puts back the shared empty VideoFile.None instance. Clearing isFileOpen returns EMode to
        /// NONE through that property's setter.
        /// </summary>
        public void SetNoFile()
        {
            VidFile = VideoFile.None;
            isFileOpen = false;
        }
        /// <summary>
        /// Order matters: isFileOpen must be true before EMode is set, since the EMode setter
        /// ignores DRAW while no file is open.
        /// </summary>
        public void SetFile(VIDINFO vidInf, string fileName)
        {
            VidFile = new VideoFile(fileName, vidInf);
            IsVideoEditing = true;
            isFileOpen = true;
            EMode = VideoEditingMode.DRAW;
        }

        public ObservableCollection<string> RowNames
        {
            get { return _RowNames; }
            set
            {
                _RowNames = value;
                OnPropertyChanged("RowNames");
            }
        }

        public int GetVideoWithFPS
        {
            get { return _GetVideoWithFPS; }
            set
            {
                // Values above 255 are stored as 255; lower values pass through unchanged.
                _GetVideoWithFPS = (value <= 255) ? value : 255;
                OnPropertyChanged("GetVideoWithFPS");
            }
        }

        public Tuple<byte, byte, byte> FillWith
        {
            get { return _FillWith; }
            set
            {
                _FillWith = value;
                OnPropertyChanged("FillWith");
                OnPropertyChanged("FillBrush");
            }
        }
        /// <summary>
        /// A new brush is built on each read. FillWith's setter raises FillBrush so that bindings
        /// read it again.
        /// </summary>
        public SolidColorBrush FillBrush { get { return new SolidColorBrush(Color.FromRgb(FillWith.Item1, FillWith.Item2, FillWith.Item3)); } }


        public Tuple<byte, byte, byte> GradStart
        {
            get { return _GradStart; }
            set
            {
                _GradStart = value;
                OnPropertyChanged("GradStart");
                OnPropertyChanged("GradBrush");
                OnPropertyChanged("GrStartBrush");
            }
        }
        public SolidColorBrush GrStartBrush { get { return new SolidColorBrush(Color.FromRgb(GradStart.Item1, GradStart.Item2, GradStart.Item3)); } }

        public Tuple<byte, byte, byte> GradStop
        {
            get { return _GradStop; }
            set
            {
                _GradStop = value;
                OnPropertyChanged("GradStop");
                OnPropertyChanged("GradBrush");
                OnPropertyChanged("GrStopBrush");
            }
        }

        public SolidColorBrush GrStopBrush { get { return new SolidColorBrush(Color.FromRgb(GradStop.Item1, GradStop.Item2, GradStop.Item3)); } }


        /// <summary>
        /// Builds a two-stop brush from GradStart and GradStop according to GradLRTB03. The WPF
        /// default EndPoint of (1,1) is kept, so StartPoint (0,1) gives a horizontal gradient for 0
        /// and 1, and (1,0) gives a vertical one for 2 and 3. Values 0 and 2 put GradStart at
        /// offset 0, while 1 and 3 put it at offset 1. So 0 runs start to stop left to right, 1
        /// right to left, 2 top to bottom and 3 bottom to top. Any other value behaves like 3.
        /// </summary>
        public LinearGradientBrush GradBrush
        {
            get
            {
                LinearGradientBrush b1 = new LinearGradientBrush();
                b1.StartPoint = (GradLRTB03 == 0 || GradLRTB03 == 1) ? new Point(0, 1) : new Point(1, 0);
                double offsetSt = (GradLRTB03 == 0 || GradLRTB03 == 2) ? 0 : 1;
                double offsetEn = (GradLRTB03 == 0 || GradLRTB03 == 2) ? 1 : 0;
                b1.GradientStops.Add(new GradientStop(Color.FromRgb(GradStart.Item1, GradStart.Item2, GradStart.Item3), offsetSt));
                b1.GradientStops.Add(new GradientStop(Color.FromRgb(GradStop.Item1, GradStop.Item2, GradStop.Item3), offsetEn));
                return b1;
            }
        }
        public int GradLRTB03
        {
            get { return _GradLRTB03; }
            set
            {
                _GradLRTB03 = value;
                OnPropertyChanged("GradLRTB03");
                OnPropertyChanged("GradBrush");
            }
        }
        public TBEditingMode TBMode
        {
            get { return _TBMode; }
            set
            {
                _TBMode = value;
                OnPropertyChanged("TBMode");
            }
        }
        public bool ChangePos { get; set; }

        /// <summary>
        /// Not serialized, so it reads false after deserialization.
        /// </summary>
        public bool TableView0Gr1Dig
        {
            get { return _TableView0Gr1Dig; }
            set
            {
                _TableView0Gr1Dig = value;
                OnPropertyChanged("TableView0Gr1Dig");
            }
        }

        /// <summary>
        /// The handler moves from the old collection to the new one, so only the current collection
        /// drives the derived timing notifications.
        /// </summary>
        public ObservableCollection<byte> Timings
        {
            get { return _Timings; }
            set
            {
                if(_Timings != null)
                    _Timings.CollectionChanged -= TimingsChanged;
                _Timings = value;
                _Timings.CollectionChanged += TimingsChanged;
                OnPropertyChanged("Timings");
                OnPropertyChanged("TimingsMinDif");
                OnPropertyChanged("TimingsMaxDif");
                OnPropertyChanged("FullTimeStr");
            }
        }
        /// <summary>
        /// Raises change notifications for every property derived from the timings. TimingsCommon's
        /// setter also calls it directly with null arguments, so it must not use its parameters.
        /// </summary>
        public void TimingsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged("FullTimeStr");
            OnPropertyChanged("TimingsMinDif");
            OnPropertyChanged("TimingsMaxDif");
            OnPropertyChanged("TimingsCommon");
            OnPropertyChanged("ValGcStr");
        }

        /// <summary>
        /// A toggle whose value carries no meaning. Flipping it re-raises Timings and FullTimeStr
        /// so bindings re-read the collection after in-place edits.
        /// </summary>
        public bool fTimingsChanged
        {
            get { return _fTimingsChanged; }
            set
            {
                _fTimingsChanged = value;
                OnPropertyChanged("Timings");
                OnPropertyChanged("FullTimeStr");
            }
        }
        /// <summary>
        /// UpdateFrameNom gets the old and new counts before the field is overwritten, while the
        /// old count is still available.
        /// </summary>
        public int FrameCount
        {
            get { return _FrameCount; }
            set
            {
                UpdateFrameNom(_FrameCount, value);
                _FrameCount = value;
                OnPropertyChanged("FrameCount");
                OnPropertyChanged("FullTimeStr");
            }
        }

        /// <summary>
        /// Сохранить вертикальное\горизонтальное смещение
        /// окна с видом кадров.
        /// </summary>
        public static void SaveVert(DataGridControl grid)
        {
            // Finds the ScrollViewer inside the grid; without one, the stored offset keeps its
            // previous value. Vert and Hor are static, so every instance shares them.
            ScrollViewer S = UIDataTable.GetVisualChild<ScrollViewer>(grid);
            if (S != null)
                ViewModelVideo.Vert = S.VerticalOffset;
        }
        public static void SaveHor(DataGridControl grid) {
            ScrollViewer S = UIDataTable.GetVisualChild<ScrollViewer>(grid);
            if (S != null)
                ViewModelVideo.Hor = S.HorizontalOffset;
        }
        /// <summary>
        /// The scroll is queued on the current dispatcher at Render priority instead of running at
        /// once, so it happens after the caller returns. The two flags choose which saved offsets
        /// are restored.
        /// </summary>
        public static void ApplyHorVert(DataGridControl grid, bool vert, bool hor)
        {
            ScrollViewer Viewer = UIDataTable.GetVisualChild<ScrollViewer>(grid);
            if (Viewer != null)
            {
                Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                {
                    if (hor)
                        Viewer.ScrollToHorizontalOffset(Hor);
                    if (vert)
                        Viewer.ScrollToVerticalOffset(Vert);
                }), DispatcherPriority.Render);
            }
        }

        /// <summary>
        /// Adds one field of ChannelsPerColor channels. At or past the last row, the ChanCount
        /// setter grows the table through UpdateChanNom. Otherwise a black row is inserted at ind
        /// and _ChanCount is raised directly, because going through the setter would make
        /// UpdateChanNom add a second row.
        /// </summary>
        public void AddFieldAtPos(int ind)
        {
            if (ind >= MainWindow.Instance.CRC.Count)
            {
                ChanCount += ChannelsPerColor;
                return;
            }

            MainWindow.Instance.CRC.AddRowAt(ind, new Tuple<byte, byte, byte>(0, 0, 0));

            
            _ChanCount += ChannelsPerColor;
            OnPropertyChanged("ChanCount");
        }

        /// <summary>
        /// Refuses to remove the last remaining field, which is 1 channel in gray mode or 3 in RGB.
        /// When ind is the last row or beyond, the setter shrinks the table through UpdateChanNom.
        /// Otherwise the row at ind is removed and _ChanCount is lowered directly, so the setter
        /// does not remove a second row.
        /// </summary>
        public void DeleteFieldAtPos(int ind)
        {
            if ((Mode_0_RGB_1_Gray && ChanCount == 1) || (!Mode_0_RGB_1_Gray && ChanCount == 3))
                return;
            if (ind >= MainWindow.Instance.CRC.Count - 1)
            {
                ChanCount -= ChannelsPerColor;
                return;
            }
            _ChanCount -= ChannelsPerColor;
            
            MainWindow.Instance.CRC.RemoveRowAt(ind);
            OnPropertyChanged("ChanCount");
        }

        /// <summary>
        /// In RGB mode, setting rounds the value up to whole rows: 7 has remainder 1 and becomes 9.
        /// In gray mode the remainder is always 0. UpdateChanNom resizes the table from the old
        /// count before the new one is stored.
        /// </summary>
        public int ChanCount
        {
            get { return _ChanCount; }
            set
            {
                int rem = value % ChannelsPerColor;

                if (rem != 0)
                {
                    value += (3 - rem);
                }
                UpdateChanNom(_ChanCount, value);
                _ChanCount = value;
                OnPropertyChanged("ChanCount");
            }
        }

        /// <summary>
        /// Adds or removes table rows to match a change in channel count, but only when CRC exists
        /// and holds rows. In gray mode one row matches one channel. In RGB mode the difference is
        /// divided by 3, so going from 9 to 15 channels adds 2 rows. The selection start indexes
        /// are reset, MouseEvBlock stays true during the change, and new rows are black.
        /// </summary>
        private void UpdateChanNom(int Old, int New)
        {

            if ((MainWindow.Instance.CRC?.Count ?? 0) > 0)
            {
                UIDataTable.FromColInd = 0;
                UIDataTable.FromRowInd = 0;
                MainWindow.MouseEvBlock = true;

                if (Mode_0_RGB_1_Gray)
                {
                    if (Old > New)
                    {
                        int toRemove = Old - New;
                        MainWindow.Instance.CRC.RemoveRows(toRemove);
                    }
                    else
                    if (New > Old)
                    {
                        int toAdd = (New - Old);
                        MainWindow.Instance.CRC.AddRows(toAdd, new Tuple<byte, byte, byte>(0, 0, 0));
                        // Adding several gray rows at once also resets the grid's row selector
                        // pane.
                        if (toAdd > 1)
                            MainWindow.Instance.TableGrid.ResetRowSelectorPane();
                    }
                }
                else
                {
                    if (Old > New)
                    {
                        int toRemove = (Old - New) / 3;
                        MainWindow.Instance.CRC.RemoveRows(toRemove);
                    }
                    else
                    if (New > Old)
                    {
                        int toAdd = (New - Old) / 3;
                        MainWindow.Instance.CRC.AddRows(toAdd, new Tuple<byte, byte, byte>(0, 0, 0));
                    }
                }

                MainWindow.MouseEvBlock = false;
            }
        }

        public ObservableCollection<ObservableCollection<Tuple<byte, byte, byte>>> CopyArray
        {
            get { return _CopyArray; }
            set
            {
                _CopyArray = value;
                OnPropertyChanged("CopyArray");
            }
        }
        public int CurCellNom
        {
            get { return _CurCellNom; }
            set
            {
                _CurCellNom = value;
                OnPropertyChanged("CurCellNom");
            }
        }


        /// <summary>
        /// Sums the durations of the first CurCellNom timings and shows the seconds with three
        /// decimals. When CurCellNom exceeds the count, the result is 0.
        /// </summary>
        [Obsolete]
        public string CurTimeStr
        {
            get
            {
                TimeSpan ts = new TimeSpan(0);

                if (Timings != null && Timings.Count >= CurCellNom)
                    for (int i = 0; i < CurCellNom; i++)
                        ts += Helper.GetFrameDuration(Timings[i]);

                return string.Format("{0:0.000} с", ts.TotalSeconds);
            }
        }

        /// <summary>
        /// Sums every frame duration. Under one hour it shows minutes and seconds, so 75.5 s gives
        /// "1 мин 15.500 с". From one hour up, whole hours come from TotalHours and %m shows only
        /// the minute part, so 3725.5 s gives "1 ч 2 мин 5.500 с".
        /// </summary>
        public string FullTimeStr
        {
            get
            {
                TimeSpan ts = new TimeSpan(0);

                if (Timings != null)
                    foreach (byte b in Timings)
                        ts += Helper.GetFrameDuration(b);

                if (ts < TimeSpan.FromHours(1))
                    return string.Format("{0:%m} мин {1:%s'.'fff} с", ts, ts);
                else
                    return string.Format("{0} ч {1:%m} мин {2:%s'.'fff} с", (int)ts.TotalHours, ts, ts);
            }
        }

        public Byte WBmin
        {
            set { _WBmin = value; OnPropertyChanged("WBmin"); }
            get { return _WBmin; }
        }

        public Byte WBmax
        {
            set { _WBmax = value; OnPropertyChanged("WBmax"); }
            get { return _WBmax; }
        }

        public double BrightnessMultiplier
        {
            set
            {
                _BrightnessMultiplier = value;
                OnPropertyChanged("BrightnessMultiplier");
                OnPropertyChanged("BrightnessPercent");
            }
            get
            {
                return _BrightnessMultiplier;
            }
        }
        /// <summary>
        /// Truncates toward zero: a multiplier of 1.0 gives 100, and 0.755 gives 75.
        /// </summary>
        public int BrightnessPercent
        {
            get
            {
                return (int)(BrightnessMultiplier * 100d);
            }
        }
        
        public Byte TimingsMinDif
        {
            get
            {
                // The smallest timing is the most a negative shift can subtract; none gives 0.
                return Timings.DefaultIfEmpty().Min();
            }
        }

        /// <summary>
        /// The most a positive shift can add before a timing passes 255. A largest timing of 200
        /// gives 55, and no timings give 255.
        /// </summary>
        public Byte TimingsMaxDif
        {
            get
            {
                return Convert.ToByte(255 - Timings.DefaultIfEmpty().Max());
            }
        }
        /// <summary>
        /// Сдвиг всех таймингов.
        /// </summary>

        public Byte TimingsCommon
        {
            get {
                // The stored common timing is pulled into the range spanned by the current timings
                // before it is returned. This keeps later shifts relative to values that actually
                // exist. With no timings the stored value is returned as it is.
                if (Timings.Count == 0)
                    return _TimingsCommon;
                // Timings is non-empty here, so Min and Max have values to compare.
                byte mn = Timings.Min();
                byte mx = Timings.Max();

                if (_TimingsCommon < mn)
                    _TimingsCommon = mn;
                if (_TimingsCommon > mx)
                    _TimingsCommon = mx;
                return _TimingsCommon;
            }
            // With no timings, the value is only stored. Otherwise the change is measured from the
            // clamped common value and limited so that no timing leaves 0..255. Example: with
            // timings {10, 40}, a stored common value of 20 and a new value of 0, the change of
            // -20 is limited to -10. The timings become {0, 30} and the common value becomes 10. A
            // change of zero returns without notifying.
            set
            {
                if (Timings.Count == 0)
                {
                    _TimingsCommon = value;
                    return;
                }
                Int32 limit = 0;
                Int32 corVal = value - TimingsCommon;

                if (corVal < 0)
                {
                    limit = -TimingsMinDif; // Min (0-Timing[i]) where i in [0,1,...]=(0-Timings.Min);
                    if (corVal < limit)
                        corVal = limit;
                }
                else
                    if( corVal > 0)
                    {
                        limit = TimingsMaxDif; // Min (255-Timing[i]) where i in [0,1,...]=(255-Timings.Max);
                        if (corVal > limit)
                            corVal = limit;
                    }
                    else
                        return;

                // The handler is detached so that the per-element writes below do not raise the
                // derived notifications once per frame. A single TimingsChanged call follows
                // instead.
                if (_Timings != null)
                    _Timings.CollectionChanged -= TimingsChanged;

                for(int i = 0; i < _Timings.Count; i++)
                    _Timings[i] = Convert.ToByte(_Timings[i] + corVal);

                _Timings.CollectionChanged += TimingsChanged;

                // The getter clamped _TimingsCommon between the smallest and largest timing, so
                // adding the limited change keeps it within 0..255.
                _TimingsCommon = Convert.ToByte(_TimingsCommon + corVal);

                this.TimingsChanged(null, null);

                // Flipping the toggle re-raises the Timings notification after the in-place
                // writes.
                this.fTimingsChanged = !this.fTimingsChanged;
                OnPropertyChanged("TimingsCommon");
                OnPropertyChanged("ValGcStr");
            }
        }


        /// <summary>
        /// Строковый вид Frame per second.
        /// </summary>
        public string ValGcStr
        {
            // Reading TimingsCommon may first clamp the stored value into the timings' range. The
            // rate from Helper.GetFPS is shown with two decimals.
            get
            {
                return string.Format("{0:0.00}", Helper.GetFPS(this.TimingsCommon));
            }
        }


        public string DevStat
        {
            get { return _dev_status; }
            set
            {
                _dev_status = value;
                OnPropertyChanged("DevStat");
            }
        }

        public string DevMasterLoadInfo
        {
            get { return _DevMLoadInfo; }
            set
            {
                _DevMLoadInfo = value;
                OnPropertyChanged("DevMasterLoadInfo");
            }
        }

        /// <summary>
        /// Needed devices minus devices holding a scenario, as text. The DevNeeded and
        /// DevWithScenary setters both raise it.
        /// </summary>
        public string DevWithNOScText
        {
            get { return string.Format("{0}", DevNeeded - DevWithScenary); }
        }


        /// <summary>
        /// Подключение какого-либо устойства к компу
        /// </summary>
        public bool DevConnected
        {
            get { return _DevConnected; }
            set
            {
                _DevConnected = value;

                OnPropertyChanged("DevConnected");
            }
        }

        /// <summary>
        /// Нужно ли обновление устройства
        /// </summary>
        public bool IsUpdateNeeded
        {
            get { return _IsUpdateNeeded; }
            set
            {
                _IsUpdateNeeded = value;
                OnPropertyChanged("IsUpdateNeeded");
            }
        }
        public double PatchingProgress
        {
            get { return _PatchingProgress; }
            set
            {
                _PatchingProgress = value;
                OnPropertyChanged("PatchingProgress");
            }
        }


        /// <summary>
        /// Видео Готово для загрузки в устройства (Видео в памяти и на диске закешировано)
        /// </summary>
        public bool ReadyToLoad
        {
            get { return _ReadyToLoad; }
            set { _ReadyToLoad = value; OnPropertyChanged("ReadyToLoad"); }
        }
        /// <summary>
        /// Видео загружается в табло
        /// </summary>
        public bool ScLoading
        {
            get { return _ScLoading; }
            set { _ScLoading = value; OnPropertyChanged("ScLoading"); }
        }
        /// <summary>
        /// Отображать окно с информацией об устройствах на панели отображения
        /// </summary>
        public bool DevInfoVis
        {
            get { return _DevInfoVis; }
            set { _DevInfoVis = value; OnPropertyChanged("DevInfoVis"); }
        }
        /// <summary>
        /// Доступна кнопка загрузки
        /// </summary>
        public bool LoadBtnEnable
        {
            get { return _LoadBtnEnable; }
            set { _LoadBtnEnable = value; OnPropertyChanged("LoadBtnEnable"); }
        }

        public int DevNom
        {
            get { return _DevNom; }
            set {
                _DevNom = value; 
                OnPropertyChanged("DevNom"); 
                OnPropertyChanged("DevMaster"); 
                CH8TextInit();
            }
        }
        /// <summary>
        /// Setting true selects device 0. Setting false always selects device 1, never any other
        /// number.
        /// </summary>
        public bool DevMaster
        {
            get { return DevNom == 0; }
            set { DevNom = value ? 0 : 1; }
        }

        public int DevWithScenary
        {
            get { return _DevWithScenary; }
            set { _DevWithScenary = value; OnPropertyChanged("DevWithScenary"); OnPropertyChanged("DevWithNOScText"); }
        }

        public int DevNeeded
        {
            get { return _DevNeeded; }
            set { _DevNeeded = value; OnPropertyChanged("DevNeeded"); OnPropertyChanged("DevWithNOScText"); }
        }

        /// <summary>
        /// The new collection's default view is grouped by GroupName and sorted by Position, so
        /// lists bound to it show that order. This repeats for each collection assigned, because
        /// each collection has its own default view.
        /// </summary>
        public ObservableCollection<DevItem> DevLBItems
        {
            get { return _DevLBItems; }
            set
            {
                _DevLBItems = value;
                ICollectionView _DevLBItemsView = CollectionViewSource.GetDefaultView(DevLBItems);
                _DevLBItemsView.GroupDescriptions.Add(new PropertyGroupDescription("GroupName"));
                _DevLBItemsView.SortDescriptions.Add(new SortDescription("Position", ListSortDirection.Ascending));
                OnPropertyChanged("DevLBItems");
            }
        }

        /// <summary>
        /// Numbers the eight scenario channels from the device number, group size and offset using
        /// integer division, with 1 as the lowest result. Example: DevNom 1, Channels_Group 2,
        /// Channels_Offset 0 and i = 3 give (8 + 3) / 2 + 1 = 6. A group of 0 returns early, which
        /// avoids dividing by zero.
        /// </summary>
        private void CH8TextInit()
        {
            if (Channels_Group == 0)
                return;
            for(int i = 0; i < ChannelBinds.Count; i++)
            {
                var val = ((DevNom * 8 + i) / Channels_Group) + 1 + Channels_Offset;
                ChannelBinds[i].ScenarioChannel = val > 0 ? val : 1;
            }
        }
    }

    /// <summary>
    /// Holds an opened video's size, aspect ratio, frame rate, duration and current position,
    /// raising a notification on each change. Duration and CurPosition are in 100-nanosecond units,
    /// and each is also exposed as a TimeSpan and as mm:ss.fff text.
    /// </summary>
    [Serializable]
    public class VideoFile : ViewModelBase
    {
        /// <summary>
        /// Shared empty instance used when no file is open. Both denominators are 1 because
        /// NomDenom throws on a zero denominator.
        /// </summary>
        public static VideoFile None = new VideoFile("",
            new VIDINFO
            {
                ActHeight = 0,
                ActWidth = 0,
                Duration = 0,
                FPSd = 1,
                FPSn = 0,
                PARd = 1,
                PARn = 0,
                Height = 0,
                Width = 0
            });

        private string _file_path;
        private string _file_name;
        private bool _isFile;

        private ulong _duration;
        private TimeSpan _durationTS;

        private ulong _curpos;
        private TimeSpan _curposTS;

        private NomDenom _par;
        private NomDenom _fps;
        private int _height;
        private int _width;
        private int a_height;
        private int a_width;

        /// <summary>
        /// Setting FilePath also sets FileName, and setting Duration also sets DurationTS. Setting
        /// CurPosition to 0 makes the position text "00:00.000".
        /// </summary>
        public VideoFile(string filepath, VIDINFO vidInfo)
        {
            FilePath = filepath;

            Duration = vidInfo.Duration;
            Width = System.Convert.ToInt32(vidInfo.Width);
            Height = System.Convert.ToInt32(vidInfo.Height);
            aWidth = System.Convert.ToInt32(vidInfo.ActWidth);
            aHeight = System.Convert.ToInt32(vidInfo.ActHeight);
            PAR = new NomDenom(vidInfo.PARn, vidInfo.PARd);
            FPS = new NomDenom(vidInfo.FPSn, vidInfo.FPSd);

            CurPosition = 0;
        }

        public string FilePath
        {
            get
            {
                return _file_path;
            }
            set
            {
                _file_path = value;
                OnPropertyChanged("FilePath");
                // Path.GetFileName keeps only the part after the last directory separator.
                FileName = System.IO.Path.GetFileName(_file_path);
            }
        }

        public string FileName
        {
            get
            {
                return _file_name;
            }
            private set
            {
                _file_name = value;
                OnPropertyChanged("FileName");
            }
        }

        public bool isFile
        {
            get
            { return _isFile; }
            set
            {
                _isFile = value;
                OnPropertyChanged("isFile");
            }
        }

        public ulong Duration
        {
            get { return _duration; }
            set
            {
                _duration = value;
                OnPropertyChanged("Duration");
                // Dividing by 10000 turns 100-nanosecond units into whole milliseconds and drops
                // the remainder: 123456789 gives 12345 ms, shown as "00:12.345".
                DurationTS = TimeSpan.FromMilliseconds(_duration / 10000);
            }
        }

        public TimeSpan DurationTS
        {
            get { return _durationTS; }
            private set
            {
                _durationTS = value;
                OnPropertyChanged("DurationTS");
                OnPropertyChanged("DurationStr");
            }
        }

        public string DurationStr
        {
            get
            {
                return _durationTS.ToString(@"mm\:ss\.fff");
            }
        }

        public ulong CurPosition
        {
            get { return _curpos; }
            set
            {
                _curpos = value;
                OnPropertyChanged("CurPosition");
                // Same conversion as Duration, from 100-nanosecond units to whole milliseconds.
                CurPositionTS = TimeSpan.FromMilliseconds(_curpos / 10000);
            }
        }

        public TimeSpan CurPositionTS
        {
            get { return _curposTS; }
            private set
            {
                _curposTS = value;
                OnPropertyChanged("CurPositionTS");
                OnPropertyChanged("CurPositionStr");
            }
        }

        public string CurPositionStr
        {
            get
            {
                return _curposTS.ToString(@"mm\:ss\.fff");
            }
        }

        public NomDenom PAR
        {
            get { return _par; }
            set
            {
                _par = value;
                OnPropertyChanged("PAR");
            }
        }

        public NomDenom FPS
        {
            get { return _fps; }
            set
            {
                _fps = value;
                OnPropertyChanged("FPS");
            }
        }

        public int Height
        {
            get { return _height; }
            set { _height = value; OnPropertyChanged("Height"); }
        }

        public int Width
        {
            get { return _width; }
            set { _width = value; OnPropertyChanged("Width"); }
        }

        public int aHeight
        {
            get { return a_height; }
            set { a_height = value; OnPropertyChanged("aHeight"); }
        }

        public int aWidth
        {
            get { return a_width; }
            set { a_width = value; OnPropertyChanged("aWidth"); }
        }
    }

    /// <summary>
    /// A numerator and denominator pair, used by VideoFile for the pixel aspect ratio and the frame
    /// rate.
    /// </summary>
    [Serializable]
    public struct NomDenom
    {
        public uint nom;
        public uint denom;

        public NomDenom(uint N, uint D)
        {
            // A zero denominator is rejected with ArgumentException. A zero numerator is allowed,
            // as in VideoFile.None.
            if (D == 0)
                throw new ArgumentException("Аргумент не может быть равен нулю.");
            this.nom = N;
            this.denom = D;
        }
    }
}
