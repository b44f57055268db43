/*
 * Writes one information log line that summarizes a process action and its result. The
 * null-conditional access lets a result without a descriptor log with blank fields instead of
 * throwing.
 */
using Agent.Models;
using Serilog;

namespace Agent.Modules.Processes
{
    public static class ProcessLogger
    {
        public static void LogProcess(string action, StartProcessResult result)
        {
            var pd = result.ProcessDescriptor;
            Log.ForContext(typeof(ProcessLogger)).Information($"{action} {pd?.Name} PID {pd?.PID} IsRun {pd?.IsRun} Error {result.Error} {result.ErrorText}");
        }
    }
}
