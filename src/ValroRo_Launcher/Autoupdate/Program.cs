/*
 * Starts the updater window after making sure no other copy of the same executable is running.
 * Main waits one second and asks PriorProcess for a duplicate; if one is found it shows a message
 * and quits. Otherwise it sets DPI awareness, then runs FormAutoupdate on the STA thread.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace Autoupdate
{
    static class Program
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr ctx);
        [System.Runtime.InteropServices.DllImport("shcore.dll")]
        private static extern int SetProcessDpiAwareness(int v);

        // Per-monitor V2, then per-monitor, then system aware; failures are ignored.
        private static void SetDpiAwareness()
        {
            // -4 is the per-monitor-aware-v2 context handle. The catch covers systems whose user32
            // lacks this export, where the call throws instead of returning false.
            try { if (SetProcessDpiAwarenessContext(new IntPtr(-4))) return; }
            catch { }
            // The result is an HRESULT, where 0 means success, and 2 asks for per-monitor
            // awareness.
            try { if (SetProcessDpiAwareness(2) == 0) return; }
            catch { }
            try { SetProcessDPIAware(); }
            catch { }
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // The duplicate check runs only after this pause, so an instance that exits within the
            // second is not counted.
            System.Threading.Thread.Sleep(1000);
            if (PriorProcess() != null)
            {
                MessageBox.Show("Autoupdate đang chạy, vào Task Manager tìm AutoUpdate.exe để tắt.");
                return;
            }

            // DPI mode is set before any form or visual-style call, so every window is created
            // under it.
            SetDpiAwareness();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FormAutoupdate());
        }

        // Another process with the same name and the same executable path, or null.
        private static Process PriorProcess()
        {
            Process self = Process.GetCurrentProcess();
            foreach (Process p in Process.GetProcessesByName(self.ProcessName))
            {
                if (p.Id == self.Id) continue;
                // MainModule can throw for processes this one cannot inspect, such as elevated
                // ones; those are skipped, so only a readable same-path match counts.
                try { if (p.MainModule.FileName == self.MainModule.FileName) return p; }
                catch {}
            }
            return null;
        }
    }
}
