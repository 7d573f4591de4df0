#region using directives

using System;
using System.Diagnostics;
using System.Text;
using System.IO;

#endregion using directives

namespace BelveNex.BPAServer.Execution
{
	public abstract class CommonBase
	{
        // State variable: True when the method is to terminate
        protected bool m_Terminated = false;

        // Profiling setup 
        protected StringBuilder m_Report1 = new StringBuilder();
        protected uint m_UncommittedReport1Entries = 0;

        protected StringBuilder m_Report2 = new StringBuilder();
        protected uint m_UncommittedReport2Entries = 0;

        protected bool PROFILE = false;

#region Profiling Tools

        /// <summary>
        /// Returns null when profiling is off; StopStopWatch treats null as nothing to record.
        /// </summary>
        protected Stopwatch StartStopwatch()
        {
            Stopwatch theStopwatch = null;
            if (PROFILE)
            {
                theStopwatch = new Stopwatch();
                theStopwatch.Start();
            }

            return theStopwatch;
        }

        protected void StopStopWatch(Stopwatch theStopwatch, string WorkflowInstanceID, string MethodInstanceID, string MethodName)
        {
            if (theStopwatch != null)
            {
                theStopwatch.Stop();
                // {4:D4} pads the time to four digits, so 37 ms is written as 0037 ms.
                this.WriteToReport(String.Format("{0} | [{1}] | [{2}] | {3} | {4:D4} ms", DateTime.Now, WorkflowInstanceID, MethodInstanceID, MethodName, theStopwatch.ElapsedMilliseconds));
            }
        }

        /// <summary>
        /// Any failure reading the variable yields an empty string rather than an exception.
        /// </summary>
        protected string GetVariableValue(string VariableName, BelveNex.VariableEngine.VariableEngine theVariableEngine)
        {
            string Value = String.Empty;
            try
            {
                Value = theVariableEngine.GetVariableValueAsString(VariableName);
            }
            catch { }

            return Value;
        }

        protected void WriteToReport(string entry)
        {
            // determine the path
            string path = Path.Combine(BelveNex.Utilities.v11.InfoManager.ServerDatabaseFolder, "[BPAS_EXEC.exe - Variable Engine profile].txt");

            this.WriteToReport(entry, this.m_Report1, ref this.m_UncommittedReport1Entries, path);
        }

        protected void WriteToReport2(string entry)
        {
            // determine the path
            string path = Path.Combine(BelveNex.Utilities.v11.InfoManager.ServerDatabaseFolder, "[BPAS_EXEC.exe - loop timings].txt");

            this.WriteToReport(entry, this.m_Report2, ref this.m_UncommittedReport2Entries, path);
        }

        /// <summary>
        /// Buffers entries and appends them to the file once more than CommitNumber entries are
        /// pending; with CommitNumber 1, every second entry flushes both pending lines. A failed
        /// append keeps the entries for the next one.
        /// </summary>
        protected void WriteToReport(string entry, StringBuilder theReport, ref uint EntryCount, string Path)
        {
            int CommitNumber = 1;
            lock (theReport)
            {
                theReport.AppendLine(entry);
                EntryCount++;
                if (EntryCount > CommitNumber)
                {
                    bool Commit = true;
                    // A failed write is not retried here, so a file that stays unwritable blocks
                    // no writer of this report; the entries stay buffered for the next commit.
                    while (Commit)
                    {
                        try
                        {
                            File.AppendAllText(Path, theReport.ToString());
                            Commit = false;
                        }
                        catch (Exception)
                        {
                            return;
                        }
                    }

                    // The buffer is cleared only after a successful append, so no entry is lost or
                    // written twice.
                    theReport.Clear();
                    EntryCount = 0;
                }
            }
        }

#endregion

    }
}
