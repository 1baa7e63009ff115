/*
 * View model behind the updater window. Detection and update run as async commands that push work
 * to the core API on background tasks and report back through bindable properties and the
 * StatusChanged event. DetectCommand must run first: it initializes and loads the controller list,
 * builds the description strings and selects controller 0, which loads the firmware image that
 * UpdateCommand later writes. A single private progress value drives the progress bar and the
 * elapsed and remaining time texts, with NaN marking an indeterminate bar. Busy and image validity
 * together gate the update button.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Linq;
using System.Windows.Input;
using System.Collections.ObjectModel;
using FwUpdaterCore;
using FwUpdaterCore.Mvvm;
using FwUpdaterCore.Properties;
using System.Collections.Generic;

namespace ThunderboltUpdaterHost.ViewModel
{
    /// <summary>
    /// Setters raise change notifications by name for every computed property that depends on them,
    /// so any new derived property must be added to the setter that feeds it.
    /// </summary>
    internal class Updater : ObservableObject
    {
        /// <summary>
        /// Retrieve the current utility's name
        /// </summary>
        public string Title
        {
            get { return Global.AppNameAndVersion; }
        }

        /// <summary>
        /// Retrieve the utility name for Header
        /// </summary>
        public string Header
        {
            get { return Global.UpdaterUtilityName; }
        }

        /// <summary>
        /// Instruction string that contains information for current applicable image version
        /// to apply to which platform.
        /// </summary>
        private string _instruction = Resources.UpdaterInstruction;
        public string Instruction
        {
            get { return _instruction; }
            set
            {
                _instruction = value;
                RaisePropertyChangedEvent("Instruction");
            }
        }

        /// <summary>
        /// Text for the status line
        /// </summary>
        private string _status = Resources.DetectingController;
        public string Status
        {
            get { return _status; }
            set
            {
                _status = value;
                RaisePropertyChangedEvent("Status");
            }
        }

        /// <summary>
        /// value between 0 and 100, of how far the update has progressed.
        ///  A value of double.NaN means IsIndeterminate
        /// </summary>
        private double _progress;
        /// <summary>
        /// Write-only: readers use the derived properties below. Equal values return early so
        /// repeated reports do not flood the bindings, but NaN never equals itself, so setting NaN
        /// always raises.
        /// </summary>
        public double Progress
        {
            set
            {
                if (_progress == value)
                {
                    return;
                }

                _progress = value;
                RaisePropertyChangedEvent("ProgressBarIndeterminate");
                RaisePropertyChangedEvent("ProgressBarValue");
                // Elapsed raises nothing of its own, so these raises are what refresh the time
                // texts after Elapsed changes.
                RaisePropertyChangedEvent("TimeElapsed");
                RaisePropertyChangedEvent("TimeElapsedVisibility");
                RaisePropertyChangedEvent("TimeRemaining");
                RaisePropertyChangedEvent("TimeRemainingVisibility");
            }
        }

        public bool ProgressBarIndeterminate
        {
            get { return double.IsNaN(_progress); }
        }

        public double ProgressBarValue
        {
            // Clamps the value to 0..100 and shows 0 while indeterminate; for example, 130 shows
            // as 100 and -5 shows as 0.
            get { return double.IsNaN(_progress) ? 0 : Math.Min(100, Math.Max(0, _progress));}
        }

        private bool _busy;
        public bool Busy
        {
            get { return _busy; }
            set
            {
                _busy = value;
                RaisePropertyChangedEvent("Busy");
                // Free and ButtonEnable are derived from _busy, so they are raised here as well.
                RaisePropertyChangedEvent("Free");
                RaisePropertyChangedEvent("ButtonEnable");
            }
        }

        public bool Free
        {
            get { return !_busy; }
        }

        public bool ButtonEnable
        {
            // True only when idle and an image exists and reports itself valid; a null image gives
            // false.
            get { return !Busy && (Image?.IsValid ?? false); }
        }

        private int _controllerIndex = 0;
        public int ControllerIndex
        {
            get { return _controllerIndex; }
            set
            {
                _controllerIndex = value;

                // ElementAt throws ArgumentOutOfRangeException when the index is beyond the loaded
                // controller list, so the index must refer to an entry loaded by DetectCommand.
                var controller = FwUpdateCoreAPI.LoadedControllersList.ElementAt(_controllerIndex);
                // Selecting a controller reloads its image, and the Image setter in turn refreshes
                // the button state and the tooltip.
                Image = FwUpdateCoreAPI.GetImageFile(controller);

                if (Image.IsValid == false)
                {
                    Instruction = Resources.NoValidFirmwareInstruction;
                }
                else
                {
                    // For example, firmware version 1.2 makes the text end in " to revision v1.2".
                    Instruction = Resources.UpdaterInstruction + " to revision v" + Image.FwVersion;
                }
                RaisePropertyChangedEvent("ControllerIndex");
            }
        }

        private ObservableCollection<string> _controllers;
        /// <summary>
        /// Controller Description to be shown on updater's controller description box
        /// </summary>
        public ObservableCollection<string> Controllers
        {
            get { return _controllers; }
            set
            {
                _controllers = value;
                RaisePropertyChangedEvent("Controllers");
            }
        }

        private FwFile _image;
        /// <summary>
        /// The file instance for the image should be updated
        /// </summary>
        public FwFile Image
        {
            get { return _image; }
            set
            {
                _image = value;
                RaisePropertyChangedEvent("Image");
                RaisePropertyChangedEvent("ShowImageToolTip");
                RaisePropertyChangedEvent("ButtonEnable");
            }
        }

        public bool ShowImageToolTip
        {
            // return false if no image file name
            get { return Image?.FilePath != null; }
        }

        private TimeSpan _elapsed = TimeSpan.Zero;
        /// <summary>
        /// Write-only and raises no notification itself; the time texts refresh only when Progress
        /// next changes.
        /// </summary>
        public TimeSpan Elapsed
        {
            set
            {
                _elapsed = value;
            }
        }

        public string TimeRemaining
        {
            get
            {
                // No estimate is shown before any progress has been made, which also guards the
                // division below against zero.
                if (double.IsNaN(_progress) || _progress <= 0)
                {
                    return "";
                }

                // Extrapolates linearly from the share already done. At 25% after 60 s, 60000 ×
                // (100/25 − 1) = 180000 ms, shown as 03:00. The mm format shows only the minutes
                // component, so an hour or more loses its hours.
                TimeSpan remaining = TimeSpan.FromMilliseconds(
                    _elapsed.TotalMilliseconds * (100 / _progress - 1));

                return $"Remaining: {remaining:mm\\:ss}";
            }
        }

        public Visibility TimeRemainingVisibility
        {
            get
            {
                // Display when elapsed greater than zero, ffs.
                if (_elapsed <= TimeSpan.Zero)
                {
                    return Visibility.Hidden;
                }

                return Visibility.Visible;
            }
        }

        public string TimeElapsed
        {
            get { return $"Elapsed: {_elapsed:mm\\:ss}";}
        }

        public bool TimeElapsedVisibility
        {
            get
            {
                // Display when elapsed greater than zero, ffs.
                return _elapsed > TimeSpan.Zero;
            }
        }

        /// <summary>
        /// The string is the message text and the icon chooses the message box image the window
        /// shows.
        /// </summary>
        public event Action<string, MessageBoxImage> StatusChanged;

        protected void OnStatusChanged(string status, MessageBoxImage icon)
        {
            // With no subscribers the null-conditional call does nothing.
            StatusChanged?.Invoke(status, icon);
        }

        /// <summary>
        /// Command to detect thunderbolt controller
        /// </summary>
        public ICommand DetectCommand
        {
            get
            {
                // Each read of the property builds a new command object, so no state inside the
                // command carries over between reads.
                return new AsyncDelegateCommand(async (_) =>
                {
                    Busy = true;
                    // NaN switches the bar to indeterminate for the length of detection.
                    Progress = double.NaN;
                    Status = Resources.DetectingController;

                    // Starts as a non-success value, so if InitControllers throws, the result is
                    // still neither SUCCESS nor SUCCESS_BOARDID_FAIL and the early exit below runs
                    // after the error message.
                    FWU_CORE_API_RESULT result = FWU_CORE_API_RESULT.SUCCESS_NOTSUPPORT;

                    try
                    {
                        // Runs on a thread-pool task to keep the window responsive; the assignment
                        // inside the lambda carries the result out.
                        await Task.Run(() => result = FwUpdateCoreAPI.InitControllers(false));
                    }
                    catch (Exception e)
                    {
                        OnStatusChanged(e.Message, MessageBoxImage.Error);
                    }

                    // Alert the user of the system's status.
                    switch (result)
                    {
                        // Only these two results get a message box here; any other failure reaches
                        // the early exit with only a status line change.
                        case FWU_CORE_API_RESULT.SUCCESS_VALIDATION_FAIL:
                            OnStatusChanged(Resources.UtilityForHpSystemUsesOnly, MessageBoxImage.Error);
                            break;

                        case FWU_CORE_API_RESULT.SUCCESS_BOARDID_FAIL:
                            string status = string.Format(Resources.UnsupportedSystemBoardID, FwUpdateCoreAPI.SystemID);
                            OnStatusChanged(status, MessageBoxImage.Warning);
                            break;
                    }

                    // A board-ID failure only warns and detection continues; every other
                    // non-success result ends detection with the updater idle and a fixed status.
                    if (result != FWU_CORE_API_RESULT.SUCCESS &&
                        FWU_CORE_API_RESULT.SUCCESS_BOARDID_FAIL != result)
                    {
                        Busy = false;
                        Progress = 0;
                        Status = Resources.UtilityForHpSystemUsesOnly;
                        return;
                    }

                    // Check Windows 10 and Win7 driver version
                    if (FwUpdateCoreAPI.IsHostDriverVersionTooOld(out string minWin10ver, out string minWin7ver))
                    {
                        string oldDriver_status = Resources.DriverVersionUnknown;
                        if (minWin7ver != "")
                        {
                            oldDriver_status =
                                string.Format(Resources.ThunderboltDriverTooOld, Resources.MinimumRequiredWin10ThunderboltDeviceDriverVersion, Resources.MinimumRequiredWin7ThunderboltDeviceDriverVersion) +
                                "\n\n" +
                                Resources.KeepUpdatingThunderbolt;
                        }
                        OnStatusChanged(oldDriver_status, MessageBoxImage.Warning);
                        Global.Log.Warning(oldDriver_status);
                    }

                    Global.Log.Verbose("Loading List of Controllers");

                    result = FWU_CORE_API_RESULT.ESIF_E_PARAMETER_IS_OUT_OF_BOUNDS;

                    await Task.Run(() => result = FwUpdateCoreAPI.LoadControllers());

                    // On load failure the core API's LastError text is shown ahead of the resource
                    // message, and no controller list is built.
                    if (FWU_CORE_API_RESULT.SUCCESS != result)
                    {
                        Busy = false;
                        Progress = 0;
                        Status = Resources.DetectControllerFail;
                        Instruction = Resources.NoValidFirmwareInstruction;
                        string message = FwUpdateCoreAPI.LastError + "\n" + Resources.LoadControllerFail;
                        OnStatusChanged(message, MessageBoxImage.Error);
                        return;
                    }

                    List<string> descs = new List<string>();
                    Exception descException = null;

                    foreach (HostController controller in FwUpdateCoreAPI.LoadedControllersList)
                    {
                        string version = null;

                        try
                        {
                            Global.Log.Verbose("Finding version on controller");
                            // Each controller's Version is read on a background task, one
                            // controller at a time.
                            version = await Task.Run(() => controller.Version);
                        }
                        catch (Exception e)
                        {
                            // On the first failure the version becomes a placeholder and the loop
                            // stops. Because the finally still adds that entry, descs ends with
                            // the failing controller: with three controllers and the second
                            // failing, descs holds two lines.
                            descException = e;
                            version = "0.0.0.0.0";
                            Global.Log.Exception(descException);
                            break;
                        }
                        finally
                        {
                            // Runs on both the success and the failure path, so each visited
                            // controller gets exactly one line, in list order.
                            descs.Add(Resources.HostControllerDescription + " " + version);
                        }
                    }

                    // Let the user know about our major problem
                    if (descException != null)
                    {
                        // Only the status changes here; Instruction keeps its current text.
                        Status = Resources.DetectControllerFail;
                        OnStatusChanged(descException.Message, MessageBoxImage.Error);
                    }
                    else
                    {
                        // Only thing that really gets cleared, as Instruction text is the default
                        Status = Resources.ControllerReadyForUpdate;
                    }

                    // Replaces the whole collection, so the binding picks up the new list through
                    // the Controllers notification.
                    Controllers = new ObservableCollection<string>(descs);
                   
                    // Controller adapters found, select first
                    if (Controllers.Count > 0)
                    {
                        // Index 0 loads the first controller's image and instruction text. With an
                        // empty list, Image keeps its previous value.
                        ControllerIndex = 0;
                    }

                    Busy = false;
                    Progress = 0;
                });
            }
        }

        public ICommand UpdateCommand
        {
            get
            {
                return new AsyncDelegateCommand(async (_) =>
                {
                    Busy = true;
                    // Elapsed is cleared before Progress changes, so the time texts read zero and
                    // hide once the Progress setter raises.
                    Elapsed = TimeSpan.Zero;
                    Progress = double.NaN;
                    Status = Resources.FwUpdateTimeApproximation;
                    Stopwatch timer = new Stopwatch();
                    // Progress<T> posts callbacks to the synchronization context current when it
                    // is created. Elapsed is set before Progress because only the Progress setter
                    // raises the notifications that re-read it.
                    Progress<uint> progress = new Progress<uint>((cur) =>
                    {
                        Elapsed = timer.Elapsed;
                        // cur is a percentage; for example, 50 after 90 s gives a remaining time
                        // of 01:30.
                        Progress = cur;
                    });

                    // Reads the field rather than the property, so no image reload happens; Image
                    // must already hold the file chosen for this controller.
                    HostController controller = FwUpdateCoreAPI.LoadedControllersList.ElementAt(_controllerIndex);
                    timer.Start();

                    try
                    {
                        // Awaited directly, with progress flowing back through the callback above.
                        await controller.UpdateFirmwareAsync(Image.FilePath, true, progress);
                    }
                    catch (Exception e)
                    {
                        // Everything returns to idle with an empty bar. The time texts hide only
                        // if Progress actually changes to 0, because an equal value raises
                        // nothing.
                        Busy = false;
                        Elapsed = TimeSpan.Zero;
                        Progress = 0;
                        Status = Resources.FwUpdateFaile;
                        OnStatusChanged(e.Message, MessageBoxImage.Error);
                        
                        return;
                    }
                    finally
                    {
                        // Stops the timer on both the success and the failure path.
                        timer.Stop();
                    }

                    Busy = false;
                    // At 100 the bar is full and the remaining time computes to zero, shown as
                    // 00:00, while the last reported elapsed time stays visible.
                    Progress = 100;
                    Status = Resources.FwUpdateSuccess;
                    OnStatusChanged(Resources.FwUpdateComplete, MessageBoxImage.Warning);
                });
            }
        }
    }

}
