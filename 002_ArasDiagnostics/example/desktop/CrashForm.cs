/*
 * Shows a window with one button whose click throws an InvalidOperationException that wraps an
 * ArgumentException. Main calls UnhandledErrorHandler.AttachThreadExceptionHandler before
 * Application.Run starts the message loop in which that click's exception is raised.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Aras.Diagnostics;

namespace CrashExample
{
    /// <summary>
    /// A form whose button throws; the crash record is written by UnhandledErrorHandler.
    /// </summary>
    public class CrashForm : Form
    {
        public CrashForm()
        {
            Text = "Crash example";
            var button = new Button { Text = "Throw", Location = new Point(20, 20), Size = new Size(120, 40) };
            button.Click += (sender, e) =>
                throw new InvalidOperationException("The button failed", new ArgumentException("Inner cause of the failure"));
            Controls.Add(button);
        }

        [STAThread]
        static void Main()
        {
            UnhandledErrorHandler.AttachThreadExceptionHandler();
            Application.Run(new CrashForm());
        }
    }
}
