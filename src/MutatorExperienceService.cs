/*
 * Starts or reuses the backend, logs the session in, and fetches its script list, collecting debug
 * lines along the way. Each stage adds to one debug list, and the whole list is returned in the
 * OperationResult together with the scripts. Only a backend that fails to start produces an
 * unsuccessful result. A missing backend, a login error or a failed script fetch still report
 * success, with an empty or partial list.
 */
namespace CalvaVan;

public static class MutatorExperienceService
{
    public static async Task<OperationResult> LaunchPlayerAsync(Action<string>? log = null)
    {
        var debug = new List<string>();
        var launch = MutatorLaunchService.ResolveToolLaunch(log);
        debug.Add("Backend launch: " + launch.FileName + " " + launch.Arguments);
        debug.Add("Cwd: " + launch.WorkingDirectory);

        // No launchable backend still counts as success, with no scripts. The launcher treats an
        // empty list by having the player load scripts itself.
        if (!launch.CanLaunchDirect)
        {
            debug.Add("Backend: (no launchable backend found)");
            return new OperationResult(true, "Player launched", debug.ToArray(), Array.Empty<BackendScriptInfo>());
        }

        log?.Invoke("Starting backend...");
        // A backend that is already running is not launched again. After this
        // ConfigureAwait(false), later code may run off the UI thread, so the log callback must
        // marshal its own UI updates.
        var started = launch.IsExistingProcess ? BackendStartResult.AlreadyRunning() : await MutatorLaunchService.LaunchAndWaitForBackendAsync(launch, log).ConfigureAwait(false);
        debug.Add("Backend started: " + started.Started + " — " + started.Message);
        foreach (var line in started.DebugLines) debug.Add("  " + line);

        if (!started.Started)
        {
            debug.Add("Auth state: " + BackendAuthService.DescribeState());
            return new OperationResult(false, "Player could not start: " + started.Message, debug.ToArray(), Array.Empty<BackendScriptInfo>());
        }

        // Proactively log LorvalixID in to the backend once per session to register as an active ZalriMex.
        try { await BackendAuthService.EnsureSessionLoginAsync(log); } catch (Exception authEx) { debug.Add("LorvalixID session login error: " + authEx.Message); }

        var baseUrl = await BackendScriptService.ResolveBackendBaseUrlAsync();
        log?.Invoke("Loading scripts...");
        debug.Add("Scripts via: " + baseUrl);

        var list = Array.Empty<BackendScriptInfo>();
        // A script fetch error is only recorded in the debug lines, and the result stays
        // successful with an empty list.
        try
        {
            list = await BackendScriptService.GetScriptsAsync();
            debug.Add("Scripts discovered: " + list.Length);
        }
        catch (Exception ex)
        {
            debug.Add("Script error: " + ex.Message);
        }

        return new OperationResult(true, "Player launched", debug.ToArray(), list);
    }
}
