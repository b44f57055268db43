/*
 * These are the outcome codes a start request reports in StartProcessResult.
 */
namespace Agent.Models
{
    public enum StartProcessError
    {
        NoError,
        CannotStartProcess,
        CallingInternalError
    }
}
