using System.Collections.Concurrent;
using System.IO;
using CentroidAPI;
using JoystickAcornUI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JoystickAcornUI.Tests
{
    /// <summary>
    /// One run of the controller against the stand-ins: the pendant plays the given reports after
    /// a base file (VID/PID and both interfaces idle), the CNC12 stand-in starts afresh.
    /// </summary>
    internal sealed class Pendant : IDisposable
    {
        public const int Coolant = 2, CurrentAxisZero = 3, Stop = 4, Start = 5, Reference = 6, Goto0 = 7, ToolOffset = 9,
            ContMode = 11, Step1mm = 12, Step01mm = 13, Step001mm = 14, StepMode = 15, Spindle = 17, Feed100 = 18,
            AxisY = 20, AllAxisZero = 23;

        public readonly JoystickController Controller = new();
        public readonly ConcurrentQueue<string> Log = new();
        public readonly AppSettings Settings = AppSettings.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.xml"));

        public Pendant(string reports, string outputs = "")
        {
            string file = Path.Combine(Path.GetTempPath(), "joystick-test-pendant.txt");
            File.WriteAllText(file, "1234 5678\n0 0 0000000000000000\n0 1 000000\n" + reports);
            Environment.SetEnvironmentVariable("HIDLIBRARY_STUB_FILE", file);
            Environment.SetEnvironmentVariable("CENTROIDAPI_STUB_OUTPUTS", outputs);
            Environment.SetEnvironmentVariable("CENTROIDAPI_STUB_TOGGLES", $"{Settings.EventIncCont}:1082,{Settings.EventFastSlowJog}:1094");
            CNCPipe.Reset();
            Controller.LogMessage += Log.Enqueue;
        }

        /// <summary>
        /// A button report at ms with the given buttons held.
        /// </summary>
        public static string Buttons(int ms, params int[] buttons)
        {
            uint bits = 0;
            foreach (int button in buttons)
                bits |= 1u << (button - 1);

            return $"{ms} 0 00000000{bits & 0xFF:x2}{(bits >> 8) & 0xFF:x2}{(bits >> 16) & 0xFF:x2}{bits >> 24:x2}\n";
        }

        /// <summary>
        /// An encoder report at ms: one detent (+1, -1 or 0) each for X, Y and Z.
        /// </summary>
        public static string Detents(int ms, int x, int y, int z) => $"{ms} 1 {(byte)x:x2}{(byte)y:x2}{(byte)z:x2}\n";

        public static string[] Pulse(int eventNumber) => new[] { $"SetSkinEventState({eventNumber}, 1)", $"SetSkinEventState({eventNumber}, 0)" };

        public static string Message(string text) => $"AddMessage({text}, 8388608, 65535)";

        /// <summary>
        /// What the controller did to CNC12, without connecting and reading outputs.
        /// </summary>
        public static List<string> Actions() => CNCPipe.Calls
            .Where(call => !call.StartsWith("GetOutputState") && call != "new CNCPipe()" && !call.StartsWith("IsConstructed"))
            .ToList();

        public void Run() => Controller.Start(Settings);

        /// <summary>
        /// Starts the controller and waits until CNC12 has seen as many actions as expected: each a
        /// call or a Pulse.
        /// </summary>
        public void Expect(params object[] expected)
        {
            List<string> all = expected.SelectMany(part => part as string[] ?? new[] { (string)part }).ToList();
            Run();
            WaitFor(() => Actions().Count >= all.Count);
            Assert.Equal(all, Actions());
        }

        public void WaitFor(Func<bool> condition)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(30);
            while (!condition() && DateTime.UtcNow < deadline)
                Thread.Sleep(10);

            Assert.True(condition(), string.Join("\n", CNCPipe.Calls.Concat(Log)));
        }

        public void Dispose() => Controller.Stop();
    }
}
