/*
 * Runs the real form: clicking Start must log the connection, both opened interfaces and Bereit.,
 * and closing the window must stop the controller, which the last log line shows.
 */
using Xunit;

namespace JoystickAcornUI.Tests
{
    public class MainWindowTests
    {
        [Fact]
        public void StartConnectsOpensBothInterfacesAndClosingStops()
        {
            using var pendant = new Pendant("");
            using var window = new Form1();
            window.Show();

            window.buttonStart.PerformClick();
            pendant.WaitFor(() =>
            {
                // Log lines reach the text box through BeginInvoke, so the message loop is pumped
                // while waiting.
                Application.DoEvents();
                return window.textBoxLog.Text.Contains("Bereit.");
            });
            window.Close();

            Assert.Equal(
                new[] { "CNC-Pfad vorbereitet: /tmp", "CentroidAPI.dll NICHT gefunden.", "mit Acorn CNC verbunden.",
                    "Button-HID Interface 0 geöffnet:", "Axis-HID Interface 1 geöffnet:", "Bereit.", "Controller gestoppt." },
                window.textBoxLog.Lines.Where(line => line.Length > 0));
        }
    }
}
