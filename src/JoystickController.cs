/*
 * Connects a USB HID jog pendant to the CNC control through the CentroidAPI pipe. Start launches a
 * worker thread that prepares the CNC directory and DLL search path, connects the pipe and opens
 * two HID interfaces of one VID/PID, one for buttons and one for encoders. It then starts an
 * axis-reader thread that turns three encoder bytes into ±1 steps in volatile fields. Each worker
 * pass consumes those steps and maps X to jogging, Y to feed override and Z to spindle override,
 * and turns changed button reports into rising-edge actions that pulse PLC skin events or run
 * G-code. Stop clears the run flag, releases any held jog event, joins both threads and closes the
 * devices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using CentroidAPI;
using HidLibrary;

namespace JoystickAcornUI
{
    public class JoystickController
    {
        /// <summary>
        /// Adds a directory to the process DLL search path for loads that use the user-directory
        /// search; the wrapper below ignores the returned cookie.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr AddDllDirectory(string NewDirectory);

        /// <summary>
        /// Created anew by each Start that finds the controller not running.
        /// </summary>
        private Thread? _workerThread;

        /// <summary>
        /// Shared stop flag polled by the worker, the axis reader and both continuous-jog loops.
        /// Stop clears it, and so do the worker's failure exits and its finally block.
        /// </summary>
        private volatile bool _running;

        /// <summary>
        /// Settings passed to Start; null until the first Start, and read by the worker and the
        /// axis reader.
        /// </summary>
        private AppSettings? _settings;

        /// <summary>
        /// Created by Worker and set back to null in its finally block; every pipe helper returns
        /// early while it is null.
        /// </summary>
        private CNCPipe? _pipe;
        private HidDevice? _buttonDevice;
        private HidDevice? _axisDevice;

        /// <summary>
        /// One of "X", "Y", "Z" or "A", chosen by the axis buttons; it selects the jog events and
        /// the axis letter of the G92 command.
        /// </summary>
        private string _selectedAxis = "X";
        /// <summary>
        /// Button map decoded from the previous changed report, used for rising-edge detection. It
        /// starts empty, so a button already held in the first report counts as a fresh press.
        /// </summary>
        private Dictionary<string, bool> _lastButtons = new();
        /// <summary>
        /// Tracked only locally: it flips on every spindle press, whatever the machine's real
        /// spindle state is.
        /// </summary>
        private bool _spindleOn;

        /// <summary>
        /// MinValue makes the first incremental step always pass the SendIntervalMs rate limit.
        /// </summary>
        private DateTime _lastJogTime = DateTime.MinValue;
        private DateTime _contLastActivityTime = DateTime.MinValue;
        /// <summary>
        /// Skin event currently held on by continuous jogging, or null when none is held.
        /// </summary>
        private int? _contActiveEvent = null;

        /// <summary>
        /// Taken by Stop on the UI thread, by RunContinuousJog on the worker around each change of
        /// the held jog event and by every skin event call, so the event is never set again after
        /// Stop released it and the two threads' skin event calls do not overlap.
        /// </summary>
        private readonly object _contLock = new();

        private DateTime _contStartTime = DateTime.MinValue;

        private int _contLastDirection = 0;


        /// <summary>
        /// Copy of the last raw button report that was decoded; a report identical to it is
        /// skipped.
        /// </summary>
        private byte[]? _lastButtonReport;

        private Thread? _axisReaderThread;

        /// <summary>
        /// Written by the axis reader and zeroed by ConsumeLatestAxisSteps. Only the last nonzero
        /// step survives, so several detents between two polls collapse into a single step.
        /// </summary>
        private volatile int _latestXStep;
        private volatile int _latestYStep;
        private volatile int _latestZStep;
        /// <summary>
        /// Sign of the most recent nonzero X report; consuming steps does not clear it, so
        /// continuous jogging can still read it.
        /// </summary>
        private volatile int _latestXDirection;
        private long _latestAxisUpdateTicks;
        /// <summary>
        /// UTC ticks of the last nonzero X report, with 0 meaning none yet. Continuous jogging
        /// compares it against its own copy to detect new X movement.
        /// </summary>
        private long _latestXActivityTicks;

        public bool IsRunning => _running;

        /// <summary>
        /// Raised on whichever thread calls Log, including the worker and axis-reader threads, so
        /// handlers that touch UI controls must marshal to the UI thread.
        /// </summary>
        public event Action<string>? LogMessage;

        /// <summary>
        /// Does nothing while running. The flag is set before the thread starts, so IsRunning
        /// reports true at once, and a second call made during startup is ignored.
        /// </summary>
        public void Start(AppSettings settings)
        {
            if (_running)
                return;

            _settings = settings;
            _running = true;
            _workerThread = new Thread(Worker)
            {
                IsBackground = true,
                Name = "JoystickAcornWorker"
            };
            _workerThread.Start();
        }

        public void Stop()
        {
            // Cleared first so the worker, the reader and any continuous-jog loop leave their
            // loops before the joins below.
            _running = false;

            try
            {
                // Releases a held jog event at once instead of waiting for the worker's finally
                // block. The nested lock taken inside SetSkinEvent is allowed because Monitor
                // locks are reentrant on the same thread.
                lock (_contLock)
                if (_contActiveEvent.HasValue && _pipe != null)
                {
                    SetSkinEvent(_contActiveEvent.Value, false);
                    _contActiveEvent = null;
                }
            }
            catch { }

            try
            {
                if (_axisReaderThread != null && _axisReaderThread.IsAlive)
                {
                    // Join with a timeout returns after at most 500 ms whether or not the thread
                    // has ended, so Stop cannot hang on a blocked read.
                    _axisReaderThread.Join(500);
                }
            }
            catch { }

            try
            {
                if (_workerThread != null && _workerThread.IsAlive)
                {
                    _workerThread.Join(1000);
                }
            }
            catch { }

            try
            {
                // The worker's finally block also closes these devices, so CloseDevice may run
                // twice on the same device.
                _buttonDevice?.CloseDevice();
            }
            catch { }

            try
            {
                _axisDevice?.CloseDevice();
            }
            catch { }

            Log("Controller gestoppt.");
        }

        /// <summary>
        /// Makes the CNC directory the process's current directory and puts it on the process PATH,
        /// so native dependencies of CentroidAPI load from there. A missing directory throws, and
        /// Worker catches and logs it.
        /// </summary>
        private void PrepareCentroidEnvironment()
        {
            if (_settings == null)
                return;

            string cncPath = _settings.CncPath;

            if (string.IsNullOrWhiteSpace(cncPath) || !Directory.Exists(cncPath))
                throw new Exception("CNC-Pfad nicht gefunden: " + cncPath);

            // Changes the current directory for the whole process, not just this thread.
            Environment.CurrentDirectory = cncPath;

            string? path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;

            // Splits PATH on ';' and compares trimmed entries case-insensitively, so an entry with
            // a trailing space or different casing still counts as present and the directory is
            // not added twice.
            bool alreadyInPath = path
                .Split(';')
                .Any(p => string.Equals(p.Trim(), cncPath, StringComparison.OrdinalIgnoreCase));

            if (!alreadyInPath)
            {
                // Affects only this process's environment; the change is lost when the process
                // exits.
                Environment.SetEnvironmentVariable("PATH", cncPath + ";" + path);
            }

            try
            {
                if (OperatingSystem.IsWindows())
                {
                    // A resolver that returns IntPtr.Zero sends every DllImport of this assembly
                    // back to default resolution. SetDllImportResolver throws if a resolver is
                    // already registered for the assembly, as on a second Start, and the catch
                    // absorbs that.
                    NativeLibrary.SetDllImportResolver(typeof(JoystickController).Assembly, (string name, System.Reflection.Assembly assembly, DllImportSearchPath? path) =>
                    {
                        return IntPtr.Zero;
                    });
                }
            }
            catch { }

            try
            {
                if (Directory.Exists(cncPath))
                {
                    AddDllDirectorySafe(cncPath);
                }
            }
            catch { }

            Log("CNC-Pfad vorbereitet: " + cncPath);
        }

        /// <summary>
        /// Swallows any exception from the native call, for example when the entry point is
        /// unavailable.
        /// </summary>
        private void AddDllDirectorySafe(string path)
        {
            try
            {
                AddDllDirectory(path);
            }
            catch { }
        }


        /// <summary>
        /// Runs the whole session on the worker thread. Setup errors from path checks, pipe
        /// creation or HID lookup land in the catch and are logged, and the finally block always
        /// closes the devices and clears the pipe and run flag.
        /// </summary>
        private void Worker()
        {
            try
            {
                if (_settings == null)
                {
                    Log("Fehler: Keine Einstellungen geladen.");
                    _running = false;
                    return;
                }

                PrepareCentroidEnvironment();

                string dllPath = Path.Combine(_settings.CncPath, "CentroidAPI.dll");
                // Only logged; a missing DLL does not stop the setup sequence here.
                Log(File.Exists(dllPath) ? "CentroidAPI.dll gefunden." : "CentroidAPI.dll NICHT gefunden.");

                _pipe = new CNCPipe();

                // The returns in this block still run the finally block, which resets the fields
                // and the run flag.
                if (!_pipe.IsConstructed())
                {
                    Log("Keine Verbindung zu CNC12.");
                    _running = false;
                    return;
                }

                Log("mit Acorn CNC verbunden.");

                // OpenHidInterface throws when an interface is missing, so if either lookup fails
                // the axis reader is never started.
                _buttonDevice = OpenHidInterface(
                    _settings.HidVid,
                    _settings.HidPid,
                    _settings.ButtonInterface,
                    "Button-HID"
                );

                _axisDevice = OpenHidInterface(
                    _settings.HidVid,
                    _settings.HidPid,
                    _settings.AxisInterface,
                    "Axis-HID"
                );

                // Started only after _axisDevice is assigned, because the reader takes the device
                // from that field on every pass.
                _axisReaderThread = new Thread(AxisReaderLoop)
                {
                    IsBackground = true,
                    Name = "JoystickAxisReader"
                };
                _axisReaderThread.Start();


                try
                {
                    // Brings fast/slow into line with the current INC/CONT mode at startup; a
                    // failure here is logged and the loop still starts.
                    SyncFastSlowToCurrentIncCont();
                }
                catch (Exception ex)
                {
                    Log("Fast/Slow Init Fehler: " + ex.Message);
                }

                SetMessage("Joystick verbunden");
                Log("Bereit.");

                while (_running)
                {
                    if (_buttonDevice == null || _axisDevice == null)
                    {
                        Log("HID-Geräte nicht geöffnet.");
                        _running = false;
                        break;
                    }

                    // Buttons are polled both before and after the encoder handlers, which block
                    // for pulse durations or, in continuous mode, for a whole jog. No button
                    // reports are read while a continuous jog runs.
                    ReadButtonReports(_buttonDevice, _settings.ButtonReportsPerLoop);

                    ConsumeLatestAxisSteps(out int xStep, out int yStep, out int zStep);

                    HandleJogEncoder(xStep);
                    HandleFeedEncoder(yStep);
                    HandleSpindleEncoder(zStep);

                    ReadButtonReports(_buttonDevice, _settings.ButtonReportsPerLoop);

                    // With zero or a negative value the loop does not sleep and spins
                    // continuously.
                    if (_settings.MainLoopSleepMs > 0)
                    {
                        Thread.Sleep(_settings.MainLoopSleepMs);
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Fehler: " + ex.Message);

                if (ex.InnerException != null)
                {
                    Log("Inner Exception: " + ex.InnerException.Message);
                }
            }
            finally
            {
                try
                {
                    _buttonDevice?.CloseDevice();
                }
                catch { }

                try
                {
                    _axisDevice?.CloseDevice();
                }
                catch { }

                _buttonDevice = null;
                _axisDevice = null;

                _pipe = null;
                // Clearing the flag here also ends the axis-reader loop when the worker exits on
                // an error.
                _running = false;
            }
        }

        /// <summary>
        /// Drains axis reports on its own thread so encoder detents are captured while the worker
        /// is blocked in pulses or jogs. It publishes only the sign of each nonzero axis plus X
        /// activity time and direction.
        /// </summary>
        private void AxisReaderLoop()
        {
            try
            {
                while (_running)
                {
                    // Local copy, because the worker can set the field to null at any time.
                    HidDevice? device = _axisDevice;

                    if (device == null)
                    {
                        Thread.Sleep(1);
                        continue;
                    }

                    bool anyRead = false;

                    // Reads at most 32 reports per pass so the _running check runs regularly even
                    // under a steady report stream.
                    for (int i = 0; i < 32; i++)
                    {
                        // Called with a timeout of 0; an empty or non-existent report ends the
                        // batch.
                        HidReport report = device.ReadReport(0);

                        if (report == null || !report.Exists)
                            break;

                        anyRead = true;

                        byte[] data = report.Data;
                        // Reports shorter than three bytes are skipped, but they still count as
                        // read and so suppress the yield.
                        if (data == null || data.Length < 3)
                            continue;

                        // Bytes 0, 1 and 2 carry the X, Y and Z encoder values.
                        int xStep = DecodeAxisByte(data[0]);
                        int yStep = DecodeAxisByte(data[1]);
                        int zStep = DecodeAxisByte(data[2]);

                        long now = DateTime.UtcNow.Ticks;

                        // Zero values never overwrite a pending step. Reports +1 then 0 before a
                        // poll leave +1 pending, while +1 then -1 leave -1.
                        if (xStep != 0)
                        {
                            _latestXStep = xStep;
                            _latestXDirection = Math.Sign(xStep);
                            _latestXActivityTicks = now;
                            _latestAxisUpdateTicks = now;
                        }

                        if (yStep != 0)
                        {
                            _latestYStep = yStep;
                            _latestAxisUpdateTicks = now;
                        }

                        if (zStep != 0)
                        {
                            _latestZStep = zStep;
                            _latestAxisUpdateTicks = now;
                        }
                    }

                    if (!anyRead)
                    {
                        // Gives up the time slice when nothing arrived, instead of sleeping.
                        Thread.Yield();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the reader for good; the worker keeps running but receives no
                // new axis steps.
                Log("AxisReader Fehler: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the pending steps and zeroes them, so each step is handled once. X direction and
        /// X activity time are left as they are.
        /// </summary>
        private void ConsumeLatestAxisSteps(out int xStep, out int yStep, out int zStep)
        {
            xStep = _latestXStep;
            yStep = _latestYStep;
            zStep = _latestZStep;

            _latestXStep = 0;
            _latestYStep = 0;
            _latestZStep = 0;
        }

        private DateTime GetLatestXActivityUtc()
        {
            long ticks = _latestXActivityTicks;
            // Zero ticks means no X activity was ever recorded and maps to DateTime.MinValue.
            if (ticks <= 0)
                return DateTime.MinValue;

            return new DateTime(ticks, DateTimeKind.Utc);
        }

        private void HandleButtons(Dictionary<string, bool> currentButtons)
        {
            // A button rises when it is down in this report and was not down in the previous
            // decoded one; a name missing from either map counts as not pressed.
            bool Rising(string name) => currentButtons.GetValueOrDefault(name) && !_lastButtons.GetValueOrDefault(name);

            // If several axis buttons rise in one report, the checks run X, Y, Z, A and the last
            // match wins.
            if (Rising("axis_x"))
                _selectedAxis = "X";

            if (Rising("axis_y"))
                _selectedAxis = "Y";

            if (Rising("axis_z"))
                _selectedAxis = "Z";

            if (Rising("axis_a"))
                _selectedAxis = "A";

            // Mode sequences block the worker for two ModeSwitchDelayMs sleeps plus any retries,
            // and their result text goes to the CNC message window.
            if (Rising("step_mode"))
            {
                try
                {
                    SetMessage(EnsureIncSlowSequence().message);
                }
                catch (Exception ex)
                {
                    Log("INC Fehler: " + ex.Message);
                }
            }

            if (Rising("cont_mode"))
            {
                try
                {
                    SetMessage(EnsureContFastSequence().message);
                }
                catch (Exception ex)
                {
                    Log("CONT Fehler: " + ex.Message);
                }
            }

            // The step-size buttons act only while step_mode is held down, a level check rather
            // than an edge.
            if (currentButtons.GetValueOrDefault("step_mode"))
            {
                if (Rising("step_001mm"))
                {
                    PulseSkinEventUi(_settings!.EventStepX1, 20);
                }

                if (Rising("step_01mm"))
                {
                    PulseSkinEventUi(_settings!.EventStepX10, 20);
                }

                if (Rising("step_1mm"))
                {
                    PulseSkinEventUi(_settings!.EventStepX100, 20);
                }
            }

            if (Rising("start"))
            {
                try
                {
                    PulseSkinEventUi(_settings!.EventCycleStart, 20);
                }
                catch (Exception ex)
                {
                    Log("Cycle Start Fehler: " + ex.Message);
                    SetMessage("Cycle Start Fehler: " + ex.Message);
                }
            }

            // Pulses the stop event and cancels job execution; errors are ignored and "STOP" is
            // shown regardless.
            if (Rising("stop"))
            {
                try
                {
                    PulseStopShort(30);
                }
                catch { }

                SetMessage("STOP");
            }

            // Each press alternates between the start and stop events based on the local toggle.
            if (Rising("spindle"))
            {
                _spindleOn = !_spindleOn;

                if (_spindleOn)
                {
                    PulseSkinEventUi(_settings!.EventSpindleStart, 20);
                    SetMessage("Spindel An");
                }
                else
                {
                    PulseSkinEventUi(_settings!.EventSpindleStop, 20);
                    SetMessage("Spindel Aus");
                }
            }

            if (Rising("coolant"))
            {
                try
                {
                    PulseSkinEventUi(_settings!.EventFlood, 20);
                    SetMessage("Flood Toggle");
                }
                catch (Exception ex)
                {
                    Log("Kühlung Fehler: " + ex.Message);
                    SetMessage("Kühlung Fehler: " + ex.Message);
                }
            }

            if (Rising("feed_100"))
            {
                try
                {
                    PulseSkinEventUi(_settings!.EventFeedReset, 20);
                }
                catch { }
            }

            // Runs the macro through G65 without requiring cycle start; both errors and return
            // codes are ignored here.
            if (Rising("reference"))
            {
                try { JobRunCommand("G65 \"C:\\cncm\\system\\home_machine_cycle.cnc\"", requireCycleStart: false); } catch { }
            }

            if (Rising("tool_offset"))
            {
                try { JobRunCommand("G65 \"C:\\cncm\\system\\tool_offset_tool_change.cnc\"", requireCycleStart: false); } catch { }
            }

            // Switches to absolute mode and rapids to X0 Y0; Z is not commanded.
            if (Rising("goto0"))
            {
                try { JobRunCommand("G90\nG0 X0 Y0", requireCycleStart: false); } catch { }
            }

            if (Rising("all_axis_zero"))
            {
                try { JobRunCommand("G65 \"C:\\cncm\\system\\set_part_all_zero.cnc\"", requireCycleStart: false); } catch { }
            }

            // Zeroes the selected axis with G92; with Z selected, for example, the command is "G92
            // Z0".
            if (Rising("current_axis_zero"))
            {
                try
                {
                    string cmd = "G92 " + _selectedAxis + "0";
                    JobRunCommand(cmd, requireCycleStart: false);
                }
                catch { }
            }
        }

        /// <summary>
        /// Picks the first enumerated device whose path contains "&amp;mi_0" plus the interface
        /// number, the composite-interface marker in Windows device paths; interface 1 matches
        /// "&amp;mi_01". It throws when no path matches.
        /// </summary>
        private HidDevice OpenHidInterface(int vid, int pid, int interfaceNumber, string name)
        {
            List<HidDevice> devices = HidDevices.Enumerate(vid, pid).ToList();
            string miText = $"&mi_0{interfaceNumber}";

            HidDevice? target = devices.FirstOrDefault(d =>
                d.DevicePath != null &&
                d.DevicePath.IndexOf(miText, StringComparison.OrdinalIgnoreCase) >= 0);

            if (target == null)
            {
                throw new Exception($"{name} Interface {interfaceNumber} nicht gefunden.");
            }

            target.OpenDevice();
            Log($"{name} Interface {interfaceNumber} geöffnet:");
            return target;
        }

        private void ReadButtonReports(HidDevice device, int maxReports = 2)
        {
            for (int i = 0; i < maxReports; i++)
            {
                // Waits up to 1 ms per report and stops at the first empty one, so at most
                // maxReports reports are processed per call.
                HidReport report = device.ReadReport(1);
                if (report == null || !report.Exists)
                    break;

                byte[] data = report.Data;
                // Reports shorter than 8 bytes cannot hold the button mask at bytes 4 to 7 and are
                // skipped.
                if (data == null || data.Length < 8)
                    continue;

                bool changed = false;

                // The first report, or one whose length changed, always counts as a change.
                if (_lastButtonReport == null || _lastButtonReport.Length != data.Length)
                {
                    changed = true;
                }
                else
                {
                    for (int j = 0; j < data.Length; j++)
                    {
                        if (_lastButtonReport[j] != data[j])
                        {
                            changed = true;
                            break;
                        }
                    }
                }

                if (!changed)
                    continue;

                Dictionary<string, bool> currentButtons = DecodeButtonsFromReport(data);
                HandleButtons(currentButtons);

                // Stored after HandleButtons so Rising compares against the state before this
                // report. The data is cloned so later reads cannot alter the stored copy.
                _lastButtons = currentButtons;
                _lastButtonReport = (byte[])data.Clone();
            }
        }

        /// <summary>
        /// Reads bytes 4 to 7 as a little-endian 32-bit mask in which button n is bit n-1. Button 5
        /// is bit 4, mask 0x10 in byte 4, and button 17 is bit 16, bit 0 of byte 6.
        /// </summary>
        private bool IsButtonDown(byte[] report, int buttonNumber)
        {
            if (report.Length < 8)
                return false;

            if (buttonNumber < 1 || buttonNumber > 32)
                return false;

            uint raw = (uint)(
                report[4] |
                (report[5] << 8) |
                (report[6] << 16) |
                (report[7] << 24)
            );

            int bitPos = buttonNumber - 1;

            return (raw & (1u << bitPos)) != 0;
        }

        private Dictionary<string, bool> DecodeButtonsFromReport(byte[] report)
        {
            // Every name is preset to false so lookups are defined even for a short report;
            // buttons 1, 8, 10, 16 and 24 to 32 are not mapped.
            Dictionary<string, bool> buttons = new Dictionary<string, bool>
            {
                ["coolant"] = false,
                ["current_axis_zero"] = false,
                ["stop"] = false,
                ["start"] = false,
                ["reference"] = false,
                ["goto0"] = false,
                ["tool_offset"] = false,
                ["step_1mm"] = false,
                ["step_01mm"] = false,
                ["step_001mm"] = false,
                ["spindle"] = false,
                ["feed_100"] = false,
                ["axis_a"] = false,
                ["axis_y"] = false,
                ["axis_x"] = false,
                ["axis_z"] = false,
                ["all_axis_zero"] = false,
                ["cont_mode"] = false,
                ["step_mode"] = false
            };

            if (report.Length < 8)
                return buttons;

            buttons["coolant"] = IsButtonDown(report, 2);
            buttons["current_axis_zero"] = IsButtonDown(report, 3);
            buttons["stop"] = IsButtonDown(report, 4);
            buttons["start"] = IsButtonDown(report, 5);
            buttons["reference"] = IsButtonDown(report, 6);
            buttons["goto0"] = IsButtonDown(report, 7);
            buttons["tool_offset"] = IsButtonDown(report, 9);
            buttons["cont_mode"] = IsButtonDown(report, 11);
            buttons["step_mode"] = IsButtonDown(report, 15);
            buttons["step_1mm"] = IsButtonDown(report, 12);
            buttons["step_01mm"] = IsButtonDown(report, 13);
            buttons["step_001mm"] = IsButtonDown(report, 14);
            buttons["spindle"] = IsButtonDown(report, 17);
            buttons["feed_100"] = IsButtonDown(report, 18);

            buttons["axis_a"] = IsButtonDown(report, 19);
            buttons["axis_y"] = IsButtonDown(report, 20);
            buttons["axis_x"] = IsButtonDown(report, 21);
            buttons["axis_z"] = IsButtonDown(report, 22);
            buttons["all_axis_zero"] = IsButtonDown(report, 23);

            return buttons;
        }

        /// <summary>
        /// Keeps only the sign of the byte read as a signed value: 0x03 gives +1, 0xFE (-2) gives
        /// -1 and 0x80 gives -1, so the size of the movement is ignored.
        /// </summary>
        private int DecodeAxisByte(byte value)
        {
            if (value == 0x00)
                return 0;

            sbyte signedValue = unchecked((sbyte)value);

            if (signedValue > 0)
                return 1;   // positiv: raus

            if (signedValue < 0)
                return -1;  // negativ: rein

            return 0;
        }

        /// <summary>
        /// Uses one X encoder step. In INC mode it pulses the step-jog event for the selected axis;
        /// otherwise it blocks in RunContinuousJog until the jog is released. The mode is read from
        /// the PLC on every step.
        /// </summary>
        private void HandleJogEncoder(int xStep)
        {
            if (xStep == 0 || _pipe == null || _settings == null)
                return;

            try
            {
                bool incMode = IsIncMode();

                DateTime now = DateTime.UtcNow;

                if (incMode)
                {
                    // Steps inside the interval are dropped, not queued. With SendIntervalMs at
                    // 50, steps at 0, 20 and 60 ms give pulses at 0 and 60 ms.
                    if ((now - _lastJogTime).TotalMilliseconds < _settings.SendIntervalMs)
                        return;

                    int? eventNumber = GetStepJogEvent(_selectedAxis, xStep);

                    if (eventNumber.HasValue)
                    {
                        PulseSkinEventFast(eventNumber.Value, _settings.StepJogPulseMs);
                        _lastJogTime = now;
                    }
                }
                else
                {
                    int? eventNumber = GetContJogEvent(_selectedAxis, xStep);

                    if (eventNumber.HasValue)
                    {
                        RunContinuousJog(eventNumber.Value, xStep);
                    }
                }
            }
            catch (Exception ex)
            {
                SetMessage("Jog Fehler: " + ex.Message);
            }
        }

        /// <summary>
        /// Holds the jog event on while X detents keep arriving and services feed and spindle steps
        /// meanwhile. The first loop keeps the event held while the last X activity is under
        /// ContKeepAliveMs old; after that a second loop waits up to ContStopTimeoutMs more before
        /// returning. With 100 and 50 ms, a last detent at t=0 releases at about 150 ms.
        /// </summary>
        private void RunContinuousJog(int eventNumber, int firstDirection)
        {
            if (_settings == null || _pipe == null)
                return;

            try
            {
                SetSkinEvent(eventNumber, true);
                _contActiveEvent = eventNumber;
                _contStartTime = DateTime.UtcNow;
                _contLastDirection = Math.Sign(firstDirection);

                // Baseline for spotting newer X reports. The detent that started this jog already
                // set the stored time, so only later reports count; without any recorded activity
                // the current time is used.
                DateTime lastXActivity = GetLatestXActivityUtc();
                if (lastXActivity == DateTime.MinValue)
                    lastXActivity = DateTime.UtcNow;

                if (_settings.DebugContLog)
                {
                    Log($"CONT START: axis={_selectedAxis}, dir={(firstDirection > 0 ? "+" : "-")}");
                }

                while (_running)
                {
                    // The X step is discarded because X movement is followed here through the
                    // activity time and direction fields.
                    ConsumeLatestAxisSteps(out int _, out int yStep, out int zStep);

                    if (yStep != 0)
                        HandleFeedEncoder(yStep);

                    if (zStep != 0)
                        HandleSpindleEncoder(zStep);

                    DateTime latestX = GetLatestXActivityUtc();

                    if (latestX > lastXActivity)
                    {
                        lastXActivity = latestX;

                        // Direction of the newest X report; a reversal maps to the opposite event
                        // for the same axis.
                        int dir = _latestXDirection;
                        if (dir != 0)
                        {
                            int? nextEvent = GetContJogEvent(_selectedAxis, dir);

                            lock (_contLock)
                            if (nextEvent.HasValue && nextEvent.Value != _contActiveEvent)
                            {
                                // The old event is released before the new one is set, so both
                                // directions are never held at once.
                                if (_contActiveEvent.HasValue)
                                    SetSkinEvent(_contActiveEvent.Value, false);

                                SetSkinEvent(nextEvent.Value, true);
                                _contActiveEvent = nextEvent.Value;
                                _contLastDirection = dir;
                            }
                        }
                    }

                    // Time since the last X detent; staying under ContKeepAliveMs keeps the event
                    // held.
                    double idleMs = (DateTime.UtcNow - lastXActivity).TotalMilliseconds;

                    if (idleMs < _settings.ContKeepAliveMs)
                    {
                        Thread.Yield();
                        continue;
                    }
                    else
                    {
                        // Start of the grace period measured against ContStopTimeoutMs.
                        DateTime keepAliveEnded = DateTime.UtcNow;

                        while (_running)
                        {
                            ConsumeLatestAxisSteps(out int _, out int yStep2, out int zStep2);

                            if (yStep2 != 0)
                                HandleFeedEncoder(yStep2);

                            if (zStep2 != 0)
                                HandleSpindleEncoder(zStep2);

                            DateTime latestX2 = GetLatestXActivityUtc();

                            if (latestX2 > lastXActivity)
                            {
                                lastXActivity = latestX2;

                                int dir2 = _latestXDirection;

                                // Breaking here returns to the outer loop with a refreshed
                                // lastXActivity, so the keepalive window starts over.
                                if (dir2 == 0)
                                    break;

                                int? nextEvent2 = GetContJogEvent(_selectedAxis, dir2);

                                if (!nextEvent2.HasValue)
                                    break;

                                lock (_contLock)
                                if (nextEvent2.Value != _contActiveEvent)
                                {
                                    if (_contActiveEvent.HasValue)
                                        SetSkinEvent(_contActiveEvent.Value, false);

                                    SetSkinEvent(nextEvent2.Value, true);
                                    _contActiveEvent = nextEvent2.Value;
                                    _contLastDirection = dir2;
                                }

                                // Any new X activity in the grace period resumes the main hold
                                // loop, whether or not the event changed.
                                break;
                            }

                            double extraIdle = (DateTime.UtcNow - keepAliveEnded).TotalMilliseconds;

                            if (extraIdle >= _settings.ContStopTimeoutMs)
                            {
                                if (_settings.DebugContLog)
                                {
                                    Log($"CONT RELEASE keepalive={idleMs:0} ms, stop={extraIdle:0} ms");
                                }
                                // Returning runs the finally block, which releases the event and
                                // sends the stop pulse.
                                return;
                            }

                            Thread.Yield();
                        }
                    }
                }
            }
            finally
            {
                try
                {
                    lock (_contLock)
                    if (_contActiveEvent.HasValue)
                    {
                        SetSkinEvent(_contActiveEvent.Value, false);
                        _contActiveEvent = null;
                    }

                    // Runs after every exit, including Stop and exceptions, so a released
                    // continuous jog always ends with a stop pulse and a job cancel.
                    PulseStopShort(_settings!.StopPulseMs);
                }
                catch { }
            }
        }

        private void HandleContRelease()
        {
        }

        /// <summary>
        /// Each step blocks the worker for about 80 ms; steps that arrive meanwhile collapse into
        /// one pending step.
        /// </summary>
        private void HandleFeedEncoder(int yStep)
        {
            if (yStep == 0 || _settings == null)
                return;

            try
            {
                if (yStep < 0)
                {
                    PulseSkinEventUi(_settings.EventFeedLower, 80);
                }
                else
                {
                    PulseSkinEventUi(_settings.EventFeedHigher, 80);
                }
            }
            catch (Exception ex)
            {
                Log("Feed Fehler: " + ex.Message);
            }
        }

        /// <summary>
        /// Positive Z steps raise the spindle override and negative ones lower it, with the same 80
        /// ms pulse as the feed encoder.
        /// </summary>
        private void HandleSpindleEncoder(int zStep)
        {
            if (zStep == 0 || _settings == null)
                return;

            try
            {
                if (zStep > 0)
                {
                    PulseSkinEventUi(_settings.EventSpindleHigher, 80);
                }
                else
                {
                    PulseSkinEventUi(_settings.EventSpindleLower, 80);
                }
            }
            catch (Exception ex)
            {
                Log("Spindel Fehler: " + ex.Message);
            }
        }

        /// <summary>
        /// Pairs INC with slow and CONT with fast, pulsing the fast/slow event only when the two
        /// PLC outputs disagree.
        /// </summary>
        private void SyncFastSlowToCurrentIncCont()
        {
            bool incMode = IsIncMode();
            bool slowMode = IsSlowMode();

            if (slowMode != incMode)
            {
                SetFastSlowMode(incMode);
            }
        }

        private (bool ok, string message) EnsureContFastSequence()
        {
            if (_settings == null)
                return (false, "Keine Einstellungen.");

            // A null result, meaning the mode could not be read, is treated as success and the
            // sequence goes on.
            var incNow = SetIncContMode(false); // false = CONT
            if (incNow ?? false) return (false, "CONT Umschaltung hat nicht geklappt, immer noch INC");

            Thread.Sleep(_settings.ModeSwitchDelayMs);

            var slowNow = SetFastSlowMode(false); // false = Fast
            if (slowNow ?? false) return (false, "Fast/Slow Umschaltung hat nicht geklappt, immer noch SLOW");

            Thread.Sleep(_settings.ModeSwitchDelayMs);

            return (true, "Modus: CONT / FAST");
        }

        private (bool ok, string message) EnsureIncSlowSequence()
        {
            if (_settings == null)
                return (false, "Keine Einstellungen.");

            var incNow = SetIncContMode(true); // true = INC
            // Comparing with false lets both true and null continue, so only a confirmed CONT
            // state fails here.
            if (incNow == false) return (false, "INC Umschaltung hat nicht geklappt, immer noch CONT");

            Thread.Sleep(_settings.ModeSwitchDelayMs);

            var slowNow = SetFastSlowMode(true); // true = Slow
            if (slowNow == false) return (false, "Fast/Slow Umschaltung hat nicht geklappt, immer noch FAST");

            Thread.Sleep(_settings.ModeSwitchDelayMs);

            return (true, "Modus: INC / SLOW");
        }

        /// <summary>
        /// Reads the PLC output by number; without a pipe GetOutputState returns false, so this
        /// reads as fast.
        /// </summary>
        private bool IsSlowMode()
        {
            return GetOutputState(1094);
        }

        private bool IsIncMode()
        {
            return GetOutputState(1082);
        }

        /// <summary>
        /// Polls every pollMs until the state matches or the timeout ends; read errors count as not
        /// yet matched. With the defaults that is about 25 polls in 250 ms.
        /// </summary>
        private bool WaitForSlowMode(bool wantSlow, int timeoutMs = 250, int pollMs = 10)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);

            while (DateTime.UtcNow < end)
            {
                try
                {
                    if (IsSlowMode() == wantSlow)
                        return true;
                }
                catch { }

                Thread.Sleep(pollMs);
            }

            return false;
        }

        private bool WaitForIncMode(bool wantInc, int timeoutMs = 250, int pollMs = 10)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);

            while (DateTime.UtcNow < end)
            {
                try
                {
                    if (IsIncMode() == wantInc)
                        return true;
                }
                catch { }

                Thread.Sleep(pollMs);
            }

            return false;
        }

        /// <summary>
        /// The same event is pulsed whether slow or fast is wanted, so it acts as a toggle here.
        /// Returns the state read afterwards, or null when settings are missing or the first read
        /// fails.
        /// </summary>
        private bool? SetFastSlowMode(bool wantSlow)
        {
            if (_settings == null)
                return null;

            bool currentSlow;

            try
            {
                currentSlow = IsSlowMode();
            }
            catch
            {
                return null;
            }

            if (currentSlow == wantSlow)
                return currentSlow;

            // Each attempt pulses, waits up to 250 ms for the state and then sleeps
            // ModeRetryDelayMs. With ModeRetryCount at 0 nothing is pulsed and the current state
            // is returned.
            for (int i = 1; i <= _settings.ModeRetryCount; i++)
            {
                PulseSkinEventFast(_settings.EventFastSlowJog, _settings.FastPulseMs);

                if (WaitForSlowMode(wantSlow))
                    return IsSlowMode();

                Thread.Sleep(_settings.ModeRetryDelayMs);

                try
                {
                    currentSlow = IsSlowMode();
                }
                catch { }
            }

            // This final read is not inside a try, so a PLC read error here reaches the caller.
            return IsSlowMode();
        }

        /// <summary>
        /// Same toggle-and-confirm scheme as SetFastSlowMode, applied to the INC/CONT event and
        /// output.
        /// </summary>
        private bool? SetIncContMode(bool wantInc)
        {
            if (_settings == null)
                return null;

            bool currentInc;

            try
            {
                currentInc = IsIncMode();
            }
            catch
            {
                return null;
            }

            if (currentInc == wantInc)
                return currentInc;

            for (int i = 1; i <= _settings.ModeRetryCount; i++)
            {
                PulseSkinEventFast(_settings.EventIncCont, _settings.FastPulseMs);

                if (WaitForIncMode(wantInc))
                    return IsIncMode();

                Thread.Sleep(_settings.ModeRetryDelayMs);

                try
                {
                    currentInc = IsIncMode();
                }
                catch { }
            }

            return IsIncMode();
        }

        /// <summary>
        /// Holds the event on for pulseMs and then clears it. Each SetSkinEvent takes the lock
        /// separately, so the other thread can run skin event calls between the two.
        /// </summary>
        private void PulseSkinEventFast(int eventNumber, int pulseMs)
        {
            SetSkinEvent(eventNumber, true);
            Thread.Sleep(pulseMs);
            SetSkinEvent(eventNumber, false);
        }

        /// <summary>
        /// Behaves the same as PulseSkinEventFast; the default 20 ms pulse is the one most button
        /// actions use.
        /// </summary>
        private void PulseSkinEventUi(int eventNumber, int pulseMs = 20)
        {
            SetSkinEvent(eventNumber, true);
            Thread.Sleep(pulseMs);
            SetSkinEvent(eventNumber, false);
        }

        private void PulseStopShort(int pulseMs = 30)
        {
            try
            {
                if (_pipe == null || _settings == null)
                    return;

                // A negative EventStopUi skips the UI pulse, but job execution is still cancelled.
                if (_settings.EventStopUi >= 0)
                    PulseSkinEventUi(_settings.EventStopUi, pulseMs);

                _pipe.job.CancelExecution();
            }
            catch (Exception ex)
            {
                Log("STOP Kurz Fehler: " + ex.Message);
            }
        }

        /// <summary>
        /// Maps an axis and direction to the configured jog event; a direction of zero or less
        /// picks the minus event, and an unknown axis gives null.
        /// </summary>
        private int? GetStepJogEvent(string axis, int direction)
        {
            if (_settings == null)
                return null;

            if (axis == "X")
                return direction > 0 ? _settings.EventJogXPlus : _settings.EventJogXMinus;

            if (axis == "Y")
                return direction > 0 ? _settings.EventJogYPlus : _settings.EventJogYMinus;

            if (axis == "Z")
                return direction > 0 ? _settings.EventJogZPlus : _settings.EventJogZMinus;

            if (axis == "A")
                return direction > 0 ? _settings.EventJogAPlus : _settings.EventJogAMinus;

            return null;
        }

        /// <summary>
        /// Continuous jogging uses the same event mapping as step jogging.
        /// </summary>
        private int? GetContJogEvent(string axis, int direction)
        {
            return GetStepJogEvent(axis, direction);
        }

        /// <summary>
        /// Returns null without a pipe; the lock serializes PLC skin event calls from the worker
        /// and the caller of Stop. Callers ignore the returned code.
        /// </summary>
        private CNCPipe.ReturnCode? SetSkinEvent(int eventNumber, bool state)
        {
            if (_pipe == null)
                return null;

            lock (_contLock)
                return _pipe.plc.SetSkinEventState(eventNumber, state ? 1 : 0);
        }

        /// <summary>
        /// Returns false when no pipe exists instead of querying the PLC.
        /// </summary>
        private bool GetOutputState(int outputNumber)
        {
            if (_pipe == null)
                return false;

            return _pipe.plc.GetOutputState(outputNumber);
        }

        private CNCPipe.ReturnCode? JobRunCommand(string command, bool requireCycleStart)
        {
            if (_pipe == null)
                return null;

            return _pipe.job.RunCommand(command, requireCycleStart);
        }

        /// <summary>
        /// Adds the text to the CNC message window with the two fixed colour arguments. It does
        /// nothing before the pipe exists, and errors are ignored.
        /// </summary>
        private void SetMessage(string text)
        {
            if (_pipe == null)
                return;

            try
            {
                _pipe.message_window.AddMessage(text, 0x00800000, 0x0000FFFF);
            }
            catch { }
        }

        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        private void Log(string text)
        {
            LogMessage?.Invoke(text);
        }
    }
}
