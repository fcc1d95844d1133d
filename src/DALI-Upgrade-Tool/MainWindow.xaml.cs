/*
 * Lets the user pick a removable drive and a firmware bin/sum pair from the working directory,
 * then either prepares the drive with diskpart and copies the CRC-checked pair onto it, or cleans
 * the drive back to one plain partition. A 500 ms timer rebuilds the removable drive list and
 * rescans the working directory on the UI dispatcher. ProcessDirectory and the firmware combo box
 * handler set the active bin and sum paths that the CRC, copy and button-enabling steps read. The
 * timer, create and clean paths share one static Lock taken with Monitor.TryEnter. Creating runs
 * in this order: source CRC check, confirmation dialog, RunDiskPart, wait for the drive, then copy
 * and re-validate on the drive.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DALI_Upgrade_Tool.Annotations;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DALI_Upgrade_Tool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Removable drives found on the last scan; the drive handlers look up the selected name in
        /// this list.
        /// </summary>
        private List<DriveInfo> _allDrives;
        private System.Timers.Timer _timer;
        /// <summary>
        /// Drive names bound to the drive combo box; rebuilt on every timer tick.
        /// </summary>
        private ObservableCollection<string> _allDrivesString;
        /// <summary>
        /// True when the scan found two or more bin files or two or more sum files, which switches
        /// the UI from the single label to the firmware combo box.
        /// </summary>
        private bool _moreFirmwareFiles;
        private bool _driveSelected = false;
        #region Properties

        /// <summary>
        /// Full path of the bin file to copy, set by ProcessDirectory or
        /// CbFirmwareList_OnSelectionChanged; an empty or unset value keeps btFormat disabled.
        /// </summary>
        private string ActiveBinFilePath { get; set; }
        private string ActiveSumFilePath { get; set; }
        /// <summary>
        /// Result of the last directory scan; the firmware combo handler searches it by file stem.
        /// </summary>
        private string[] BinFiles { get; set; }
        private string[] SumFiles { get; set; }

        /// <summary>
        /// Equals on a collection compares references, so the new collection the timer assigns each
        /// tick raises PropertyChanged every time.
        /// </summary>
        public ObservableCollection<string> AllDrivesString
        {
            get { return _allDrivesString; }
            set
            {
                if (Equals(value, _allDrivesString)) return;
                _allDrivesString = value;
                OnPropertyChanged();
            }
        }

        public List<DriveInfo> AllDrives
        {
            get { return _allDrives; }
            set
            {
                if (Equals(value, _allDrives)) return;
                _allDrives = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Working directory captured at startup and rescanned on every tick; the diskpart script
        /// paths are also built from the current directory.
        /// </summary>
        private string RootDirectory { get; set; }

        /// <summary>
        /// True only when the chosen drive is ready and removable; together with both active files
        /// existing it decides whether btFormat is enabled.
        /// </summary>
        public bool DriveSelected
        {
            get { return _driveSelected; }
            set
            {
                if (value == _driveSelected) return;
                _driveSelected = value;
                OnPropertyChanged();
            }
        }

        #endregion

        public MainWindow()
        {
            // InitializeComponent must run before ProcessDirectory so the named controls exist;
            // DataContext = this lets the XAML bind to the public properties.
            InitializeComponent();
            DataContext = this;
            AllDrivesString = new ObservableCollection<string>();
            // The timer starts before the first scan, so AllDrivesString stays empty until the
            // first tick fills it.
            SetupTimer();
            AllDrives = DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Removable).ToList();
            RootDirectory = Environment.CurrentDirectory;
            ProcessDirectory(RootDirectory);
            Title = "DALI Upgrade Tool";
            tbVersionNumber.Text = string.Format("v{0}", GetVersion());
            LoggingSystem.Log.WriteLine("Application Version: " + GetVersion());
        }

        /// <summary>
        /// Elapsed fires on a thread-pool thread, not the UI thread, so the handler hands its work
        /// to the Dispatcher; with the default AutoReset it repeats every 500 ms.
        /// </summary>
        private void SetupTimer()
        {
            _timer = new System.Timers.Timer()
            {
                Interval = 500,
            };
            _timer.Elapsed += _timer_Elapsed;
            _timer.Enabled = true;
        }

        private string GetVersion()
        {
            var assembly = Assembly.GetExecutingAssembly();
            if (assembly.Location == null) return "bad assembly version!";
            var fvi = FileVersionInfo.GetVersionInfo(assembly.Location);
            return $"{fvi.ProductMajorPart}.{fvi.ProductMinorPart}";
        }

        /// <summary>
        /// Dispatcher.Invoke runs the block synchronously on the UI thread, so this can be called
        /// from any thread; the drive combo box is not included and callers set it separately.
        /// </summary>
        private void ControlsEnabled(bool state)
        {
            Dispatcher.Invoke(() =>
            {
                btFormat.IsEnabled = state;
                btRestorePartition.IsEnabled = state;
                cbFirmwareList.IsEnabled = state;
                lbFirmwareFile.IsEnabled = state;
            });
        }

        /// <summary>
        /// Process all files in the directory passed in, recurse on any directories that are found, and process the files they contain.
        /// </summary>
        /// <param name="targetDirectory"></param>
        private void ProcessDirectory(string targetDirectory)
        {
            try
            {
                if (!Directory.Exists(targetDirectory)) return;

                //If bin and sum files were returned, then set the controls
                string[] fileEntries = Directory.GetFiles(targetDirectory);
                // Matching is a case-insensitive substring test on the full path, so both "FW.BIN"
                // and "fw.bin.old" count as bin files.
                BinFiles = Array.FindAll(fileEntries, x => x.ToLower().Contains(".bin"));
                SumFiles = Array.FindAll(fileEntries, x => x.ToLower().Contains(".sum"));
                // When either kind is missing, the controls and active paths from earlier scans
                // are left as they were.
                if (BinFiles?.Length > 0 && SumFiles?.Length > 0)
                {
                    _moreFirmwareFiles = BinFiles.Length > 1 || SumFiles.Length > 1;
                    if (lbFirmwareFile != null) //In case it hasn't been inited yet
                        lbFirmwareFile.Visibility = _moreFirmwareFiles ? Visibility.Collapsed : Visibility.Visible;
                    if (cbFirmwareList != null) //In case it hasn't been inited yet
                        cbFirmwareList.Visibility = _moreFirmwareFiles ? Visibility.Visible : Visibility.Collapsed;
                    if (_moreFirmwareFiles)
                    {
                        // Only bin files whose stem equals some sum file's stem are offered, e.g.
                        // fw1.bin with fw1.sum is listed while a lone fw2.bin is skipped.
                        foreach (string fileName in BinFiles)
                        {
                            var matchingSumFiles = SumFiles.Count(x => Path.GetFileNameWithoutExtension(x) == Path.GetFileNameWithoutExtension(fileName));
                            if (matchingSumFiles > 0)
                            {
                                //add the file to the list
                                if (cbFirmwareList != null && !cbFirmwareList.Items.Contains(Path.GetFileNameWithoutExtension(fileName)))
                                {
                                    cbFirmwareList.Items.Add(Path.GetFileNameWithoutExtension(fileName));
                                    cbFirmwareList.SelectedIndex = 0;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Single-pair case: the first bin and first sum file are used directly.
                        var binFile = BinFiles[0];
                        var sumFile = SumFiles[0];
                        // Returning when the pair is already active keeps every tick from
                        // re-logging the selection; the finally block still runs.
                        if (ActiveBinFilePath == binFile) return;
                        // A pair with different stems, e.g. fw1.bin with fw2.sum, leaves the
                        // active paths unchanged.
                        if (!Equals(Path.GetFileNameWithoutExtension(binFile), Path.GetFileNameWithoutExtension(sumFile))) return;
                        if (lbFirmwareFile == null) return;

                        lbFirmwareFile.Content = Path.GetFileNameWithoutExtension(binFile);
                        lbFirmwareFile.ToolTip = binFile;

                        ActiveBinFilePath = binFile;
                        ActiveSumFilePath = sumFile;

                        LoggingSystem.Log.WriteLine("Selected Files: \n\tbin: " + ActiveBinFilePath + "\n\tsum: " + ActiveSumFilePath);
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingSystem.Log.WriteLine(ex.Message);
            }
            finally
            {
                // Runs on every exit, including the early returns, so the button state is
                // recomputed each tick; File.Exists returns false for null or empty paths, so no
                // active pair keeps the button disabled.
                btFormat.IsEnabled = DriveSelected && File.Exists(ActiveBinFilePath) && File.Exists(ActiveSumFilePath);
            }
        }

        /// <summary>
        /// Shared by the timer, create and clean paths; TryEnter with a 1000 ms timeout means a
        /// caller that cannot get it in time simply does nothing.
        /// </summary>
        private static readonly object Lock = new object();
        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (!Monitor.TryEnter(Lock, 1000)) return;
                Dispatcher.InvokeAsync(() =>
                    {
                        // The drive list and the bound names are rebuilt, then the firmware
                        // directory is rescanned, all on the UI thread.
                        AllDrives = DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Removable).ToList();
                        AllDrivesString = new ObservableCollection<string>(AllDrives.Select(x => x.Name));
                        ProcessDirectory(RootDirectory);
                    }
                );
            }
            catch (Exception ex)
            {
                LoggingSystem.Log.WriteLine(ex.Message);
            }
            finally
            {
                // IsEntered guards the Exit because TryEnter may have timed out, and Monitor.Exit
                // without ownership throws SynchronizationLockException.
                if (Monitor.IsEntered(Lock))
                    Monitor.Exit(Lock);
            }
        }

        /// <summary>
        /// Relative names, so the scripts are created in the current directory; RunDiskPart deletes
        /// old ones first and the create and clean finally blocks remove them afterwards.
        /// </summary>
        private const string ScriptFile1 = "script1.txt";
        private const string ScriptFile2 = "script2.txt";
        private const string ErrorMessageUsbDeviceAccess = "An error occured accessing the USB device.\nPlease unplug and replug the USB device, and try again.\nIf the problem persists, please try with another USB device.";

        /// <summary>
        /// Cleans the selected drive: takes the lock, disables the controls, asks for confirmation,
        /// runs RunDiskPart in restore mode and reports the exit code in a dialog.
        /// </summary>
        private async Task CleanUsbDevice()
        {
            try
            {
                if (!Monitor.TryEnter(Lock, 1000)) return;
                ControlsEnabled(false);
                cbDrives.IsEnabled = false;
                // First throws InvalidOperationException when no drive name matches; the catch
                // logs it and the finally restores the controls.
                var drive = AllDrives.First(x => x.Name == (string)cbDrives.SelectedValue);
                if (cbDrives.SelectedValue == null || (string)cbDrives.SelectedValue == "")
                    return;
                if (drive == null || !drive.IsReady || drive.DriveType != DriveType.Removable)
                    return;
                // drive.Name.Remove(2) keeps only the letter and colon, e.g. "E:\" becomes "E:".
                var result = await DialogManager.ShowMessageAsync(this, "Format Removable USB Device (" + drive.Name.Remove(2) + ")", "WARNING: Formatting will erase ALL data on this device.\nTo format the device, click OK. To quit, click CANCEL.", MessageDialogStyle.AffirmativeAndNegative, new MetroDialogSettings()
                {
                    AffirmativeButtonText = "OK",
                    NegativeButtonText = "CANCEL"
                });
                if (result != MessageDialogResult.Affirmative) return;
                LoggingSystem.Log.WriteLine("Started Operation: Cleaning USB Device");
                var err = await RunDiskPart(drive, true);
                if (err == 0)
                {
                    await DialogManager.ShowMessageAsync(this, "Operation Successfully Completed", "");
                    LoggingSystem.Log.WriteLine("Operation Successfully Completed: Cleaned USB Device");
                }
                else
                {
                    await DialogManager.ShowMessageAsync(this, "Error!", ErrorMessageUsbDeviceAccess);
                    LoggingSystem.Log.WriteLine("Error!: " + ErrorMessageUsbDeviceAccess);
                    // Clearing the selection raises CbDrives_OnSelectionChanged, which sets
                    // DriveSelected to false.
                    cbDrives.SelectedIndex = -1;
                }
                btRestorePartition.Content = "Clean USB device";
            }
            catch (Exception ex)
            {
                LoggingSystem.Log.WriteLine(ex.Message);
            }
            finally
            {
                // Whatever the outcome, the lock is released, the scripts are removed and the
                // controls come back.
                if (Monitor.IsEntered(Lock))
                    Monitor.Exit(Lock);
                if (File.Exists(ScriptFile1)) File.Delete(ScriptFile1);
                if (File.Exists(ScriptFile2)) File.Delete(ScriptFile2);
                ControlsEnabled(true);
                cbDrives.IsEnabled = true;
            }
        }

        /// <summary>
        /// Creates the firmware drive; exceptions are caught inside because an async void handler
        /// has no caller to receive them.
        /// </summary>
        private async void btFormat_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!Monitor.TryEnter(Lock, 1000)) return;
                ControlsEnabled(false);
                cbDrives.IsEnabled = false;
                btFormat.Content = "Creating USB Device";
                var drive = AllDrives.First(x => x.Name == (string)cbDrives.SelectedValue);
                if (cbDrives.SelectedValue == null || (string)cbDrives.SelectedValue == "")
                    return;
                if (drive == null || !drive.IsReady || drive.DriveType != DriveType.Removable)
                    return;
                // The source pair is checked before the dialog and diskpart, so a pair failing its
                // CRC never leads to the drive being wiped.
                if (await CrcCheckFailsBeforeRunningDiskPart())
                    return;
                var result = await DialogManager.ShowMessageAsync(this, "Format Removable USB Device (" + drive.Name.Remove(2) +")", "WARNING: Formatting will erase ALL data on this device.\nTo format the device, click OK. To quit, click CANCEL.", MessageDialogStyle.AffirmativeAndNegative, new MetroDialogSettings()
                {
                    AffirmativeButtonText = "OK",
                    NegativeButtonText = "CANCEL"
                });
                if (result != MessageDialogResult.Affirmative) return;
                LoggingSystem.Log.WriteLine("Started Operation: Creating DALI USB Device");
                var err = await RunDiskPart(drive, false);
                if (err != 0)
                {
                    await DialogManager.ShowMessageAsync(this, "Error!", ErrorMessageUsbDeviceAccess);
                    LoggingSystem.Log.WriteLine("Error!: " + ErrorMessageUsbDeviceAccess);
                    cbDrives.SelectedIndex = -1;
                }

                // Only a zero exit code from both diskpart scripts leads on to the copy step.
                if (err == 0)
                {
                    //wait, without blocking the window, for the formatted drive to come back (at most 30 s)
                    for (var waits = 0; waits < 60 && !drive.IsReady; waits++)
                        await Task.Delay(500);
                    // If the drive is still not ready after the 60 waits of 500 ms, the copy is
                    // attempted anyway and any exception is logged by the catch below.
                    await ValidateCrcAndCopyFiles(drive);
                }
            }
            catch (Exception ex)
            {
                LoggingSystem.Log.WriteLine(ex.Message);
            }
            finally
            {
                if (Monitor.IsEntered(Lock))
                    Monitor.Exit(Lock);
                if (File.Exists(ScriptFile1)) File.Delete(ScriptFile1);
                if (File.Exists(ScriptFile2)) File.Delete(ScriptFile2);
                ControlsEnabled(true);
                cbDrives.IsEnabled = true;
                btFormat.Content = "Create DALI USB device";
            }
        }

        /// <summary>
        /// Copies the active pair to the drive root and checks the copies, reporting each outcome
        /// by dialog and log line.
        /// </summary>
        private async Task ValidateCrcAndCopyFiles(DriveInfo d)
        {
            if (File.Exists(ActiveBinFilePath) && File.Exists(ActiveSumFilePath))
            {
                //Get source bin file info
                var binFileInfo = new FileInfo(ActiveBinFilePath);
                string binFileName = binFileInfo.Name;
                // Stems longer than 8 characters are cut to 8, e.g. "firmware_v12.bin" is written
                // to the drive as "firmware.bin"; the sum file is cut the same way.
                if (Path.GetFileNameWithoutExtension(binFileInfo.Name).Length > 8)
                    binFileName = Path.GetFileNameWithoutExtension(binFileInfo.Name).Substring(0, 8) + ".bin";
                //Get source sum file info
                var sumFileInfo = new FileInfo(ActiveSumFilePath);
                string sumFileName = sumFileInfo.Name;
                if (Path.GetFileNameWithoutExtension(sumFileInfo.Name).Length > 8)
                    sumFileName = Path.GetFileNameWithoutExtension(sumFileInfo.Name).Substring(0, 8) + ".sum";
                //get drive paths
                var binDrivePath = d.Name + "\\" + binFileName;
                var sumDrivePath = d.Name + "\\" + sumFileName;

                var crcCheck = new CrcCheck();
                // The source pair is validated again; on failure nothing is copied, yet the
                // on-drive check below still runs on whatever files the drive holds.
                if (crcCheck.Validate(binFileInfo, sumFileInfo))
                {
                    // The overwrite flag replaces files with the same name already on the drive.
                    binFileInfo.CopyTo(binDrivePath, true);
                    sumFileInfo.CopyTo(sumDrivePath, true);
                }
                else
                {
                    await DialogManager.ShowMessageAsync(this, "CRC CheckSum Error", "The bin file CRC calculation failed.\nThe Sum file contains a different checksum");
                    LoggingSystem.Log.WriteLine("Error!: CRC CheckSum Error: The bin file CRC calculation failed.\nThe Sum file contains a different checksum");
                }

                // Re-reads the copies from the drive and validates them against each other to
                // confirm the write.
                if (File.Exists(binDrivePath) && File.Exists(sumDrivePath))
                {
                    var bfi = new FileInfo(binDrivePath);
                    var sfi = new FileInfo(sumDrivePath);
                    if (crcCheck.Validate(bfi, sfi))
                    {
                        LoggingSystem.Log.WriteLine("Operation Successfully Completed: bin and sum files validated on Drive");
                        LoggingSystem.Log.WriteLine("Operation Successfully Completed: Created DALI USB Device");
                        await DialogManager.ShowMessageAsync(this, "Operation Successfully Completed", "");
                    }
                    else
                    {
                        await DialogManager.ShowMessageAsync(this, "CRC CheckSum Error On Drive" + d.Name, "The bin file CRC calculation failed.\nThe Sum file contains a different checksum");
                        LoggingSystem.Log.WriteLine("Error!: CRC CheckSum Error On Drive" + d.Name + ": The bin file CRC calculation failed.\nThe Sum file contains a different checksum");
                    }
                }
                else
                {
                    await DialogManager.ShowMessageAsync(this, "Error!", "Bin and/or Sum path(s) was not copied to the drive!!");
                    LoggingSystem.Log.WriteLine("Error!: Bin and/or Sum path(s) was not copied to the drive!!");
                }
            }
            else
            {
                await DialogManager.ShowMessageAsync(this, "Error!", "Bin and/or Sum path(s) does not exist!!");
                LoggingSystem.Log.WriteLine("Error!: Bin and/or Sum path(s) does not exist!!");
            }
        }

        /// <summary>
        /// Returns true only when both files exist and fail the CRC check; when either is missing
        /// it returns false and the missing files are reported later by ValidateCrcAndCopyFiles.
        /// </summary>
        private async Task<bool> CrcCheckFailsBeforeRunningDiskPart()
        {
            if (File.Exists(ActiveBinFilePath) && File.Exists(ActiveSumFilePath))
            {
                //Get source bin file info
                var binFileInfo = new FileInfo(ActiveBinFilePath);
                //Get source sum file info
                var sumFileInfo = new FileInfo(ActiveSumFilePath);

                var crcCheck = new CrcCheck();
                if (crcCheck.Validate(binFileInfo, sumFileInfo))
                {
                    LoggingSystem.Log.WriteLine("Operation Successfully Completed: bin and sum files validated before operation");
                }
                else
                {
                    await DialogManager.ShowMessageAsync(this, "CRC CheckSum Error", "The bin file CRC calculation failed.\nThe Sum file contains a different checksum");
                    LoggingSystem.Log.WriteLine("Error!: CRC CheckSum Error: The bin file CRC calculation failed.\nThe Sum file contains a different checksum");
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Writes the diskpart scripts, runs them with elevation and returns the last exit code, 0
        /// meaning success. Restore mode makes one partition with a default quick format; otherwise
        /// a fixed-size FAT partition labelled "Dali" is made and a second script then sets the
        /// partition id.
        /// </summary>
        private async Task<int> RunDiskPart(DriveInfo d, bool restore)
        {
            // Starting at -1 makes each retry loop run at least once.
            int exitcode1 = -1;
            int exitcode2 = -1;
            int i = 0;
            int j = 0;
            int exitCode = 0;
            if (File.Exists(ScriptFile1)) File.Delete(ScriptFile1);
            if (File.Exists(ScriptFile2)) File.Delete(ScriptFile2);
            StreamWriter sw = File.CreateText(ScriptFile1);
            sw.AutoFlush = true;

            if (restore)
            {
                // Both scripts select the volume by letter and reassign that same letter after
                // formatting, e.g. "select volume E:" and "assign letter=E:".
                sw.WriteLine("select volume " + d.Name.Remove(2));
                sw.WriteLine("clean");
                sw.WriteLine("create partition primary");
                sw.WriteLine("active");
                sw.WriteLine("format label=\"\" quick");
                sw.WriteLine("assign letter=" + d.Name.Remove(2));
                sw.WriteLine("exit");
            }
            else
            {
                sw.WriteLine("select volume " + d.Name.Remove(2));
                sw.WriteLine("clean");
                sw.WriteLine("create partition primary size=32");
                sw.WriteLine("active");
                sw.WriteLine("format fs=fat unit=512 label=\"Dali\" quick");
                sw.WriteLine("assign letter=" + d.Name.Remove(2));
                sw.WriteLine("exit");
            }
            sw.Close();

            // ScriptFile2 is always created, but it holds commands and is run only outside restore
            // mode.
            StreamWriter sw2 = File.CreateText(ScriptFile2);
            sw2.AutoFlush = true;
            if (!restore)
            {
                sw2.WriteLine("select volume " + d.Name.Remove(2));
                sw2.WriteLine("set id 06");
                sw2.WriteLine("exit");
            }
            sw2.Close();

            string sysdir = Environment.GetEnvironmentVariable("windir") + @"\system32\";

            // The "runas" verb needs UseShellExecute set to true and starts diskpart elevated,
            // which can raise a UAC prompt.
            ProcessStartInfo startInfo1 = new ProcessStartInfo
            {
                FileName = sysdir + "diskpart.exe",
                Arguments = "/s \"" + Environment.CurrentDirectory + "\\" + ScriptFile1 + "\"",
                UseShellExecute = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                Verb = "runas",
            };

            // Up to 5 attempts; after failure k the wait is k times 500 ms, i.e. 500, 1000, 1500,
            // 2000 and 2500 ms, and after the fifth failure the last nonzero code is kept.
            while (exitcode1 != 0 && i < 5)
            {
                var proc1 = Process.Start(startInfo1);
                proc1.PriorityBoostEnabled = true;
                proc1.PriorityClass = ProcessPriorityClass.High;
                // WaitForExit runs on a pool thread so the UI keeps responding while diskpart
                // works.
                await Task.Run(() => proc1.WaitForExit());
                exitcode1 = proc1.ExitCode;
                proc1.Close();

                if (exitcode1 != 0)
                {
                    i++;
                    LoggingSystem.Log.WriteLine($"Error!: Error Processing {Path.GetFileNameWithoutExtension(ScriptFile1)}: {exitcode1}, attempt: {i}/5");
                    await Task.Delay(i * 500);
                }
                else
                {
                    LoggingSystem.Log.WriteLine($"Operation Successfully Completed: {Path.GetFileNameWithoutExtension(ScriptFile1)}");
                }
            }
            exitCode = exitcode1;
            if (!restore)
            {
                if (exitCode == 0)
                {
                    // The second script runs only after the first succeeded and a 5 s pause; its
                    // exit code then replaces the first one as the result.
                    await Task.Delay(5000);
                    ProcessStartInfo startInfo2 = new ProcessStartInfo
                    {
                        FileName = sysdir + "diskpart.exe",
                        Arguments = "/s \"" + Environment.CurrentDirectory + "\\" + ScriptFile2 + "\"",
                        UseShellExecute = true,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        Verb = "runas",
                    };

                    while (exitcode2 != 0 && j < 5)
                    {
                        var proc2 = Process.Start(startInfo2);
                        proc2.PriorityBoostEnabled = true;
                        proc2.PriorityClass = ProcessPriorityClass.High;
                        await Task.Run(() => proc2.WaitForExit());
                        exitcode2 = proc2.ExitCode;
                        proc2.Close();

                        if (exitcode2 != 0)
                        {
                            j++;
                            LoggingSystem.Log.WriteLine($"Error!: Error Processing {Path.GetFileNameWithoutExtension(ScriptFile2)}: {exitcode2}, attempt: {j}/5");
                            await Task.Delay(j * 500);
                        }
                        else
                        {
                            LoggingSystem.Log.WriteLine($"Operation Successfully Completed: {Path.GetFileNameWithoutExtension(ScriptFile2)}");
                        }
                    }
                    exitCode = exitcode2;
                }
            }
            return exitCode;
        }

        #region Handlers

        /// <summary>
        /// Make sure to stop the timer if the window is closed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MainWindow_OnClosing(object sender, CancelEventArgs e)
        {
            // Closing the timer stops further ticks from touching the window after it closes.
            _timer?.Close();
        }

        /// <summary>
        /// Triggered when a different firmware version is selected.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CbFirmwareList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var combo = sender as ComboBox;
                if (combo != null)
                {
                    // Clearing the paths first means that if First finds no match or the selection
                    // is null, the exception is logged, the paths stay empty and the finally keeps
                    // btFormat disabled.
                    ActiveBinFilePath = "";
                    ActiveSumFilePath = "";
                    ActiveBinFilePath = BinFiles.First(x => Path.GetFileNameWithoutExtension(x) == combo.SelectedValue.ToString());
                    ActiveSumFilePath = SumFiles.First(x => Path.GetFileNameWithoutExtension(x) == combo.SelectedValue.ToString());
                    LoggingSystem.Log.WriteLine("Selected Files: \n\tbin: " + ActiveBinFilePath + "\n\tsum: " + ActiveSumFilePath);
                }
            }
            catch (Exception ex)
            {
                LoggingSystem.Log.WriteLine(ex.Message);
            }
            finally
            {
                btFormat.IsEnabled = DriveSelected && File.Exists(ActiveBinFilePath) && File.Exists(ActiveSumFilePath);
            }
        }
        /// <summary>
        /// Cleans the selected USB device.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void btRestorePartition_Click(object sender, RoutedEventArgs e)
        {
            // Cleans the drive through CleanUsbDevice, wrapped in two UI updates queued at Send
            // priority, the highest dispatcher priority.
            try
            {
                await Dispatcher.InvokeAsync(()=>
                {
                    btFormat.IsEnabled = true;
                    lbFirmwareFile.IsEnabled = false;
                    cbFirmwareList.IsEnabled = false;
                    btRestorePartition.Content = "Cleaning USB device";
                },DispatcherPriority.Send);
                await CleanUsbDevice();
                // Runs after CleanUsbDevice's finally has re-enabled the controls, and turns
                // btFormat off again.
                await Dispatcher.InvokeAsync(() =>
                {
                    btFormat.IsEnabled = false;
                    lbFirmwareFile.IsEnabled = true;
                    cbFirmwareList.IsEnabled = true;
                    btRestorePartition.Content = "Clean USB device";
                }, DispatcherPriority.Send);
            }
            catch (Exception ex)
            {
                LoggingSystem.Log.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Set false when the user refuses or the format fails; while false, the next not-ready
        /// drive skips the dialog and the format, and the flag is then set back to true.
        /// </summary>
        private bool _handleSelection = true;
        private async void CbDrives_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // All work happens on the UI thread, including the awaited dialogs and the diskpart
            // run.
            await Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    var box = sender as ComboBox;
                    if (box?.SelectedValue != null && (string)box.SelectedValue != "")
                    {
                        var drive = AllDrives.First(x => x.Name == (string)box.SelectedValue);
                        //check if drive can be accessed
                        if (!drive.IsReady)
                        {
                            ControlsEnabled(false);
                            cbDrives.IsEnabled = false;
                            btRestorePartition.Content = "Cleaning USB device";

                            if (_handleSelection)
                            {
                                var result = await DialogManager.ShowMessageAsync(this, "The Removable Device (" + drive.Name.Remove(2) + ")", "Does not seem to be ready and needs to be formatted properly before this tool can work with it!\nWARNING: Formatting will erase ALL data on this device.\nTo format the device, click OK. To quit, click CANCEL.", MessageDialogStyle.AffirmativeAndNegative, new MetroDialogSettings()
                                {
                                    AffirmativeButtonText = "OK",
                                    NegativeButtonText = "CANCEL"
                                });
                                if (result != MessageDialogResult.Affirmative)
                                {
                                    _handleSelection = false;
                                    // Setting the value to "" raises this handler again, which
                                    // takes the else branch and clears DriveSelected.
                                    if (box != null) box.SelectedValue = "";
                                    DriveSelected = false;
                                    return;
                                }
                                var err = await RunDiskPart(drive, true);
                                if (err == 0)
                                {
                                    ControlsEnabled(true);
                                    cbDrives.IsEnabled = true;
                                    btRestorePartition.Content = "Clean USB device";
                                }
                                else
                                {
                                    await DialogManager.ShowMessageAsync(this, "Error: " + err, "An error occurred during the formatting process!");
                                    ControlsEnabled(false);
                                    cbDrives.IsEnabled = true;
                                    btRestorePartition.Content = "Clean USB device";
                                    btFormat.Content = "Create DALI USB device";
                                    _handleSelection = false;
                                    if (box != null) box.SelectedValue = "";
                                    DriveSelected = false;
                                    return;
                                }
                            }
                            _handleSelection = true;
                        }

                        // After a successful format the drive is checked again, so DriveSelected
                        // reflects its state at this point.
                        DriveSelected = drive.IsReady && drive.DriveType == DriveType.Removable;
                    }
                    else
                        DriveSelected = false;
                }
                catch (Exception ex)
                {
                    LoggingSystem.Log.WriteLine(ex.Message);
                }
                finally
                {
                    btRestorePartition.Content = "Clean USB device";
                    btFormat.Content = "Create DALI USB device";
                    // The controls are enabled only when a usable drive ended up selected.
                    ControlsEnabled(DriveSelected);
                }
            });
        }

        #endregion

        #region INotify

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the setters can call
        /// OnPropertyChanged() with no argument.
        /// </summary>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

    }
}
