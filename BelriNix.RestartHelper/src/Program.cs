/*
 * Dispatches the helper's command-line modes to the restart, update and scheduled-task runners and
 * returns their exit code.
 */
using System.Threading.Tasks;
using BelriNix.Infrastructure.Online;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        // Arguments must match exactly in count and case-sensitive spelling; anything else falls
        // through to exit code 2.
        if (args.Length == 2 && args[0] == "--restart")
            return await SupportRestartRunner.RunAsync(args[1]);
        if (args.Length == 1 && args[0] == "--apply-update")
            return await AutomaticUpdateRunner.RunAsync();
        if (args.Length == 1 && args[0] == "--complete-update")
            return AutomaticUpdateRunner.Complete();
        if (args.Length == 1 && args[0] == "--register-update-task")
            return ScheduledUpdateTask.Register();
        if (args.Length == 1 && args[0] == "--verify-update-task")
            return ScheduledUpdateTask.Verify();
        if (args.Length == 1 && args[0] == "--unregister-update-task")
            return ScheduledUpdateTask.Unregister();
        return 2;
    }
}
