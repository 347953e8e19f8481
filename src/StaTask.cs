/*
 * Runs a function on a new background thread set to the single-threaded apartment model and
 * exposes its return value or exception as a task whose continuations do not run inline on that
 * thread.
 */
using System.Threading;

namespace MassResize;

internal static class StaTask
{
    public static Task<T> Run<T>(Func<T> action)
    {
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { completion.SetResult(action()); }
            catch (Exception ex) { completion.SetException(ex); }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }
}
