namespace EldaRen.Devices;

/// <summary>
/// ÖKC watchdog'u. Cihaz çağrısına süre sınırı koyar: süre dolarsa elindeki [Task]'i
/// terk edip çağıranı [onTimeout] sonucuyla geri bırakır.
/// </summary>
public static class FiscalTimeout
{
    public static async Task<T> RunAsync<T>(Task<T> task, TimeSpan limit, Func<T> onTimeout)
    {
        // The abandoned task keeps running after a timeout; its later result or exception is
        // ignored here.
        var finished = await Task.WhenAny(task, Task.Delay(limit)).ConfigureAwait(false);
        if (finished != task)
            return onTimeout();
        // Awaiting again surfaces the task's own exception or cancellation instead of returning a
        // value.
        return await task.ConfigureAwait(false);
    }
}
