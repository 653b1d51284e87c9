/*
 * Walks the user through connecting a serial device, starting the simulator and starting a Python
 * bridge script, then minimizes the window once the bridge prints output. A LauncherState value
 * drives the flow: LaunchButton_Click moves it on clicks, and DispatcherTimer ticks (COM port
 * monitor, simulator startup wait, SimConnect wait, data-flow check, bridge health) move it on in
 * the background. All timers tick on the UI thread, and bridge output arriving on other threads
 * goes through Dispatcher.Invoke, so the shared state and counters are only touched there. The
 * window closes itself when the bridge exits, or the simulator closes, after data has flowed.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Win32;

namespace RenvaLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Path of the JSON settings file. It stays empty until InitializeApp sets it, so
        /// LoadConfig and SaveConfig must not run before that.
        /// </summary>
        private string configPath = "";
        /// <summary>
        /// Settings read by LoadConfig and written by SaveConfig. SaveConfig indexes its four keys
        /// directly, so they must always be present, which the defaults in LoadConfig ensure.
        /// </summary>
        private Dictionary<string, string> config = new Dictionary<string, string>();
        /// <summary>
        /// The running bridge script. StatusTimer_Tick, DataFlowCheckTimer_Tick and
        /// BridgeHealthTimer_Tick each watch it for exit, and OnClosed kills it. Null means there
        /// is no bridge to watch.
        /// </summary>
        private Process? bridgeProcess;
        /// <summary>
        /// Whatever the last simulator launch returned. It may be null.
        /// MsfsCloseDetectionTimer_Tick checks it before falling back to a search by process name.
        /// </summary>
        private Process? msfsProcess;
        /// <summary>
        /// Polls every second for the bridge exiting. It is started in InitializeApp and runs for
        /// the window's whole life.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? statusTimer;
        private System.Windows.Threading.DispatcherTimer? startupSequenceTimer;
        private System.Windows.Threading.DispatcherTimer? comPortMonitorTimer;
        /// <summary>
        /// Created on first use by StartDataFlowMonitoring and only restarted after that, so its
        /// Tick handler is attached once.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? dataFlowCheckTimer;
        /// <summary>
        /// Recreated on each data-flow detection, and minimizes the window six seconds later.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? minimizeTimer;
        
        /// <summary>
        /// Current step of the launch flow. LaunchButton_Click and the timer ticks read it to
        /// decide what to do, and it is only changed on the UI thread.
        /// </summary>
        private LauncherState currentState = LauncherState.Initial;
        /// <summary>
        /// Simulator, connection and port chosen at the launch click and passed to LaunchBridge.
        /// currentComPort holds AUTO or a port name, and COM detection overwrites it with the port
        /// it settles on.
        /// </summary>
        private string currentSimulator = "";
        private string currentConnection = "";
        private string currentComPort = "";
        /// <summary>
        /// Start of the current waiting phase. Only DataFlowCheckTimer_Tick reads it, for its 30 s
        /// and 300 s limits.
        /// </summary>
        private DateTime stateStartTime = DateTime.Now;
        private bool dataFlowDetected = false;
        
        // COM port detection tracking
        private int comDetectionAttempts = 0;
        /// <summary>
        /// Counts single port tests, not full passes over the list. Failure is declared only when a
        /// pass ends with the count at or above this limit.
        /// </summary>
        private const int MAX_COM_DETECTION_ATTEMPTS = 4;
        /// <summary>
        /// Ports queued for testing, with currentComPortIndex as the next one to try. For a manual
        /// retry the list holds only the chosen port.
        /// </summary>
        private List<string> availableComPorts = new List<string>();
        private int currentComPortIndex = 0;
        /// <summary>
        /// Time of the last port test. ComPortMonitorTimer_Tick ticks every 500 ms but waits
        /// COM_DETECTION_ATTEMPT_INTERVAL_SECONDS after this before testing again.
        /// </summary>
        private DateTime lastComDetectionAttemptTime = DateTime.Now;
        // Set by a manual retry, so the first attempt tests the picked port instead of auto-detecting
        private bool manualComPortRetry = false;
        
        // Bridge output tracking
        private int bridgeOutputLineCount = 0;
        /// <summary>
        /// Output line count seen at the last data-flow check. Any rise above it means the bridge
        /// has printed since.
        /// </summary>
        private int lastBridgeOutputLineCount = 0;
        
        // MSFS startup tracking
        private System.Windows.Threading.DispatcherTimer? msfsStartupTimer;
        /// <summary>
        /// Start of the wait for a simulator process. MsfsStartupTimer_Tick times out 300 s after
        /// it, and a retry click resets it to now.
        /// </summary>
        private DateTime msfsLaunchTime = DateTime.Now;
        private const int MSFS_STARTUP_CHECK_INTERVAL_SECONDS = 3;
        private const int MSFS_STARTUP_TIMEOUT_SECONDS = 300; // 5 minutes
        
        // SimConnect initialization tracking
        private System.Windows.Threading.DispatcherTimer? simConnectWaitTimer;
        /// <summary>
        /// Set when a simulator process is first seen. SimConnectWaitTimer_Tick counts its fixed
        /// wait from here.
        /// </summary>
        private DateTime msfsDetectedTime = DateTime.Now;
        private const int SIMCONNECT_MIN_WAIT_SECONDS = 240; // Wait 4 minutes after MSFS detected
        private const int SIMCONNECT_MAX_WAIT_SECONDS = 600; // Timeout after 10 minutes
        private const int SIMCONNECT_CHECK_INTERVAL_SECONDS = 2;
        
        // Bridge health monitoring
        private System.Windows.Threading.DispatcherTimer? bridgeHealthTimer;
        private DateTime bridgeStartTime = DateTime.Now;
        private int lastBridgeLineCount = 0;
        /// <summary>
        /// Number of bridge exits with no output. StartBridgeHealthMonitoring zeroes it, which is
        /// why the relaunch path saves and restores it around that call.
        /// </summary>
        private int bridgeFailureCount = 0;
        private const int BRIDGE_HEALTH_CHECK_INTERVAL_SECONDS = 5;
        /// <summary>
        /// With a limit of 2, the first silent exit triggers one relaunch and the second gives up.
        /// </summary>
        private const int MAX_BRIDGE_FAILURES = 2;
        private const int COM_DETECTION_ATTEMPT_INTERVAL_SECONDS = 2; // Wait 2 seconds between COM detection attempts
        
        // MSFS close detection
        private System.Windows.Threading.DispatcherTimer? msfsCloseDetectionTimer;
        /// <summary>
        /// Polls every second but does nothing until data is flowing in an MSFS session.
        /// </summary>
        private const int MSFS_CLOSE_CHECK_INTERVAL_SECONDS = 1;

        /// <summary>
        /// Builds the XAML. A failure there is appended to debug.log under local application data,
        /// shown in a message box and rethrown, so a half-built window is never used.
        /// </summary>
        public MainWindow()
        {
            try
            {
                InitializeComponent();
                
                // Set window icon
                try
                {
                    // The icon is optional: a missing file is skipped, and any load error is
                    // swallowed by the catch below.
                    string iconPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "lorralio.ico");
                    if (System.IO.File.Exists(iconPath))
                    {
                        this.Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri(iconPath));
                    }
                }
                catch
                {
                    // Icon loading failed, continue without it
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // The folder is created first because AppendAllText does not create
                    // directories. Any error while logging is ignored so the message box below
                    // still appears.
                    string debugPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), 
                        "LorraLio", "Launcher", "debug.log");
                    string? debugDir = System.IO.Path.GetDirectoryName(debugPath);
                    if (!string.IsNullOrEmpty(debugDir))
                    {
                        System.IO.Directory.CreateDirectory(debugDir);
                    }
                    System.IO.File.AppendAllText(debugPath, $"[{DateTime.Now:HH:mm:ss.fff}] MAINWINDOW INIT ERROR: {ex.Message}\n{ex.StackTrace}\n");
                }
                catch { }
                MessageBox.Show("XAML initialization error: " + ex.Message + "\n\n" + ex.StackTrace, "LorraLio Launcher - XAML Error");
                // Rethrowing with a bare throw keeps the original stack trace for whatever
                // constructed the window.
                throw;
            }
        }

        /// <summary>
        /// Setup runs here, after the window's content has been rendered, so the first-run message
        /// box and status text appear over a drawn window.
        /// </summary>
        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);

            InitializeApp();
        }

        /// <summary>
        /// Runs the start-up order: settings path, first-run notice, settings load, port list,
        /// initial state, then the three always-on timers. LoadConfig depends on configPath being
        /// set first. If anything throws, the error is shown and any timer not yet started stays
        /// off.
        /// </summary>
        private void InitializeApp()
        {
            try
            {
                // Load logo images
                LoadLogoImages();
                
                // The first-run check below relies on this path. The file only appears once
                // SaveConfig runs during a launch, so the welcome notice shows on every start
                // until the user has launched once.
                configPath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "LorraLio", "lorralio_config.json"
                );

                // Check if this is the first run
                if (!System.IO.File.Exists(configPath))
                {
                    // First run - show welcome message with USB cable prompt
                    MessageBox.Show(
                        "Welcome to LorraLio Launcher!\n\n" +
                        "⚠️  IMPORTANT: Make sure your USB cable is connected to the LorraLio USB-C port before starting the app.\n\n" +
                        "To use LorraLio with your flight simulator:\n" +
                        "1. Connect the USB cable to your LorraLio device\n" +
                        "2. Click the LorraLio Launcher icon on your desktop\n" +
                        "3. Select your simulator and connection type\n" +
                        "4. Click 'Start LorraLio'\n\n" +
                        "The launcher will then connect to your simulator in the background.",
                        "LorraLio Launcher - First Run",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information
                    );
                }

                // Only the config dictionary is filled here; the selection controls keep their
                // XAML defaults.
                LoadConfig();
                RefreshComPorts();

                // Initialize state
                currentState = LauncherState.Initial;
                UpdateUIForState();

                // Polls every second for the bridge exiting; see StatusTimer_Tick for what happens
                // then.
                statusTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                statusTimer.Tick += StatusTimer_Tick;
                statusTimer.Start();

                // Start MSFS close detection timer (always run to detect when MSFS closes)
                msfsCloseDetectionTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(MSFS_CLOSE_CHECK_INTERVAL_SECONDS) };
                // This timer checks currentSimulator and currentState itself on every tick, so it
                // can run from start-up.
                msfsCloseDetectionTimer.Tick += MsfsCloseDetectionTimer_Tick;
                msfsCloseDetectionTimer.Start();

                // Start COM port monitoring timer (checks USB connection and COM port status)
                comPortMonitorTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                // Ticks every 500 ms for the life of the window, rescanning serial ports each
                // time. It only acts in the two USB waiting states.
                comPortMonitorTimer.Tick += ComPortMonitorTimer_Tick;
                comPortMonitorTimer.Start();

                // Show welcome message
                UpdateStatus("Choose the Sim and the Connection you want", "#4cc9f0");
            }
            catch (Exception ex)
            {
                // A message box plus a status line; the window stays open in whatever state setup
                // reached.
                MessageBox.Show("Initialization error: " + ex.Message + "\n\n" + ex.StackTrace, "LorraLio Launcher - Initialization Error");
                UpdateStatus("Initialization error: " + ex.Message, "#e63946");
            }
        }

        /// <summary>
        /// Only writes a status line. If that throws, the catch reports it as a warning.
        /// </summary>
        private void LoadLogoImages()
        {
            try
            {
                UpdateStatus("UI initialized", "#06d6a0");
            }
            catch (Exception ex)
            {
                UpdateStatus("Warning: Could not load logos - " + ex.Message, "#f0b800");
            }
        }

        /// <summary>
        /// Resets config to the four defaults, then overlays every key found in the settings file,
        /// including keys that are not defaults. A read or parse error keeps the defaults and
        /// reports it. A file containing JSON null deserializes to null, and the foreach then
        /// throws into the same catch.
        /// </summary>
        private void LoadConfig()
        {
            config = new Dictionary<string, string>
            {
                { "simulator", "MSFS" },
                { "connection", "USB" },
                { "com_port", "AUTO" },
                { "baud_rate", "115200" }
            };

            if (System.IO.File.Exists(configPath))
            {
                try
                {
                    string json = System.IO.File.ReadAllText(configPath);
                    // A string value is taken as its text and a number (baud_rate) as written, so
                    // SaveConfig writes it back unchanged.
                    foreach (var entry in System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(json)!)
                    {
                        // Example: a file holding {"simulator": "X-Plane", "baud_rate": 9600} sets
                        // simulator to X-Plane and baud_rate to the text 9600, and leaves
                        // connection and com_port at their defaults.
                        config[entry.Key] = entry.Value.ToString();
                    }
                    UpdateStatus("Config loaded", "#06d6a0");
                }
                catch (Exception ex)
                {
                    UpdateStatus("Error loading config: " + ex.Message, "#e63946");
                }
            }
        }

        /// <summary>
        /// Rebuilds the drop-down with AUTO first, then each port found, and selects AUTO. Every
        /// refresh therefore clears any port the user had picked.
        /// </summary>
        private void RefreshComPorts()
        {
            try
            {
                ComPortCombo.Items.Clear();
                ComPortCombo.Items.Add("AUTO");

                try
                {
                    var ports = GetAvailableComPorts();
                    foreach (var port in ports)
                    {
                        ComPortCombo.Items.Add(port);
                    }
                    UpdateStatus($"Found {ports.Count} COM ports", "#06d6a0");
                }
                catch
                {
                    UpdateStatus("COM port detection unavailable", "#f0b800");
                }

                // Index 0 is always AUTO, because it is added before any port.
                ComPortCombo.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                UpdateStatus("Error detecting COM ports: " + ex.Message, "#e63946");
            }
        }

        /// <summary>
        /// Returns the system's serial port names. If that call throws, it returns instead the
        /// ports among COM1 to COM10 that can be opened and closed. It never throws, and an empty
        /// list means nothing was found.
        /// </summary>
        private List<string> GetAvailableComPorts()
        {
            var ports = new List<string>();
            try
            {
                // Try using SerialPort class (works on Windows)
                var portNames = System.IO.Ports.SerialPort.GetPortNames();
                ports.AddRange(portNames);
            }
            catch
            {
                // If SerialPort not available, try alternative method
                try
                {
                    // Try opening COM ports 1-10
                    for (int i = 1; i <= 10; i++)
                    {
                        // In this fallback a port already held open by another program fails to
                        // open and is left out, and ports above COM10 are never found.
                        string portName = $"COM{i}";
                        try
                        {
                            using (var port = new System.IO.Ports.SerialPort(portName))
                            {
                                port.Open();
                                port.Close();
                                ports.Add(portName);
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }
            return ports;
        }

        /// <summary>
        /// Returns a port name only when exactly one serial port exists. Zero ports, several ports
        /// or an error all give null, which ComPortMonitorTimer_Tick takes as the cue to test each
        /// port in turn. Nothing about the port itself is checked.
        /// </summary>
        private string? DetectArduinoComPort()
        {
            try
            {
                // Get all available COM ports
                var allPorts = System.IO.Ports.SerialPort.GetPortNames();
                
                if (allPorts.Length == 0)
                {
                    AddActivityLog("No COM ports available");
                    return null;
                }

                AddActivityLog($"Found {allPorts.Length} COM port(s): {string.Join(", ", allPorts)}");

                // If only one COM port, assume it's Arduino
                if (allPorts.Length == 1)
                {
                    AddActivityLog($"✓ Only one COM port found: {allPorts[0]} - assuming Arduino");
                    return allPorts[0];
                }

                // If multiple ports, try to identify Arduino by checking each one
                AddActivityLog("Multiple COM ports found. Will test each one...");
                
                // Return null to indicate we need to test multiple ports
                return null;
            }
            catch (Exception ex)
            {
                AddActivityLog($"Error detecting COM ports: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Reloads the port list, which also resets the selection to AUTO.
        /// </summary>
        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            RefreshComPorts();
        }

        /// <summary>
        /// One button serves every step, and currentState picks the branch. Initial starts port
        /// detection for USB or launches straight away for WiFi. COMDetectionFailed retries with a
        /// chosen port, ConnectionComplete starts the launch, and MSFSStarting restarts the
        /// simulator wait after a timeout. The switch ignores every other state.
        /// </summary>
        private void LaunchButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Anything other than MSFS or X-Plane counts as StreetRage, and anything other
                // than USB counts as WiFi.
                currentSimulator = RadioMSFS.IsChecked == true ? "MSFS" : 
                                   RadioXPlane.IsChecked == true ? "X-Plane" : "StreetRage";
                currentConnection = RadioUSB.IsChecked == true ? "USB" : "WiFi";
                // A null selection falls back to AUTO. LaunchBridge then omits LORRALIO_COM_PORT.
                // Past Initial, AUTO keeps the port that COM detection found.
                string selectedComPort = ComPortCombo.SelectedItem?.ToString() ?? "AUTO";
                // Example: detection found COM5 and the drop-down still shows AUTO, so the
                // ConnectionComplete click keeps COM5. Picking COM3 before that click replaces it.
                if (currentState == LauncherState.Initial || selectedComPort != "AUTO")
                {
                    currentComPort = selectedComPort;
                }

                // Handle different button clicks based on current state
                switch (currentState)
                {
                    case LauncherState.Initial:
                        // First click: Check for USB device and start COM detection if found
                        if (currentConnection == "USB")
                        {
                            // Only the presence of some serial port is checked here. Which one is
                            // the device is decided later by ComPortMonitorTimer_Tick.
                            var availablePorts = GetAvailableComPorts();
                            if (availablePorts.Count == 0)
                            {
                                // No USB device found - show message and wait for the device
                                AddActivityLog("⚠️ No USB device detected!");
                                AddActivityLog("Please connect your LorraLio device via USB cable before continuing.");
                                UpdateStatus("Please connect your LorraLio device via USB cable", "#f0b800");
                                // The button is disabled in this state. ComPortMonitorTimer_Tick
                                // leaves the state on its own once any port appears.
                                currentState = LauncherState.WaitingForUSBConnection;
                                UpdateUIForState();
                                return;
                            }
                            
                            // USB device found - start COM detection
                            AddActivityLog($"✓ USB device detected! Found {availablePorts.Count} COM port(s): {string.Join(", ", availablePorts)}");
                            // The counters and the manual flag are reset so the monitor tick
                            // starts a fresh auto-detection. Setting the last-attempt time to now
                            // delays the first test by two seconds.
                            currentState = LauncherState.COMDetectionInProgress;
                            comDetectionAttempts = 0;
                            manualComPortRetry = false;
                            lastComDetectionAttemptTime = DateTime.Now;
                            stateStartTime = DateTime.Now;
                            UpdateUIForState();
                        }
                        else
                        {
                            // WiFi connection - skip COM detection
                            currentState = LauncherState.MSFSStarting;
                            stateStartTime = DateTime.Now;
                            UpdateUIForState();
                            // WiFi skips port detection. This save writes the values loaded at
                            // start-up, and StartMSFSAndBridge saves again with the new
                            // selections.
                            SaveConfig();
                            StartMSFSAndBridge();
                        }
                        break;

                    case LauncherState.COMDetectionFailed:
                        // COM detection failed - validate user selection and retry with selected port
                        currentComPort = selectedComPort;
                        
                        // AUTO is refused here because auto-detection has already failed; a named
                        // port must be picked.
                        if (currentComPort == "AUTO")
                        {
                            AddActivityLog("Please select a specific COM port");
                            return;
                        }
                        
                        AddActivityLog($"Retrying COM detection with {currentComPort}...");
                        currentState = LauncherState.COMDetectionInProgress;
                        comDetectionAttempts = 0;
                        // The flag makes the monitor tick skip auto-detection and test only this
                        // one port, up to four times.
                        manualComPortRetry = true;
                        currentComPortIndex = 0;
                        availableComPorts = new List<string> { currentComPort };
                        lastComDetectionAttemptTime = DateTime.Now;
                        stateStartTime = DateTime.Now;
                        UpdateUIForState();
                        break;

                    // The state is set before StartMSFSAndBridge, so the button shows Starting...
                    // and is disabled while the launch runs.
                    case LauncherState.ConnectionComplete:
                        // COM detection succeeded - proceed with MSFS startup
                        currentState = LauncherState.MSFSStarting;
                        stateStartTime = DateTime.Now;
                        UpdateUIForState();
                        SaveConfig();
                        StartMSFSAndBridge();
                        break;

                    // Reached after a timeout or a bridge failure has left the state at
                    // MSFSStarting with the button re-enabled. The simulator is not launched
                    // again; only the wait for its process restarts from now.
                    case LauncherState.MSFSStarting:
                        // Retry button was clicked while stuck on MSFS starting
                        AddActivityLog("=== Retrying MSFS startup ===");
                        msfsLaunchTime = DateTime.Now;
                        // The state is already MSFSStarting, so the button is set directly instead
                        // of through UpdateUIForState.
                        LaunchButton.IsEnabled = false;
                        LaunchButton.Content = "Starting...";
                        
                        // Don't relaunch MSFS - it may already be running
                        // Just restart the waiting loop
                        if (msfsStartupTimer == null)
                        {
                            // The timer is created here or in StartMSFSAndBridge, whichever runs
                            // first, and the handler is attached only then, so restarting never
                            // adds a second Tick handler.
                            msfsStartupTimer = new System.Windows.Threading.DispatcherTimer
                            {
                                Interval = TimeSpan.FromSeconds(MSFS_STARTUP_CHECK_INTERVAL_SECONDS)
                            };
                            msfsStartupTimer.Tick += MsfsStartupTimer_Tick;
                        }
                        msfsStartupTimer.Start();
                        break;
                    
                    default:
                        // In other states, button should be disabled
                        break;
                }
            }
            catch (Exception ex)
            {
                UpdateStatus("Error: " + ex.Message, "#e63946");
                AddActivityLog("ERROR: " + ex.Message);
                // Re-enabling the button lets the user click again in whatever state was reached.
                LaunchButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Tries the Store app link first and an executable search second. LaunchMSFSViaStore
        /// returns true whenever Process.Start does not throw, so the search runs only when that
        /// call throws. If neither starts anything, the bridge is launched at once. The caller
        /// still starts its startup wait afterwards.
        /// </summary>
        private void LaunchMSFS()
        {
            try
            {
                AddActivityLog("Searching for MSFS installation...");

                // Try to launch via Windows Store
                if (LaunchMSFSViaStore())
                {
                    UpdateStatus("MSFS 2024 launched via Windows Store", "#06d6a0");
                    AddActivityLog("MSFS 2024 launched successfully via Windows Store");
                    return;
                }

                // Try to find and launch MSFS executable
                string? msfsPath = FindMSFSInstallation();
                
                // Reached only when the Store launch threw.
                if (!string.IsNullOrEmpty(msfsPath) && System.IO.File.Exists(msfsPath))
                {
                    AddActivityLog("Found MSFS at: " + msfsPath);
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = msfsPath,
                        UseShellExecute = true,
                        CreateNoWindow = false
                    };
                    // Shell execute opens the executable the way a double-click would.
                    msfsProcess = Process.Start(startInfo);
                    
                    if (msfsProcess != null)
                    {
                        UpdateStatus($"MSFS launched (PID: {msfsProcess.Id})", "#06d6a0");
                        AddActivityLog($"MSFS process started with PID: {msfsProcess.Id}");
                        return;
                    }
                }

                UpdateStatus("MSFS not found. Please install Microsoft Flight Simulator.", "#e63946");
                AddActivityLog("ERROR: MSFS not found in any location!");
                
                // Even if MSFS not found, try to launch bridge anyway
                // MSFS might already be running
                startupSequenceTimer?.Stop();
                // This starts the bridge right away, skipping the simulator and SimConnect waits.
                AddActivityLog("Attempting to launch bridge anyway (MSFS may already be running)...");
                LaunchBridge(currentSimulator, currentConnection, currentComPort);
            }
            catch (Exception ex)
            {
                UpdateStatus("Failed to launch MSFS: " + ex.Message, "#e63946");
                AddActivityLog("ERROR launching MSFS: " + ex.Message);
                LaunchButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Asks the shell to open the app by its package app ID through a shell:AppsFolder path,
        /// which needs UseShellExecute. Success only means nothing was thrown. msfsProcess gets
        /// whatever Process.Start returns, and the close check copes with null.
        /// </summary>
        private bool LaunchMSFSViaStore()
        {
            try
            {
                AddActivityLog("Attempting to launch MSFS 2024 via Windows Store...");
                
                // Use shell:AppsFolder command to launch Store app
                string appId = "Microsoft.Limitless_8wekyb3d8bbwe!App";
                string storeCommand = $"shell:AppsFolder\\{appId}";
                
                var startInfo = new ProcessStartInfo
                {
                    FileName = storeCommand,
                    UseShellExecute = true,
                    CreateNoWindow = true
                };
                
                msfsProcess = Process.Start(startInfo);
                AddActivityLog("MSFS 2024 launched via Windows Store");
                
                return true;
            }
            catch (Exception ex)
            {
                AddActivityLog($"Store launch attempt failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns the first executable that exists, trying the Store package folders, then the
        /// steamapps folders, then fixed Program Files and package paths. Returns null when none
        /// exists.
        /// </summary>
        private string? FindMSFSInstallation()
        {
            // Priority 1: Check Windows Store installation (MSFS 2024 default)
            string? storeExe = FindWindowsStoreMSFS();
            // Each source is checked for existence again here, so a lookup helper returning a
            // stale path falls through to the next source.
            if (!string.IsNullOrEmpty(storeExe) && System.IO.File.Exists(storeExe))
            {
                return storeExe;
            }

            // Priority 2: Check Steam installation
            string? steamExe = FindSteamMSFS();
            if (!string.IsNullOrEmpty(steamExe) && System.IO.File.Exists(steamExe))
            {
                return steamExe;
            }

            // Priority 3: Check standard installation directories
            string[] possiblePaths = {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), 
                    "Microsoft Flight Simulator", "flightsimulator.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), 
                    "Microsoft Flight Simulator", "flightsimulator.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), 
                    "Packages", "Microsoft.FlightSimulator_8wekyb3d8bbwe", "LocalCache", 
                    "Packages", "Official", "OneStore", "fs-base", "flightsimulator.exe")
            };

            foreach (string? path in possiblePaths)
            {
                if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
                {
                    return path;
                }
            }

            return null;
        }

        /// <summary>
        /// Checks two fixed layouts under the package's LocalCache folder, the OneStore one first.
        /// Any file-system error gives null.
        /// </summary>
        private string? FindWindowsStoreMSFS()
        {
            try
            {
                // Windows Store installation support (MSFS 2024 default)
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string packagesPath = System.IO.Path.Combine(localAppData, "Packages", 
                    "Microsoft.FlightSimulator_8wekyb3d8bbwe", "LocalCache", "Packages", 
                    "Official", "OneStore", "fs-base", "flightsimulator.exe");

                if (System.IO.File.Exists(packagesPath))
                {
                    return packagesPath;
                }

                // Try alternative path (newer versions)
                string altPath = System.IO.Path.Combine(localAppData, "Packages", 
                    "Microsoft.FlightSimulator_8wekyb3d8bbwe", "LocalCache", "Packages", 
                    "Official", "fs-base", "flightsimulator.exe");

                if (System.IO.File.Exists(altPath))
                {
                    return altPath;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Checks the steamapps folder under the x86 Program Files first, then the 64-bit one. Any
        /// error gives null.
        /// </summary>
        private string? FindSteamMSFS()
        {
            try
            {
                // Check Steam apps directory
                string[] steamPaths = {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), 
                        "Steam", "steamapps", "common", "Microsoft Flight Simulator", "flightsimulator.exe"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), 
                        "Steam", "steamapps", "common", "Microsoft Flight Simulator", "flightsimulator.exe")
                };

                foreach (string? path in steamPaths)
                {
                    if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
                    {
                        return path;
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Returns true for the first live process found: first by exact names, then any process
        /// whose lower-cased name contains flight or simulator. A process whose details cannot be
        /// read is skipped by the inner catches, and the match is logged.
        /// </summary>
        private bool IsMSFSRunning()
        {
            try
            {
                // Check for various MSFS process names
                string[] msfsProcessNames = { "FlightSimulator", "FlightSimulator2024", "Microsoft.FlightSimulator", "fs-base-wasm", "fsx" };
                
                foreach (string procName in msfsProcessNames)
                {
                    try
                    {
                        // GetProcessesByName takes names without the .exe extension.
                        Process[] procs = Process.GetProcessesByName(procName);
                        if (procs.Length > 0)
                        {
                            foreach (var proc in procs)
                            {
                                if (!proc.HasExited)
                                {
                                    AddActivityLog($"✓ Detected MSFS process: {procName} (PID: {proc.Id})");
                                    return true;
                                }
                            }
                        }
                    }
                    catch { }
                }
                
                // Also check for any process with "Flight" or "Simulator" in the name
                try
                {
                    // Reached only when no exact name matched. It scans every process, so for
                    // example a name such as MyFlightLog lower-cases to a match.
                    Process[] allProcesses = Process.GetProcesses();
                    foreach (var proc in allProcesses)
                    {
                        try
                        {
                            string procName = proc.ProcessName.ToLower();
                            if (procName.Contains("flight") || procName.Contains("simulator"))
                            {
                                if (!proc.HasExited)
                                {
                                    AddActivityLog($"✓ Detected MSFS-like process: {proc.ProcessName} (PID: {proc.Id})");
                                    return true;
                                }
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }
            catch (Exception ex)
            {
                AddActivityLog($"Error checking MSFS process: {ex.Message}");
            }
            
            return false;
        }

        /// <summary>
        /// Finds the bridge script and a Python command, starts Python on the script with the
        /// settings passed as LORRALIO_ environment variables, and streams its stdout and stderr
        /// into the activity log. Each failure re-enables the button and returns without changing
        /// currentState. Every output line raises bridgeOutputLineCount, which the data-flow and
        /// health ticks read as bridge activity.
        /// </summary>
        private void LaunchBridge(string simulator, string connection, string comPort)
        {
            try
            {
                AddActivityLog("Searching for Python bridge script...");
                
                string? bridgeScript = FindBridgeScript();

                if (string.IsNullOrEmpty(bridgeScript) || !System.IO.File.Exists(bridgeScript))
                {
                    UpdateStatus("Bridge script not found. Please ensure msfs_usb_bridge_Dec1.py is installed.", "#e63946");
                    AddActivityLog("ERROR: Bridge script not found!");
                    LaunchButton.IsEnabled = true;
                    return;
                }

                AddActivityLog("Found bridge script at: " + bridgeScript);
                UpdateStatus("Starting bridge: " + Path.GetFileName(bridgeScript), "#f0b800");

                AddActivityLog("Checking for Python installation...");
                string? pythonPath = FindPython();
                
                if (string.IsNullOrEmpty(pythonPath))
                {
                    UpdateStatus("Python not found! Please install Python 3.8+ from python.org", "#e63946");
                    AddActivityLog("ERROR: Python executable not found in PATH or common locations!");
                    AddActivityLog("Please install Python from https://www.python.org/downloads/");
                    AddActivityLog("Download from: https://www.python.org/downloads/");
                    AddActivityLog("Make sure to check 'Add Python to PATH' during installation!");
                    LaunchButton.IsEnabled = true;
                    return;
                }

                AddActivityLog($"✅ Python found: {pythonPath}");
                
                // UseShellExecute must be false for the redirection and EnvironmentVariables to
                // take effect. With the script's folder as working directory, relative paths in
                // the script resolve next to it.
                var startInfo = new ProcessStartInfo
                {
                    FileName = pythonPath,
                    // Pass all configuration via environment variables (more reliable than command-line args)
                    Arguments = $"\"{bridgeScript}\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WorkingDirectory = System.IO.Path.GetDirectoryName(bridgeScript)
                };
                
                // Add ALL environment variables that the bridge needs
                startInfo.EnvironmentVariables["LORRALIO_SIMULATOR"] = simulator;
                startInfo.EnvironmentVariables["LORRALIO_CONNECTION"] = connection;
                startInfo.EnvironmentVariables["LORRALIO_TEST_MODE"] = "AUTO"; // Always use AUTO mode
                
                // Add COM port if not AUTO
                if (comPort != "AUTO")
                {
                    // With AUTO the variable is left unset, not set to AUTO.
                    startInfo.EnvironmentVariables["LORRALIO_COM_PORT"] = comPort;
                }
                
                AddActivityLog($"Starting Python bridge with: Simulator={simulator}, Connection={connection}, COM={comPort}");

                try
                {
                    // A bare python.exe that is not on PATH makes Process.Start throw, and that
                    // lands in this catch.
                    bridgeProcess = Process.Start(startInfo);
                }
                catch (Exception pythonEx)
                {
                    UpdateStatus("Failed to start Python process: " + pythonEx.Message, "#e63946");
                    AddActivityLog($"ERROR: Could not start Python: {pythonEx.Message}");
                    LaunchButton.IsEnabled = true;
                    return;
                }

                // Process.Start can also return null without throwing, and that is reported like a
                // start failure.
                if (bridgeProcess != null)
                {
                    UpdateStatus($"Bridge started (PID: {bridgeProcess.Id})", "#06d6a0");
                    AddActivityLog($"Python bridge process started with PID: {bridgeProcess.Id}");
                    
                    // Read output in background with UI thread marshaling
                    bridgeProcess.OutputDataReceived += (s, e) => 
                    {
                        // These handlers run on thread-pool threads. Dispatcher.Invoke moves the
                        // log write and the counter increment onto the UI thread, where the timers
                        // read the counter. Empty lines and the null sent at end of stream are not
                        // counted.
                        if (!string.IsNullOrEmpty(e.Data))
                        {
                            Dispatcher.Invoke(() =>
                            {
                                AddActivityLog($"[Bridge] {e.Data}");
                                bridgeOutputLineCount++; // Track bridge activity
                            });
                        }
                    };
                    bridgeProcess.ErrorDataReceived += (s, e) => 
                    {
                        if (!string.IsNullOrEmpty(e.Data))
                        {
                            Dispatcher.Invoke(() =>
                            {
                                AddActivityLog($"[Bridge ERROR] {e.Data}");
                                bridgeOutputLineCount++; // Track bridge activity (even errors)
                            });
                        }
                    };
                    // The asynchronous reads start only after both handlers are attached, so no
                    // line arrives without a handler.
                    bridgeProcess.BeginOutputReadLine();
                    bridgeProcess.BeginErrorReadLine();

                    // The button stays disabled while the bridge runs; only the failure paths and
                    // timeout paths re-enable it.
                    LaunchButton.IsEnabled = false;
                    LaunchButton.Content = "Running...";
                }
                else
                {
                    UpdateStatus("Failed to start bridge process", "#e63946");
                    AddActivityLog("ERROR: Failed to start bridge process");
                    LaunchButton.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                UpdateStatus("Failed to launch bridge: " + ex.Message, "#e63946");
                AddActivityLog("ERROR launching bridge: " + ex.Message + "\n" + ex.StackTrace);
                LaunchButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Looks in the app folder and up to three parent levels, then the user profile, desktop,
        /// documents and roaming app data. Returns the first existing file, or null.
        /// </summary>
        private string? FindBridgeScript()
        {
            string[] searchPaths = {
                // Try relative paths
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "msfs_usb_bridge_Dec1.py"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "msfs_usb_bridge_Dec1.py"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "msfs_usb_bridge_Dec1.py"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "msfs_usb_bridge_Dec1.py"),
                
                // Try user profile paths
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), 
                    "msfs_usb_bridge_Dec1.py"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), 
                    "msfs_usb_bridge_Dec1.py"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), 
                    "msfs_usb_bridge_Dec1.py"),
                
                // Try application data
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 
                    "LorraLio", "msfs_usb_bridge_Dec1.py")
            };

            // The first match wins and is also shown in the status line.
            foreach (string path in searchPaths)
            {
                if (System.IO.File.Exists(path))
                {
                    UpdateStatus("Found bridge script at: " + path, "#4cc9f0");
                    return path;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first candidate that passes. A name that is not a rooted path is returned
        /// without any check and left to the PATH lookup at Process.Start; a rooted path must
        /// exist. An exception while checking one candidate is logged and the next is tried.
        /// </summary>
        private string? FindPython()
        {
            // First, try common Python installation locations
            string[] searchPaths = {
                // Try standard Python paths
                "python.exe",
                "python3.exe",
                
                // Try common installation directories
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), 
                    "Python311", "python.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), 
                    "Python310", "python.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), 
                    "Python39", "python.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), 
                    "Python38", "python.exe"),
                
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), 
                    "Python311", "python.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), 
                    "Python310", "python.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), 
                    "Python39", "python.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), 
                    "Python38", "python.exe"),
                
                // Try user's app data
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 
                    "Python", "python.exe"),
                
                // Try per-user Python installations
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), 
                    "Programs", "Python", "Python311", "python.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), 
                    "Programs", "Python", "Python310", "python.exe")
            };

            foreach (string path in searchPaths)
            {
                try
                {
                    if (!Path.IsPathRooted(path))
                    {
                        // This is a simple command name like "python.exe", skip detailed check
                        // Process.Start will resolve it from PATH
                        AddActivityLog($"Trying Python from PATH: {path}");
                        return path;
                    }

                    if (System.IO.File.Exists(path))
                    {
                        AddActivityLog($"Found Python at: {path}");
                        return path;
                    }
                }
                catch (Exception ex)
                {
                    AddActivityLog($"Error checking {path}: {ex.Message}");
                }
            }

            return null;
        }

        /// <summary>
        /// Writes the four keys as JSON text built by string interpolation, creating the folder
        /// first. The string values are placed inside quotes as they are. baud_rate is written
        /// bare, so it must hold number text for LoadConfig to parse the file next time. Errors
        /// only reach the status line.
        /// </summary>
        private void SaveConfig()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(configPath)!);
                // Example: with the defaults this writes simulator MSFS, connection USB and
                // com_port AUTO as strings, and baud_rate 115200 as a number.
                var json = $@"{{
  ""simulator"": ""{config["simulator"]}"",
  ""connection"": ""{config["connection"]}"",
  ""com_port"": ""{config["com_port"]}"",
  ""baud_rate"": {config["baud_rate"]}
}}";
                System.IO.File.WriteAllText(configPath, json);
            }
            catch (Exception ex)
            {
                UpdateStatus("Error saving config: " + ex.Message, "#e63946");
            }
        }

        /// <summary>
        /// Acts only once the held bridge has exited. With data flowing, the launcher stops its
        /// timers and closes. In a startup state it reports the exit, returns to Initial and clears
        /// the handle, so the report is not repeated every second. With a null handle it does
        /// nothing.
        /// </summary>
        private void StatusTimer_Tick(object? sender, EventArgs e)
        {
            try
            {
                if (bridgeProcess != null && bridgeProcess.HasExited)
                {
                    // If we're in DataFlowActive or Complete state, closing LorraLio Launcher is expected
                    if (currentState == LauncherState.DataFlowActive || currentState == LauncherState.Complete)
                    {
                        // The other timers are stopped before Close so none of them ticks during
                        // shutdown; OnClosed stops them again and kills nothing, since the bridge
                        // has already exited.
                        AddActivityLog("Flight data disconnected - closing LorraLio Launcher");
                        statusTimer?.Stop();
                        comPortMonitorTimer?.Stop();
                        dataFlowCheckTimer?.Stop();
                        minimizeTimer?.Stop();
                        bridgeHealthTimer?.Stop();
                        msfsCloseDetectionTimer?.Stop();
                        Dispatcher.Invoke(() => Close());
                    }
                    // Otherwise, if we're still in startup, show error
                    else if (currentState != LauncherState.Initial)
                    {
                        // Reached in any state except Initial, DataFlowActive and Complete. In
                        // Initial an exited bridge is ignored, for example one left running after
                        // a data-flow timeout.
                        UpdateStatus("Bridge stopped unexpectedly", "#e63946");
                        AddActivityLog("Bridge process exited during startup");
                        LaunchButton.IsEnabled = true;
                        // BridgeHealthTimer_Tick treats a null handle like an exited one, so its
                        // failure count and relaunch still run after this clears the handle.
                        currentState = LauncherState.Initial;
                        UpdateUIForState();
                        bridgeProcess = null;
                    }
                }
            }
            catch (Exception ex)
            {
                AddActivityLog("Status timer error: " + ex.Message);
            }
        }

        /// <summary>
        /// Closes the launcher once the simulator is gone, checked only in MSFS sessions with data
        /// flowing. The simulator counts as running while the held process has not exited, or while
        /// any process has one of the listed names.
        /// </summary>
        private void MsfsCloseDetectionTimer_Tick(object? sender, EventArgs e)
        {
            try
            {
                // Only check MSFS sessions in DataFlowActive or Complete state
                if (currentSimulator != "MSFS" || (currentState != LauncherState.DataFlowActive && currentState != LauncherState.Complete))
                {
                    return;
                }

                // Check if MSFS is still running
                bool stillRunning = false;
                
                // First check if our stored process is still running
                if (msfsProcess != null)
                {
                    // If HasExited throws, the process counts as not running and the name search
                    // below decides.
                    try
                    {
                        stillRunning = !msfsProcess.HasExited;
                    }
                    catch
                    {
                        stillRunning = false;
                    }
                }

                // Also check for any MSFS process by name (in case it was relaunched or restarted)
                if (!stillRunning)
                {
                    // Only these exact names count here; the flight/simulator substring scan in
                    // IsMSFSRunning is not used.
                    string[] msfsProcessNames = { "FlightSimulator", "FlightSimulator2024", "Microsoft.FlightSimulator", "fs-base-wasm", "msfs", "fsx" };
                    
                    foreach (string procName in msfsProcessNames)
                    {
                        try
                        {
                            Process[] procs = Process.GetProcessesByName(procName);
                            if (procs.Length > 0)
                            {
                                stillRunning = true;
                                break;
                            }
                        }
                        catch { }
                    }
                }

                // If MSFS is not running, close LorraLio Launcher
                if (!stillRunning)
                {
                    // After the timers stop, Close runs OnClosed, which kills the bridge if one is
                    // held.
                    AddActivityLog("✓ MSFS closed - closing LorraLio Launcher");
                    statusTimer?.Stop();
                    comPortMonitorTimer?.Stop();
                    dataFlowCheckTimer?.Stop();
                    minimizeTimer?.Stop();
                    bridgeHealthTimer?.Stop();
                    msfsCloseDetectionTimer?.Stop();
                    Dispatcher.Invoke(() => Close());
                }
            }
            catch (Exception ex)
            {
                AddActivityLog("MSFS close detection error: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets the status line in the given hex colour and appends the same text to the log.
        /// Dispatcher.Invoke runs the update synchronously, inline when already on the UI thread,
        /// so it is done when this returns. A colour string ColorConverter cannot parse throws out
        /// of the delegate.
        /// </summary>
        private void UpdateStatus(string message, string color)
        {
            Dispatcher.Invoke(() =>
            {
                StatusText.Text = message;
                StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
                LogText.Text += $"[{DateTime.Now:HH:mm:ss}] {message}\n";

                // Keep the log from growing too large
                if (LogText.Text.Length > 2000)
                {
                    // Past 2000 characters only the last 1000 are kept. Example: a 2040-character
                    // log becomes Substring(1040), which may start mid-line.
                    LogText.Text = LogText.Text.Substring(LogText.Text.Length - 1000);
                }
            });
        }

        /// <summary>
        /// Same log append and trimming as UpdateStatus, without touching the status line.
        /// </summary>
        private void AddActivityLog(string message)
        {
            Dispatcher.Invoke(() =>
            {
                LogText.Text += $"[{DateTime.Now:HH:mm:ss}] {message}\n";

                // Keep the log from growing too large
                if (LogText.Text.Length > 2000)
                {
                    LogText.Text = LogText.Text.Substring(LogText.Text.Length - 1000);
                }
            });
        }

        /// <summary>
        /// Applies the button text, colour and enabled flag and the status text for currentState,
        /// and for most states adds a log line on every call. The drop-down is enabled only in
        /// Initial and COMDetectionFailed. The radio buttons are enabled only in Initial and
        /// disabled only in WaitingForUSBConnection; other states leave them as they were.
        /// </summary>
        private void UpdateUIForState()
        {
            // Ensure this runs on UI thread
            Dispatcher.Invoke(() =>
            {
                switch (currentState)
                {
                    case LauncherState.Initial:
                        LaunchButton.Content = "Launch LorraLio";
                        LaunchButton.Background = new System.Windows.Media.SolidColorBrush(
                            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#06d6a0"));
                        LaunchButton.IsEnabled = true;
                        StatusText.Text = "Select your sim and options. Then click \"Launch LorraLio\"";
                        StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#4cc9f0"));
                        ComPortCombo.IsEnabled = true;
                        RadioMSFS.IsEnabled = true; RadioXPlane.IsEnabled = true; RadioStreetRage.IsEnabled = true;
                        RadioUSB.IsEnabled = true; RadioWiFi.IsEnabled = true;
                        break;

                    case LauncherState.WaitingForUSBConnection:
                        LaunchButton.Content = "Waiting for USB...";
                        LaunchButton.Background = new System.Windows.Media.SolidColorBrush(
                            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#808080"));
                        LaunchButton.IsEnabled = false;
                        StatusText.Text = "Make sure your sim is connected to LorraLio by USB before starting. Click Start when ready.";
                        StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#f0b800"));
                        // Logged on each call, so re-entering this state logs again.
                        AddActivityLog("Waiting for USB device to be connected...");
                        ComPortCombo.IsEnabled = false;
                        RadioMSFS.IsEnabled = false; RadioXPlane.IsEnabled = false; RadioStreetRage.IsEnabled = false;
                        RadioUSB.IsEnabled = false; RadioWiFi.IsEnabled = false;
                        break;

                    case LauncherState.COMDetectionInProgress:
                        LaunchButton.Content = "Please wait...";
                        LaunchButton.Background = new System.Windows.Media.SolidColorBrush(
                            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#808080"));
                        LaunchButton.IsEnabled = false;
                        StatusText.Text = "Detecting COM port...";
                        StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#f0b800"));
                        // Repeats each time detection restarts, including manual retries.
                        AddActivityLog("Auto-detecting COM port...");
                        ComPortCombo.IsEnabled = false;
                        break;

                    case LauncherState.COMDetectionFailed:
                        LaunchButton.Content = "Try another";
                        LaunchButton.Background = new System.Windows.Media.SolidColorBrush(
                            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#06d6a0"));
                        LaunchButton.IsEnabled = true;
                        StatusText.Text = "The Launcher couldn't automatically detect a COM port. Select one.";
                        StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#f0b800"));
                        ComPortCombo.IsEnabled = true;
                        AddActivityLog("Please select a COM port from the dropdown");
                        break;

                    case LauncherState.ConnectionComplete:
                        LaunchButton.Content = "Launch LorraLio";
                        LaunchButton.Background = new System.Windows.Media.SolidColorBrush(
                            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#06d6a0"));
                        LaunchButton.IsEnabled = true;
                        StatusText.Text = "Connection complete. Click \"Launch LorraLio\" to start.";
                        StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#06d6a0"));
                        AddActivityLog("✓ COM port connection successful");
                        ComPortCombo.IsEnabled = false;
                        break;

                    case LauncherState.MSFSStarting:
                        LaunchButton.Content = "Starting...";
                        LaunchButton.Background = new System.Windows.Media.SolidColorBrush(
                            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#808080"));
                        LaunchButton.IsEnabled = false;
                        StatusText.Text = "MSFS is starting. Please wait...";
                        StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#f0b800"));
                        AddActivityLog("Launching MSFS and Python bridge...");
                        break;

                    case LauncherState.WaitingForSimConnect:
                        LaunchButton.Content = "Initializing...";
                        LaunchButton.Background = new System.Windows.Media.SolidColorBrush(
                            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#808080"));
                        LaunchButton.IsEnabled = false;
                        StatusText.Text = "MSFS detected. Waiting for SimConnect to initialize...";
                        StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#f0b800"));
                        AddActivityLog("MSFS is running, waiting for SimConnect...");
                        break;

                    case LauncherState.WaitingForDataFlow:
                        LaunchButton.Content = "Waiting...";
                        LaunchButton.Background = new System.Windows.Media.SolidColorBrush(
                            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#808080"));
                        LaunchButton.IsEnabled = false;
                        StatusText.Text = "Waiting for flight data...";
                        StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#f0b800"));
                        break;

                    case LauncherState.DataFlowActive:
                        LaunchButton.Content = "Have a good flight!";
                        LaunchButton.Background = new System.Windows.Media.SolidColorBrush(
                            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#06d6a0"));
                        LaunchButton.IsEnabled = false;
                        StatusText.Text = "Have a good flight!";
                        StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#06d6a0"));
                        AddActivityLog("✓ Data flow active - LorraLio is running!");
                        dataFlowDetected = true;
                        break;

                    case LauncherState.Complete:
                        AddActivityLog("Minimizing launcher in 4 seconds...");
                        break;
                }
            });
        }

        /// <summary>
        /// Rescans ports every 500 ms. First it moves WaitingForUSBConnection to
        /// COMDetectionInProgress once any port exists. Then, only in COMDetectionInProgress and at
        /// least two seconds after the last attempt, it tests one port per tick. The first auto
        /// attempt accepts a lone port outright. Otherwise the list of ports is tested in order,
        /// wrapping round, until a test passes or a full pass ends with four or more attempts.
        /// </summary>
        private void ComPortMonitorTimer_Tick(object? sender, EventArgs e)
        {
            try
            {
                // Check if USB device is connected
                var availablePorts = GetAvailableComPorts();
                
                // If we're waiting for USB connection and a device is now available
                if (currentState == LauncherState.WaitingForUSBConnection && availablePorts.Count > 0)
                {
                    AddActivityLog($"✓ USB device detected! Found {availablePorts.Count} COM port(s)");
                    // Auto-start COM detection now that USB is connected
                    currentState = LauncherState.COMDetectionInProgress;
                    comDetectionAttempts = 0;
                    manualComPortRetry = false;
                    lastComDetectionAttemptTime = DateTime.Now;
                    stateStartTime = DateTime.Now;
                    UpdateUIForState();
                }
                
                // Only perform COM port detection if in COMDetectionInProgress state
                if (currentState != LauncherState.COMDetectionInProgress)
                {
                    return;
                }

                // Check if enough time has elapsed since last attempt (2 second delay between attempts)
                var timeSinceLastAttempt = (DateTime.Now - lastComDetectionAttemptTime).TotalSeconds;
                // With 500 ms ticks and a two-second gap, roughly one tick in four runs a test.
                if (timeSinceLastAttempt < COM_DETECTION_ATTEMPT_INTERVAL_SECONDS)
                {
                    return; // Wait before attempting next COM port detection
                }

                // Auto-detect COM port on the first attempt
                if (comDetectionAttempts == 0 && !manualComPortRetry)
                {
                    // Skipped for a manual retry, whose single-port list LaunchButton_Click has
                    // already set.
                    AddActivityLog("Step 1: Detecting Arduino device...");
                    
                    string? arduinoPort = DetectArduinoComPort();
                    if (!string.IsNullOrEmpty(arduinoPort))
                    {
                        // The lone port replaces whatever the user picked, AUTO included.
                        currentComPort = arduinoPort;
                        AddActivityLog($"✓ Arduino detected on {currentComPort}!");
                        currentState = LauncherState.ConnectionComplete;
                        UpdateUIForState();
                        return;
                    }
                    
                    // If Arduino not found, use all available ports
                    availableComPorts = new List<string>(availablePorts);
                    // The list is copied from this tick's scan and not rebuilt afterwards, so
                    // ports that appear later are not tested until detection restarts.
                    currentComPortIndex = 0;
                    
                    AddActivityLog($"Arduino not found by VID/PID. Testing {availableComPorts.Count} available port(s): {string.Join(", ", availableComPorts)}");
                }

                // Increment attempt counter and record time
                comDetectionAttempts++;
                // The time is recorded before the test, so the two-second gap runs from the start
                // of this attempt.
                lastComDetectionAttemptTime = DateTime.Now;
                AddActivityLog($"COM detection attempt {comDetectionAttempts}/{MAX_COM_DETECTION_ATTEMPTS}...");

                // Try to connect to next COM port
                if (availableComPorts.Count > 0 && currentComPortIndex < availableComPorts.Count)
                {
                    currentComPort = availableComPorts[currentComPortIndex];
                    // TestCOMConnection passes any port that opens, so the first openable port in
                    // the list is accepted.
                    AddActivityLog($"Testing port {currentComPortIndex + 1}/{availableComPorts.Count}: {currentComPort}...");
                    
                    // Try to open and test this COM port
                    if (TestCOMConnection(currentComPort))
                    {
                        AddActivityLog($"✓ Successfully connected to {currentComPort}!");
                        // COM detection successful - transition to ConnectionComplete state
                        currentState = LauncherState.ConnectionComplete;
                        UpdateUIForState();
                    }
                    else
                    {
                        AddActivityLog($"✗ {currentComPort} is not the Arduino port, trying next...");
                        // Example with three ports that all fail: attempts 1 to 3 end the first
                        // pass with 3 below 4, so the index wraps to 0. Attempts 4 to 6 end the
                        // second pass, and 6 reaches the limit, so detection fails. With one port
                        // it fails on attempt 4.
                        currentComPortIndex++;
                        
                        // Check if we've tested all COM ports
                        if (currentComPortIndex >= availableComPorts.Count)
                        {
                            // Tested all ports - check if we've exhausted all attempts
                            if (comDetectionAttempts >= MAX_COM_DETECTION_ATTEMPTS)
                            {
                                // All attempts exhausted - show Try another button
                                AddActivityLog($"✗ Failed to detect Arduino on any COM port after {MAX_COM_DETECTION_ATTEMPTS} attempts");
                                AddActivityLog($"Tested ports: {string.Join(", ", availableComPorts)}");
                                currentState = LauncherState.COMDetectionFailed;
                                UpdateUIForState();
                            }
                            else
                            {
                                // Retry by resetting to first port
                                currentComPortIndex = 0;
                            }
                        }
                    }
                }
                else if (availableComPorts.Count == 0)
                {
                    // An empty list means the scan at attempt 0 found nothing. Later ticks only
                    // add attempts until the fourth, because the list is not rebuilt.
                    AddActivityLog("No COM ports found");
                    
                    // Check if we've exhausted all attempts
                    if (comDetectionAttempts >= MAX_COM_DETECTION_ATTEMPTS)
                    {
                        AddActivityLog($"✗ No COM ports detected after {MAX_COM_DETECTION_ATTEMPTS} attempts");
                        currentState = LauncherState.COMDetectionFailed;
                        UpdateUIForState();
                    }
                }
            }
            catch (Exception ex)
            {
                AddActivityLog($"COM monitor error: {ex.Message}");
            }
        }

        /// <summary>
        /// Opens the port at 115200 baud, writes an empty line, waits, and logs up to 50 characters
        /// of any reply. Returns true whenever Open succeeds, reply or not. Failing to open, for
        /// example on a busy or missing port, returns false. It runs on the UI thread and blocks it
        /// for at least 300 ms when the port opens.
        /// </summary>
        private bool TestCOMConnection(string comPort)
        {
            try
            {
                // Try to open the COM port
                using (var port = new System.IO.Ports.SerialPort(comPort, 115200))
                {
                    port.Open();
                    Thread.Sleep(100); // Give it a moment to connect
                    
                    // Set timeouts so read operations don't block
                    port.WriteTimeout = 500;
                    port.ReadTimeout = 500;
                    
                    // Try to send a test command and see if we get a response
                    try
                    {
                        port.WriteLine("");  // Send empty line to trigger any response
                        Thread.Sleep(200);   // Wait for response
                        
                        if (port.BytesToRead > 0)
                        {
                            string response = port.ReadExisting();
                            // An empty reply is not logged; a reply longer than 50 characters is
                            // cut for the log.
                            AddActivityLog($"Arduino response on {comPort}: {response.Substring(0, Math.Min(50, response.Length))}");
                        }
                    }
                    catch { }
                    
                    // Write or read errors were swallowed above, so reaching here means the port
                    // opened, and that alone is a pass.
                    port.Close();
                    return true;
                }
            }
            catch (Exception ex)
            {
                AddActivityLog($"COM port test failed for {comPort}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Stores the chosen simulator, connection and port in config and saves them, then
        /// branches. For MSFS it launches the simulator and starts the three-second startup wait,
        /// which leads to the SimConnect wait and only then to the bridge. For any other simulator
        /// it starts the bridge and data-flow monitoring at once, without bridge health monitoring.
        /// </summary>
        private void StartMSFSAndBridge()
        {
            try
            {
                // Save current configuration to config dictionary
                config["simulator"] = currentSimulator;
                config["connection"] = currentConnection;
                config["com_port"] = currentComPort;
                
                // Save to file
                SaveConfig();

                // Only the MSFS choice starts a simulator; X-Plane and StreetRage launch nothing
                // but the bridge.
                if (currentSimulator == "MSFS")
                {
                    AddActivityLog("=== MSFS Startup Sequence ===");
                    AddActivityLog("Step 1: Launching Microsoft Flight Simulator...");
                    
                    // Update state to show we're starting MSFS
                    currentState = LauncherState.MSFSStarting;
                    msfsLaunchTime = DateTime.Now;
                    UpdateUIForState();
                    
                    // LaunchMSFS may start the bridge itself when no launch path worked, but the
                    // startup wait below still runs.
                    LaunchMSFS();
                    
                    // Start monitoring for MSFS to fully load before launching bridge
                    if (msfsStartupTimer == null)
                    {
                        msfsStartupTimer = new System.Windows.Threading.DispatcherTimer
                        {
                            Interval = TimeSpan.FromSeconds(MSFS_STARTUP_CHECK_INTERVAL_SECONDS)
                        };
                        msfsStartupTimer.Tick += MsfsStartupTimer_Tick;
                    }
                    
                    msfsStartupTimer.Start();
                    AddActivityLog("Waiting for MSFS to start (this may take 3-4 minutes)...");
                }
                else
                {
                    AddActivityLog("Starting bridge...");
                    LaunchBridge(currentSimulator, currentConnection, currentComPort);
                    
                    // Start monitoring for data flow
                    StartDataFlowMonitoring();
                }
            }
            catch (Exception ex)
            {
                UpdateStatus("Error starting: " + ex.Message, "#e63946");
                AddActivityLog("ERROR: " + ex.Message);
                LaunchButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Polls every three seconds for a simulator process. On detection it stops itself,
        /// switches to WaitingForSimConnect and starts the SimConnect wait. Otherwise it logs
        /// progress, and after 300 s it stops and leaves a Retry MSFS button in MSFSStarting.
        /// </summary>
        private void MsfsStartupTimer_Tick(object? sender, EventArgs e)
        {
            try
            {
                var elapsed = DateTime.Now - msfsLaunchTime;
                
                // Check if MSFS is running
                if (IsMSFSRunning())
                {
                    msfsStartupTimer?.Stop();
                    AddActivityLog($"✓ MSFS detected running after {elapsed.TotalSeconds:F0} seconds!");
                    
                    // Now wait for SimConnect to initialize
                    AddActivityLog("Step 2: Waiting for SimConnect to initialize (30 seconds)...");
                    currentState = LauncherState.WaitingForSimConnect;
                    msfsDetectedTime = DateTime.Now; // Store this time for SimConnect wait loop
                    UpdateUIForState();
                    
                    // Start long wait for MSFS to fully load after being detected
                    if (simConnectWaitTimer == null)
                    {
                        simConnectWaitTimer = new System.Windows.Threading.DispatcherTimer
                        {
                            Interval = TimeSpan.FromSeconds(SIMCONNECT_CHECK_INTERVAL_SECONDS)
                        };
                        simConnectWaitTimer.Tick += SimConnectWaitTimer_Tick;
                    }
                    // Reusing one timer keeps a single Tick handler, even when a retry comes back
                    // through here.
                    simConnectWaitTimer.Start();
                }
                else
                {
                    // Still waiting for MSFS to start - check for timeout
                    if ((int)elapsed.TotalSeconds % 15 == 0) // Update every 15 seconds
                    {
                        // Logged only on ticks whose whole elapsed seconds is a multiple of 15.
                        // With three-second ticks that is 15 s, 30 s and so on, while a drifted
                        // tick at 16 s logs nothing.
                        AddActivityLog($"Waiting for MSFS... ({elapsed.TotalSeconds:F0}s elapsed)");
                    }
                    
                    // The timeout is checked only while no process has been found.
                    if (elapsed.TotalSeconds > MSFS_STARTUP_TIMEOUT_SECONDS)
                    {
                        msfsStartupTimer?.Stop();
                        AddActivityLog($"✗ Timeout waiting for MSFS to start ({MSFS_STARTUP_TIMEOUT_SECONDS/60} minutes elapsed)");
                        UpdateStatus("MSFS startup timeout - Click 'Retry' to try again", "#e63946");
                        LaunchButton.IsEnabled = true;
                        // Leaving the state at MSFSStarting is what makes LaunchButton_Click's
                        // retry branch respond to the next click.
                        LaunchButton.Content = "Retry MSFS";
                        
                        // Keep state as MSFSStarting so button remains clickable for retry
                        currentState = LauncherState.MSFSStarting;
                    }
                }
            }
            catch (Exception ex)
            {
                AddActivityLog($"MSFS startup check error: {ex.Message}");
            }
        }

        /// <summary>
        /// Waits a fixed 240 s from simulator detection, checking every two seconds, then starts
        /// the bridge with data-flow and health monitoring. Readiness is judged from elapsed time
        /// alone; SimConnect itself is not probed.
        /// </summary>
        private void SimConnectWaitTimer_Tick(object? sender, EventArgs e)
        {
            try
            {
                var elapsed = DateTime.Now - msfsDetectedTime;
                
                // Update status every 30 seconds with countdown
                if ((int)elapsed.TotalSeconds % 30 == 0)
                {
                    // Example: a tick at 60 s elapsed logs 180s remaining; one at 270 s logs the
                    // loaded message instead.
                    int remaining = SIMCONNECT_MIN_WAIT_SECONDS - (int)elapsed.TotalSeconds;
                    if (remaining > 0)
                    {
                        AddActivityLog($"Waiting for MSFS to fully load... ({remaining}s remaining)");
                    }
                    else
                    {
                        AddActivityLog($"MSFS loaded. Initializing SimConnect... ({elapsed.TotalSeconds:F0}s elapsed)");
                    }
                }
                
                // After minimum wait period (240 seconds = 4 minutes), assume MSFS is ready for SimConnect
                if (elapsed.TotalSeconds >= SIMCONNECT_MIN_WAIT_SECONDS)
                {
                    // Stopping first keeps the next tick from launching a second bridge.
                    simConnectWaitTimer?.Stop();
                    AddActivityLog($"✓ MSFS fully loaded after {elapsed.TotalSeconds:F0} seconds");
                    AddActivityLog("Step 3: Starting bridge to connect to MSFS...");
                    AddActivityLog($"Using COM port: {currentComPort}");
                    
                    // Now launch bridge and start data flow monitoring
                    LaunchBridge(currentSimulator, currentConnection, currentComPort);
                    // The order is needed: StartDataFlowMonitoring zeroes bridgeOutputLineCount
                    // after the bridge starts. That loses nothing, because the output handlers
                    // only increment through Dispatcher.Invoke, which waits until this UI-thread
                    // tick returns.
                    StartDataFlowMonitoring();
                    StartBridgeHealthMonitoring();
                }
                else if (elapsed.TotalSeconds > SIMCONNECT_MAX_WAIT_SECONDS)
                {
                    // Timeout - MSFS took too long to load
                    simConnectWaitTimer?.Stop();
                    AddActivityLog($"✗ Timeout waiting for MSFS to fully load ({SIMCONNECT_MAX_WAIT_SECONDS/60} minutes elapsed)");
                    UpdateStatus("MSFS startup timeout - Click 'Retry' to try again", "#e63946");
                    LaunchButton.IsEnabled = true;
                    LaunchButton.Content = "Retry MSFS";
                    
                    // Keep state as MSFSStarting so button remains clickable for retry
                    currentState = LauncherState.MSFSStarting;
                }
            }
            catch (Exception ex)
            {
                AddActivityLog($"SimConnect wait timer error: {ex.Message}");
            }
        }

        /// <summary>
        /// Creates the five-second health timer on first use. Every call resets bridgeStartTime and
        /// the failure count, so a caller that needs to keep the count must restore it.
        /// </summary>
        private void StartBridgeHealthMonitoring()
        {
            if (bridgeHealthTimer == null)
            {
                bridgeHealthTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(BRIDGE_HEALTH_CHECK_INTERVAL_SECONDS)
                };
                bridgeHealthTimer.Tick += BridgeHealthTimer_Tick;
            }
            
            // bridgeStartTime is the base for the exit time logged by BridgeHealthTimer_Tick, for
            // example exited after 12 seconds.
            bridgeStartTime = DateTime.Now;
            lastBridgeLineCount = 0;
            bridgeFailureCount = 0;
            bridgeHealthTimer.Start();
        }

        /// <summary>
        /// Acts only when the bridge handle is null or exited, and then stops itself. An exit after
        /// any output is only logged. An exit with no output is a failure: the first schedules one
        /// relaunch five seconds later, and the second returns to MSFSStarting with Retry MSFS
        /// enabled.
        /// </summary>
        private void BridgeHealthTimer_Tick(object? sender, EventArgs e)
        {
            try
            {
                if (bridgeProcess == null || bridgeProcess.HasExited)
                {
                    bridgeHealthTimer?.Stop();
                    var elapsed = DateTime.Now - bridgeStartTime;
                    AddActivityLog($"✗ Bridge process exited after {elapsed.TotalSeconds:F0} seconds");
                    
                    // Check if bridge produced any output (indicator of successful startup)
                    if (bridgeOutputLineCount == 0)
                    {
                        AddActivityLog("Bridge failed to connect to SimConnect - SimConnect may not be ready yet");
                        bridgeFailureCount++;
                        
                        if (bridgeFailureCount < MAX_BRIDGE_FAILURES)
                        {
                            // Retry - SimConnect might not be ready yet
                            AddActivityLog($"Retrying bridge startup (attempt {bridgeFailureCount + 1}/{MAX_BRIDGE_FAILURES})...");
                            
                            // Wait a bit before retrying
                            var retryTimer = new System.Windows.Threading.DispatcherTimer
                            {
                                Interval = TimeSpan.FromSeconds(5)
                            };
                            // The one-shot timer is local, and its handler stops it on the first
                            // tick, so the relaunch runs once.
                            retryTimer.Tick += (s, args) =>
                            {
                                retryTimer.Stop();
                                AddActivityLog("Retrying bridge startup...");
                                LaunchBridge(currentSimulator, currentConnection, currentComPort);
                                // Keeping the count across the reset lets the next silent exit
                                // reach the limit of 2 and give up instead of retrying forever.
                                int failures = bridgeFailureCount;
                                StartBridgeHealthMonitoring();
                                bridgeFailureCount = failures;
                            };
                            retryTimer.Start();
                        }
                        else
                        {
                            // Max retries reached - allow user to retry
                            AddActivityLog("✗ Bridge failed multiple times - SimConnect may not be available");
                            UpdateStatus("Bridge failed to connect to SimConnect - Click 'Retry' to try again", "#e63946");
                            LaunchButton.IsEnabled = true;
                            LaunchButton.Content = "Retry MSFS";
                            
                            // Keep state as MSFSStarting so button remains clickable for retry
                            currentState = LauncherState.MSFSStarting;
                            // This exit is reported here, so the handle is cleared and the data
                            // flow check stopped: neither StatusTimer_Tick nor DataFlowCheckTimer_Tick
                            // then resets the launcher to Initial over the retry.
                            bridgeProcess = null;
                            dataFlowCheckTimer?.Stop();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AddActivityLog($"Bridge health check error: {ex.Message}");
            }
        }

        /// <summary>
        /// Switches to WaitingForDataFlow, restarts the phase clock, zeroes both output counters
        /// and starts the two-second check. From here on, any bridge output counts as data flow.
        /// </summary>
        private void StartDataFlowMonitoring()
        {
            // Update state
            currentState = LauncherState.WaitingForDataFlow;
            stateStartTime = DateTime.Now;
            dataFlowDetected = false;
            bridgeOutputLineCount = 0;
            lastBridgeOutputLineCount = 0;
            UpdateUIForState();

            // Create timer to check for data flow
            if (dataFlowCheckTimer == null)
            {
                // Created once; later calls only restart it.
                dataFlowCheckTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                dataFlowCheckTimer.Tick += DataFlowCheckTimer_Tick;
            }
            dataFlowCheckTimer.Start();

            AddActivityLog("Step 3: Monitoring for flight data...");
        }

        /// <summary>
        /// While the bridge runs, the first output line seen counts as data flow: the state becomes
        /// DataFlowActive and the window minimizes six seconds later. No output for 300 s, or a
        /// missing bridge after 30 s in this phase, returns the launcher to Initial.
        /// </summary>
        private void DataFlowCheckTimer_Tick(object? sender, EventArgs e)
        {
            try
            {
                // stateStartTime was set by StartDataFlowMonitoring, so both limits count from the
                // start of this phase.
                var elapsed = DateTime.Now - stateStartTime;

                // Check if bridge process is still running
                if (bridgeProcess != null && !bridgeProcess.HasExited)
                {
                    // Check if bridge has produced output (indicates data flow to Arduino)
                    if (bridgeOutputLineCount > lastBridgeOutputLineCount)
                    {
                        // Any stdout or stderr line counts here, error lines included.
                        lastBridgeOutputLineCount = bridgeOutputLineCount;
                        AddActivityLog($"✓ Flight data detected! ({bridgeOutputLineCount} lines received so far)");
                        
                        // Data is flowing
                        currentState = LauncherState.DataFlowActive;
                        UpdateUIForState();
                        dataFlowCheckTimer?.Stop();
                        
                        // Start timer to minimize launcher after 6 seconds
                        minimizeTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
                        // A new timer is made for each detection, and its handler stops it, so the
                        // window minimizes only once.
                        minimizeTimer.Tick += (s, args) =>
                        {
                            minimizeTimer?.Stop();
                            WindowState = WindowState.Minimized;
                        };
                        minimizeTimer.Start();
                    }
                    else
                    {
                        // Still waiting for data
                        if ((int)elapsed.TotalSeconds % 10 == 0)
                        {
                            // Logged only on ticks whose whole elapsed seconds is a multiple of
                            // 10. With two-second ticks that depends on how the ticks line up.
                            AddActivityLog($"Waiting for flight data from MSFS... ({elapsed.TotalSeconds:F0}s elapsed)");
                        }
                        
                        // Timeout after 5 minutes (300 seconds) - give MSFS plenty of time to load
                        if (elapsed.TotalSeconds > 300)
                        {
                            UpdateStatus("Timeout waiting for flight data", "#e63946");
                            AddActivityLog("✗ No flight data received after 5 minutes");
                            dataFlowCheckTimer?.Stop();
                            LaunchButton.IsEnabled = true;
                            // The bridge keeps running after this timeout. When it later exits,
                            // StatusTimer_Tick sees Initial and does nothing.
                            currentState = LauncherState.Initial;
                            UpdateUIForState();
                        }
                    }
                }
                else
                {
                    // Bridge process exited unexpectedly
                    if (elapsed.TotalSeconds > 30)
                    {
                        // The first 30 s are ignored. Example: a bridge that exits at 10 s is
                        // reported on the first tick past 30 s.
                        UpdateStatus("Bridge connection failed", "#e63946");
                        AddActivityLog("✗ Bridge process exited unexpectedly");
                        dataFlowCheckTimer?.Stop();
                        LaunchButton.IsEnabled = true;
                        currentState = LauncherState.Initial;
                        UpdateUIForState();
                    }
                }
            }
            catch (Exception ex)
            {
                AddActivityLog("Data flow check error: " + ex.Message);
            }
        }

        /// <summary>
        /// Stops every timer and kills the bridge if one is held, so the Python script does not
        /// outlive the window. The simulator is left running.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            statusTimer?.Stop();
            startupSequenceTimer?.Stop();
            comPortMonitorTimer?.Stop();
            dataFlowCheckTimer?.Stop();
            msfsStartupTimer?.Stop();
            simConnectWaitTimer?.Stop();
            bridgeHealthTimer?.Stop();
            minimizeTimer?.Stop();
            msfsCloseDetectionTimer?.Stop();
            bridgeProcess?.Kill();
        }

        /// <summary>
        /// Launch steps in their usual order. WiFi launches skip states 1 to 4, and non-MSFS
        /// launches skip WaitingForSimConnect.
        /// </summary>
        private enum LauncherState
        {
            Initial = 0,
            WaitingForUSBConnection = 1,
            COMDetectionInProgress = 2,
            COMDetectionFailed = 3,
            ConnectionComplete = 4,
            MSFSStarting = 5,
            WaitingForSimConnect = 6,
            WaitingForDataFlow = 7,
            DataFlowActive = 8,
            Complete = 9
        }
    }
}
