/*
 * Checks the controller's lifecycle: a second Start while running does nothing, Stop releases a
 * held continuous jog and logs its end, and a failure in setup ends the worker before it reports
 * ready.
 */
using CentroidAPI;
using Xunit;
using static JoystickAcornUI.Tests.Pendant;

namespace JoystickAcornUI.Tests
{
    public class ControllerTests
    {
        [Fact]
        public void StopReleasesHeldJogAndSecondStartDoesNothing()
        {
            using var pendant = new Pendant(Detents(300, 1, 0, 0));
            AppSettings s = pendant.Settings;
            // With a keep-alive of a minute the X+ jog stays held, so the release checked below
            // comes from Stop.
            s.ContKeepAliveMs = 60000;

            pendant.Run();
            pendant.Run();
            pendant.WaitFor(() => Actions().Contains($"SetSkinEventState({s.EventJogXPlus}, 1)"));
            // A single CNCPipe shows that the second Run started no second worker.
            Assert.Single(CNCPipe.Calls, "new CNCPipe()");

            pendant.Controller.Stop();

            Assert.Contains($"SetSkinEventState({s.EventJogXPlus}, 0)", Actions());
            Assert.Equal("Controller gestoppt.", pendant.Log.Last());
            Assert.False(pendant.Controller.IsRunning);
        }

        [Theory]
        [InlineData(nameof(AppSettings.CncPath), "Fehler: CNC-Pfad nicht gefunden: /nicht/da")]
        [InlineData(nameof(AppSettings.ButtonInterface), "Fehler: Button-HID Interface 7 nicht gefunden.")]
        [InlineData(nameof(AppSettings.AxisInterface), "Fehler: Axis-HID Interface 7 nicht gefunden.")]
        public void MissingCncFolderOrInterfaceEndsTheWorker(string setting, string error)
        {
            // An empty report list still yields both interfaces, so each case fails only on the
            // setting it changes; no interface path carries 7.
            using var pendant = new Pendant("");
            if (setting == nameof(AppSettings.CncPath))
                pendant.Settings.CncPath = "/nicht/da";
            else
                typeof(AppSettings).GetProperty(setting)!.SetValue(pendant.Settings, 7);

            pendant.Run();

            pendant.WaitFor(() => pendant.Log.Contains(error) && !pendant.Controller.IsRunning);
            Assert.DoesNotContain("Bereit.", pendant.Log);
        }
    }
}
