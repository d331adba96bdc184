/*
 * Holds the controller's configuration as plain properties and fills them from XML with
 * XmlSerializer, which sets each public property from the element of the same name. A property
 * missing from the file keeps its initial value, so CncPath stays empty and every number stays 0.
 * The Event* values are the skin event numbers that the tests pulse and check through the calls
 * CNCPipe records.
 */
using System.IO;
using System.Xml.Serialization;

namespace JoystickAcornUI
{
    /// <summary>
    /// The controller's settings, read from settings.xml beside the exe.
    /// </summary>
    public class AppSettings
    {
        public string CncPath { get; set; } = string.Empty;
        public bool DebugContLog { get; set; }

        public int HidVid { get; set; }
        public int HidPid { get; set; }
        /// <summary>
        /// Interface numbers of the button and axis HID devices; the tests expect 0 and 1, and a
        /// number that no device carries ends the worker with an error, as ControllerTests shows
        /// with 7.
        /// </summary>
        public int ButtonInterface { get; set; }
        public int AxisInterface { get; set; }
        public int ButtonReportsPerLoop { get; set; }

        /// <summary>
        /// All in milliseconds; ContKeepAliveMs and ContStopTimeoutMs govern when a continuous jog
        /// is held and released, and SendIntervalMs drops encoder detents that come too soon after
        /// a step.
        /// </summary>
        public int MainLoopSleepMs { get; set; }
        public int SendIntervalMs { get; set; }
        public int StepJogPulseMs { get; set; }
        public int ContKeepAliveMs { get; set; }
        public int ContStopTimeoutMs { get; set; }
        public int StopPulseMs { get; set; }
        public int FastPulseMs { get; set; }
        public int ModeSwitchDelayMs { get; set; }
        public int ModeRetryCount { get; set; }
        public int ModeRetryDelayMs { get; set; }

        public int EventJogXPlus { get; set; }
        public int EventJogXMinus { get; set; }
        public int EventJogYPlus { get; set; }
        public int EventJogYMinus { get; set; }
        public int EventJogZPlus { get; set; }
        public int EventJogZMinus { get; set; }
        public int EventJogAPlus { get; set; }
        public int EventJogAMinus { get; set; }
        public int EventStepX1 { get; set; }
        public int EventStepX10 { get; set; }
        public int EventStepX100 { get; set; }
        public int EventIncCont { get; set; }
        public int EventFastSlowJog { get; set; }
        public int EventCycleStart { get; set; }
        /// <summary>
        /// -1 means no UI pulse on stop.
        /// </summary>
        public int EventStopUi { get; set; }
        public int EventSpindleStart { get; set; }
        public int EventSpindleStop { get; set; }
        public int EventSpindleHigher { get; set; }
        public int EventSpindleLower { get; set; }
        public int EventFeedHigher { get; set; }
        public int EventFeedLower { get; set; }
        public int EventFeedReset { get; set; }
        public int EventFlood { get; set; }

        /// <summary>
        /// Throws if the file is missing or malformed; Form1 catches this and logs it instead of
        /// starting the controller.
        /// </summary>
        public static AppSettings Load(string path)
        {
            using FileStream stream = File.OpenRead(path);
            return (AppSettings)new XmlSerializer(typeof(AppSettings)).Deserialize(stream)!;
        }
    }
}
