// Stand-in for CNC12's CentroidAPI.dll, which ships only with CNC12: a simulated control with the
// members that JoystickAcornUI calls. It keeps skin event and output states for the process, prints
// every call on standard output and records it in Calls. See README.md.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace CentroidAPI
{
    public class CNCPipe
    {
        public enum ReturnCode
        {
            SUCCESS
        }

        /// <summary>
        /// Every call in order, as printed.
        /// </summary>
        public static readonly ConcurrentQueue<string> Calls = new();

        private static readonly object Sync = new();
        private static readonly Dictionary<int, int> SkinEvents = new();
        private static readonly HashSet<int> Outputs = new();
        private static readonly Dictionary<int, int> Toggles = new();

        public readonly Plc plc = new();
        public readonly Job job = new();
        public readonly MessageWindow message_window = new();

        static CNCPipe()
        {
            Reset();
        }

        public CNCPipe()
        {
            Record("new CNCPipe()");
        }

        /// <summary>
        /// Starts the simulated control afresh: no calls, no skin events on, and the outputs and
        /// toggles from CENTROIDAPI_STUB_OUTPUTS ("1082,1094") and CENTROIDAPI_STUB_TOGGLES
        /// ("40:1082,41:1094").
        /// </summary>
        public static void Reset()
        {
            lock (Sync)
            {
                while (Calls.TryDequeue(out _)) { }
                SkinEvents.Clear();
                Outputs.Clear();
                Toggles.Clear();

                foreach (string output in Split("CENTROIDAPI_STUB_OUTPUTS"))
                    Outputs.Add(int.Parse(output));

                foreach (string toggle in Split("CENTROIDAPI_STUB_TOGGLES"))
                {
                    string[] pair = toggle.Split(':');
                    Toggles[int.Parse(pair[0])] = int.Parse(pair[1]);
                }
            }
        }

        public bool IsConstructed()
        {
            Record("IsConstructed() = True");
            return true;
        }

        private static IEnumerable<string> Split(string variable)
        {
            return (Environment.GetEnvironmentVariable(variable) ?? "")
                .Split(',')
                .Select(s => s.Trim())
                .Where(s => s.Length > 0);
        }

        private static void Record(string call)
        {
            Calls.Enqueue(call);
            Console.WriteLine("CNC12: " + call);
        }

        public class Plc
        {
            /// <summary>
            /// Switching on an event that CENTROIDAPI_STUB_TOGGLES names flips its output, as the
            /// control's PLC does.
            /// </summary>
            public ReturnCode SetSkinEventState(int eventNumber, int state)
            {
                lock (Sync)
                {
                    SkinEvents.TryGetValue(eventNumber, out int previous);
                    SkinEvents[eventNumber] = state;

                    if (state != 0 && previous == 0 && Toggles.TryGetValue(eventNumber, out int output) && !Outputs.Remove(output))
                        Outputs.Add(output);
                }

                Record($"SetSkinEventState({eventNumber}, {state})");
                return ReturnCode.SUCCESS;
            }

            public bool GetOutputState(int outputNumber)
            {
                bool on;
                lock (Sync)
                    on = Outputs.Contains(outputNumber);

                Record($"GetOutputState({outputNumber}) = {on}");
                return on;
            }
        }

        public class Job
        {
            public ReturnCode RunCommand(string command, bool requireCycleStart)
            {
                Record($"RunCommand({command.Replace("\n", "\\n")}, {requireCycleStart})");
                return ReturnCode.SUCCESS;
            }

            public void CancelExecution()
            {
                Record("CancelExecution()");
            }
        }

        public class MessageWindow
        {
            public void AddMessage(string text, int color, int backgroundColor)
            {
                Record($"AddMessage({text}, {color}, {backgroundColor})");
            }
        }
    }
}
