using System;

namespace WVDAdmin
{
    /// <summary>
    /// Writes each message with its time and level into the log box of the main window.
    /// </summary>
    public class LogWriter
    {
        public void Info(string message)
        {
            Write("Info", message);
        }

        public void Warning(string message)
        {
            Write("Warning", message);
        }

        public void Error(string message)
        {
            Write("Error", message);
        }

        private void Write(string level, string message)
        {
            // Before the main window exists there is no log box to write to.
            if (App.WvdMainForm == null)
                return;
            new MainWindow.MouseDonut().WriteToLb($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}{Environment.NewLine}");
        }
    }
}
