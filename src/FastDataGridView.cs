/*
 * A DataGridView that takes Ctrl+C, Ctrl+V and Ctrl+Z before the grid's own editing sees them. Any
 * open cell edit is committed first, and then the key goes to ShortcutHandler. EndEdit time and
 * slow total handling time are appended to a log file in the temp folder.
 */
using System;
using System.Windows.Forms;

namespace DbEditor
{
    public class FastDataGridView : DataGridView
    {
        public Action<Keys> ShortcutHandler;

        /// <summary>
        /// This is static, so all grid instances share the start time.
        /// </summary>
        private static long _lastCmdKeyTicks;

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Intercept global shortcuts BEFORE DataGridView uses them for its internal
            // editing/selection handling.
            if (keyData == (Keys.C | Keys.Control) || keyData == (Keys.V | Keys.Control) ||
                keyData == (Keys.Z | Keys.Control))
            {
                _lastCmdKeyTicks = DateTime.Now.Ticks;
                if (IsCurrentCellInEditMode)
                {
                    long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
                    // Committing first lets the handler see the value just typed rather than the
                    // old cell value.
                    EndEdit();
                    long t1 = System.Diagnostics.Stopwatch.GetTimestamp();
                    double endEditMs = (t1 - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                    try { System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dbeditor_copy_debug.log"),
                        string.Format("  [ProcessCmdKey] EndEdit took {0:F1}ms (keyData={1})\r\n", endEditMs, keyData)); } catch {}
                }
                if (ShortcutHandler != null) ShortcutHandler(keyData);
                long t2 = DateTime.Now.Ticks;
                double totalMs = (t2 - _lastCmdKeyTicks) / 10000.0;
                // The total is logged only when it exceeds 100 ms.
                if (totalMs > 100) try { System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dbeditor_copy_debug.log"),
                    string.Format("  [ProcessCmdKey] TOTAL handler time: {0:F1}ms (keyData={1})\r\n", totalMs, keyData)); } catch {}
                // True marks the key as handled, so the base grid never acts on it, even when no
                // handler is set.
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
