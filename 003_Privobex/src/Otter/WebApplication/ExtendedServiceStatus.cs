/*
 * Windows-style service states numbered 1–7, plus negative codes for a missing service or an
 * unknown state.
 */
namespace Privobex.Otter.WebApplication
{
    internal enum ExtendedServiceStatus
    {
        NotFound = -2,
        Unknown = -1,
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }
}
