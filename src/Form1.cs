/*
 * Ties both buttons and the window's closing to one JoystickController. Start reads settings.xml
 * from the application folder and hands it to the controller, while Stop and closing both stop it.
 * The controller's log lines reach the text box through AppendLog.
 */
using System.IO;

namespace JoystickAcornUI
{
    public partial class Form1 : Form
    {
        private readonly JoystickController _controller = new();

        public Form1()
        {
            InitializeComponent();
            _controller.LogMessage += AppendLog;
        }

        private void buttonStart_Click(object? sender, EventArgs e)
        {
            try
            {
                // Settings are read again on every click, so edits to settings.xml take effect on
                // the next Start.
                _controller.Start(AppSettings.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.xml")));
            }
            catch (Exception ex)
            {
                AppendLog("Fehler: Einstellungen nicht lesbar: " + ex.Message);
            }
        }

        private void buttonStop_Click(object? sender, EventArgs e)
        {
            _controller.Stop();
        }

        private void Form1_FormClosing(object? sender, FormClosingEventArgs e)
        {
            _controller.Stop();
        }

        /// <summary>
        /// The controller logs from its worker thread, so lines are handed to the UI thread.
        /// </summary>
        private void AppendLog(string text)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(AppendLog), text);
                return;
            }

            textBoxLog.AppendText(text + Environment.NewLine);
        }
    }
}
