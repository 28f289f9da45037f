/*
 * Backs the main window with a view model that wraps one USB4Reader, mirrors the reader's Speed,
 * Status and IsTestRunning changes into bindable properties, and exposes Go and Scan commands.
 * Construction creates the reader, subscribes to it through the USB4Reader setter, scans for
 * devices and only then creates the commands. Go runs the reader's test on a thread-pool task, so
 * the reader raises its change events off the UI thread. The handler marshals each event back
 * through the application dispatcher before touching view-model state. Closing the window shuts
 * the reader down.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace USB4SpeedTest
{
    public class MainWindowViewModel : INotifyPropertyChanged
    {
        public MainWindowViewModel()
        {
            USB4Reader = new USB4Reader();
            Scan();
            // Set after Scan, so it overrides the label the IsOKToGo setter may have chosen while
            // scanning; SetupCommands comes last, leaving GoCommand and ScanCommand null until
            // then.
            CommandText = USB4Reader.IsTestRunning ? "Running" : "Go";
            SetupCommands();
        }

        public string CommandText
        {
            get { return mCommandText; }
            set
            {
                if (mCommandText != value)
                {
                    mCommandText = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public ICommand GoCommand
        {
            get;
            private set;
        }

        public ICommand ScanCommand
        {
            get;
            private set;
        }

        string mCommandText;

        /// <summary>
        /// The getter recomputes the flag (no test running and a device selected) and routes a
        /// changed result through the setter, so reading it is how the flag gets refreshed,
        /// announced and reflected in CommandText.
        /// </summary>
        public bool IsOKToGo
        {
            get
            {
                if (mIsOKToGo != (!USB4Reader.IsTestRunning && SelectedDeviceNo > -1)) IsOKToGo = !USB4Reader.IsTestRunning && SelectedDeviceNo > -1;  
                return mIsOKToGo;
            }
            set
            {
                if (mIsOKToGo != value)
                {
                    mIsOKToGo = value;
                    CommandText = mIsOKToGo ? "Go" : "Running";
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Same read-to-refresh pattern as IsOKToGo, with scanning allowed whenever no test is
        /// running.
        /// </summary>
        public bool IsOKToScan
        {
            get
            {
                if (mIsOKToScan != (!USB4Reader.IsTestRunning)) IsOKToScan = !USB4Reader.IsTestRunning;
                return mIsOKToScan;
            }
            set
            {
                if (mIsOKToScan != value)
                {
                    mIsOKToScan = value;
                    NotifyPropertyChanged();
                }
            }
        }
        bool mIsOKToScan;

        private CommandContainer mCommands = new CommandContainer();
        public double Speed
        {
            get
            {
                return mSpeed;
            }
            set
            {
                if (mSpeed != value)
                {
                    mSpeed = value;
                    NotifyPropertyChanged();
                }
            }
        }
        double mSpeed;

        public string Status
        {
            get
            {
                return mStatus;
            }
            set
            {
                if (mStatus != value)
                {
                    mStatus = value;
                    NotifyPropertyChanged();
                }
            }
        }
        string mStatus;

        public int SelectedDeviceNo
        {
            get
            {
                return mSelectedDeviceNo;
            }
            set
            {
                if (mSelectedDeviceNo != value)
                {
                    mSelectedDeviceNo = value;
                    // -1 means no selection and is not forwarded; other values are narrowed to
                    // short for the reader.
                    if (mSelectedDeviceNo > -1) USB4Reader.DeviceNo = (short)mSelectedDeviceNo;
                    NotifyPropertyChanged();
                }
                // Runs even when the value is unchanged, so reassigning the same device still
                // re-evaluates IsOKToGo.
                UpdateIsOKToGo();
            }
        }
        private int mSelectedDeviceNo = -1;

        /// <summary>
        /// Reading the property is the whole effect: the getter pushes a changed result through the
        /// setter, which raises PropertyChanged.
        /// </summary>
        private void UpdateIsOKToGo()
        {
            var dummy = IsOKToGo;
        }

        private void UpdateIsOKToScan()
        {
            var dummy = IsOKToScan;
        }

        bool mIsOKToGo;

        public string Title
        {
            get
            {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                Version appVersion = assembly.GetName().Version;
                return $"{System.Windows.Forms.Application.ProductName} - {appVersion.Major}.{appVersion.Minor}";
            }
        }



        public USB4Reader USB4Reader
        {
            get
            {
                return mUSB4Reader;
            }
            set
            {
                if (mUSB4Reader != value)
                {
                    // Unsubscribing first stops a replaced reader from still driving this view
                    // model; Status is copied at once because the handler only sees later changes.
                    if (mUSB4Reader != null) mUSB4Reader.PropertyChanged -= USB4Reader_PropertyChanged;
                    mUSB4Reader = value;
                    if (mUSB4Reader != null)
                    {
                        mUSB4Reader.PropertyChanged += USB4Reader_PropertyChanged;
                        Status = mUSB4Reader.Status;
                    }
                }
            }
        }
        private USB4Reader mUSB4Reader;


        protected CommandContainer Commands
        {
            get
            {
                if (mCommands == null) mCommands = new CommandContainer();
                return mCommands;
            }
        }
        
        private void Go()
        {
            // USB4Reader.Go blocks until configuration and the FIFO read finish, so it runs off
            // the UI thread and reports back only through PropertyChanged.
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {                
                USB4Reader.Go();
            });
        }

        private void Scan()
        {
            try
            {
                // Initialize replaces the reader's device wrapper, so the list is rebuilt from the
                // new count: 3 devices give 0, 1, 2 with device 0 selected; none gives -1 and
                // IsOKToGo stays false.
                USB4Reader.Initialize();
                Devices.Clear();
                for (int i = 0; i < USB4Reader.DeviceCount; i++)
                {
                    Devices.Add(i);
                }
                SelectedDeviceNo = Devices.Count > 0 ? 0 : -1;                
            }
            catch (Exception e)
            {
                // Any scan failure, including the one made during construction, is fatal: the
                // message is shown and the application shuts down.
                MessageBox.Show($"Caught Exception: {e.Message}\n\nThe application will close.", "Scanning For Devices", MessageBoxButton.OK, MessageBoxImage.Hand);
                System.Windows.Application.Current.Shutdown();
            }
        }

        public ObservableCollection<int> Devices
        {
            get
            {
                if (mDevices == null) Devices = new ObservableCollection<int>();
                return mDevices;
            }
            set
            {
                if (mDevices != value)
                {
                    mDevices = value;
                    NotifyPropertyChanged();
                }
            }
        }

        ObservableCollection<int> mDevices;

        void SetupCommands()
        {
            GoCommand = Commands.GetOrCreateCommand("GoCommand", result => Go());
            ScanCommand = Commands.GetOrCreateCommand("ScanCommand", result => Scan());
        }

        private void USB4Reader_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The reader raises events from the test's worker thread; BeginInvoke queues the
            // update, so the values read here are the reader's current ones, not necessarily those
            // at the time of the event.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                switch(e.PropertyName)
                {
                    case nameof(USB4Reader.Speed):
                        Speed = USB4Reader.Speed;
                        break;
                    case nameof(USB4Reader.Status):
                        Status = USB4Reader.Status;
                        break;
                    case nameof(USB4Reader.IsTestRunning):
                        UpdateIsOKToGo();       
                        UpdateIsOKToScan();
                        break;
                }                
            }));
        }
        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion
    }
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // Expects DataContext to be a MainWindowViewModel, otherwise the cast throws; Shutdown
            // does nothing if no scan ever created a wrapper.
            Closed += (sender, e) => ((MainWindowViewModel)DataContext).USB4Reader.Shutdown();
        }
    }
}
