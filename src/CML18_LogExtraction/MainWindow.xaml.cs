/*
 * Main window of a WPF tool that downloads a continuous log or a grab sample log over a serial
 * port into a chosen folder. The window is its own binding source, and its computed properties
 * drive which controls are enabled. A timer polls the available COM ports every second and
 * restores the stored selection. Port and folder choices are kept in SystemInformation and copied
 * into the cml18 object. Status and finish events from cml18 feed the status text and progress
 * bar.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;


namespace CML18_LogExtraction
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Created and started in the constructor; each tick calls comPortRefresh.
        /// </summary>
        private static DispatcherTimer comPortRefreshTimer;
        private CML18 cml18;//class that provides download functionality for sample logs and datalog
        #region Event Handling

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Bindings match on the string, so each name passed here must equal a property name
        /// exactly; the null check skips raising when nothing has subscribed.
        /// </summary>
        private void RaisePropertyChanged(string v)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(v));
            }
        }
        #endregion

        #region Properties

        private string _statusText;
        public string StatusText
        {
            get { return _statusText; }
            set
            {
                _statusText = value; 
                RaisePropertyChanged("StatusText");
            }
        }

        /// <summary>
        /// Progress value in percent; any negative value, for example -1, makes
        /// StatusIsIndeterminate true.
        /// </summary>
        private int _statusValue = 0;
        public int StatusValue
        {
            get { return _statusValue; }
            set
            {
                _statusValue = value;
                RaisePropertyChanged("StatusValue");
                // StatusIsIndeterminate has no field or setter of its own, so it must be announced
                // again whenever the value it reads changes.
                RaisePropertyChanged("StatusIsIndeterminate");
            }
        }
        public bool StatusIsIndeterminate
        {
            get { return _statusValue < 0; }
        }

        public bool IsConfigurationComplete
        {
            get 
            {
                // Computed on each read, so every handler that changes the port, the folder or the
                // transfer state raises this name by hand.
                return SelectedSerialPort != null && SystemInformation.DestinationPath != string.Empty && IsNotTransferring;
            }
        }
        public bool IsNotTransferring
        {
            get
            {
                // Before cml18 exists, the window counts as not transferring.
                return (cml18 != null) ? !cml18.IsRunning : true;
            }
        }

        private string _selectedSerialPort;
        public string SelectedSerialPort
        {
            get { return _selectedSerialPort; }
            set {
                _selectedSerialPort = value;
                // A null selection, as can occur while the item list is replaced, never clears the
                // stored port, and an unchanged port is not written again.
                if (value != null && SystemInformation.ComPort != value)
                {
                    SystemInformation.ComPort = value;
                }
            }
        }

        private List<string> _serialPortItems;
        public List<string> SerialPortItems
        {
            get { return _serialPortItems; }
        }

        #endregion

        #region Constructor
        public MainWindow()
        {
            this.InitializeComponent();
            // Bindings in the XAML resolve against this window's own properties.
            this.DataContext = this;

            MessageBox.Show("Please make sure that the following requirements are met: \n\n - no sensor is connected \n - device is turned on\n - data logger is stopped\n - M12 CSV is deactivated \n\n" +
                " in order to be able to download log values.", "Attention", MessageBoxButton.OK, MessageBoxImage.Asterisk);


            // Built from the stored port and path; later changes are pushed into it by the folder
            // and port handlers.
            cml18 = new CML18(SystemInformation.ComPort, SystemInformation.DestinationPath);
            cml18.StatusEvent += StatusUpdate;
            cml18.TransferFinishedEvent += TransferFinished;

            // A first direct call fills the port list without waiting one second for the first
            // tick.
            comPortRefresh(this, new EventArgs());
            comPortRefreshTimer = new DispatcherTimer();
            comPortRefreshTimer.Interval = new TimeSpan(0,0,1);
            comPortRefreshTimer.Tick += comPortRefresh;
            comPortRefreshTimer.Start();
        }
        private void comPortRefresh(object sender, EventArgs e)
        {
            // Runs on the UI thread every second, so the port list and the selection are only
            // written where the bindings use them, one tick after the other.
            Dispatcher.Invoke(() =>
            {
                _serialPortItems = SystemInformation.SystemComPorts;
                RaisePropertyChanged("SerialPortItems");

                if (_serialPortItems != null)
                {
                    // The stored port is reselected only if it is in the new list; otherwise
                    // SelectedSerialPort keeps its previous value.
                    if (_serialPortItems.Contains(SystemInformation.ComPort))
                    {
                        SelectedSerialPort = SystemInformation.ComPort;
                    }
                    // Raised even without reassignment, so the combo box matches its selection
                    // against the new list.
                    RaisePropertyChanged("SelectedSerialPort");
                }
                RaisePropertyChanged("IsConfigurationComplete");
            });
        }
        #endregion

        #region EventHandling
        private void btChooseFileLocation_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog fbdialog = new System.Windows.Forms.FolderBrowserDialog();
            // The dialog opens at the stored folder.
            fbdialog.SelectedPath = SystemInformation.DestinationPath;
            System.Windows.Forms.DialogResult result = fbdialog.ShowDialog();
            if(result == System.Windows.Forms.DialogResult.OK)
            {
                // Only OK updates the stored path and cml18; Cancel leaves both as they were.
                SystemInformation.DestinationPath = fbdialog.SelectedPath;
                cml18.DestinationPath = SystemInformation.DestinationPath;
            }
            RaisePropertyChanged("IsConfigurationComplete");
        }

        private void btContinuousLog_Click(object sender, RoutedEventArgs e)
        {
            cml18.ReadFile(CML18.CML18FileTypes.ContinuousLog);
            // IsNotTransferring reads cml18.IsRunning, so both computed flags are raised again
            // after the read is started.
            RaisePropertyChanged("IsConfigurationComplete");
            RaisePropertyChanged("IsNotTransferring");
        }

        private void btGrabSampleLog_Click(object sender, RoutedEventArgs e)
        {
            cml18.ReadFile(CML18.CML18FileTypes.GrabSampleLog);
            RaisePropertyChanged("IsConfigurationComplete");
            RaisePropertyChanged("IsNotTransferring");
        }

        private void cbPortList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // If the port has changed, the old connection is closed before cml18 gets the new
            // port.
            bool hasChanged = (cml18.ComPort!= SystemInformation.ComPort);
            if(hasChanged)
            {
                cml18.Close();
                cml18.ComPort = SystemInformation.ComPort;
                RaisePropertyChanged("IsConfigurationComplete");
            }
            
        }

        private void Window_Closing(object sender, EventArgs e)
        {
            // The handlers are detached before closing, so later status or finish events no longer
            // update this window.
            cml18.StatusEvent -= StatusUpdate;
            cml18.TransferFinishedEvent -= TransferFinished;
            cml18.Close();
        }
        private void ShowInfo(object sender, RoutedEventArgs e)
        {
            // ShowDialog opens the window modally and blocks until it closes.
            InfoWindow iw = new InfoWindow();
            iw.ShowDialog();
        }
        private void ShowHelp(object sender, RoutedEventArgs e)
        {
            HelpWindow hw = new HelpWindow();
            hw.ShowDialog();
        }
        #endregion
        #region Utilities
        private void TransferFinished(bool withErrors, string message)
        {
            // Resets the bar to zero, which also clears the indeterminate state.
            StatusValue = 0;
            if(withErrors)
            {
                // An empty message falls back to a generic text, so TransferFinished(true, "")
                // shows "An unexpected error happened.".
                StatusText = (message == string.Empty) ? "An unexpected error happened." : message;
            }
            else
            {
                StatusText = "Transfer finished.";
            }
            RaisePropertyChanged("IsConfigurationComplete");
            RaisePropertyChanged("IsNotTransferring");
        }
        private void StatusUpdate(int percent, string message)
        {
            // The percent goes straight to StatusValue, so 45 shows a 45 percent bar and a
            // negative value an indeterminate one.
            StatusText = message;
            StatusValue = percent;
        }
        #endregion
    }
}
