/*
 * Runs in one of three modes chosen by the arguments: a one-shot meeting-audio encode that exits
 * with code 1 on failure, an immediate exit when the first argument carries the push-server
 * prefix, or a long-running Coordinator kept alive until Ctrl+C. Disposal of the Coordinator runs
 * in finally, whether startup throws or Ctrl+C arrives.
 */
using ZenviTro.Paste;

class Program
{
    static Coordinator? coordinator;

    [STAThread]
    static async Task Main(string[] args)
    {
        // Only exactly three arguments with this flag first select the encode; any other count
        // falls through to the normal startup.
        if (args.Length == 3 && args[0] == "--compress-meeting-audio")
        {
            try { WindowsMeetingAudioArchive.Encode(args[1], args[2]); }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception.Message);
                Environment.ExitCode = 1;
            }
            return;
        }

        if (args.Length > 0 && args[0].StartsWith("----WindowsAppRuntimePushServer:", StringComparison.Ordinal))
        {
            return;
        }

        Console.WriteLine("Program starting...");
        AppDomain.CurrentDomain.UnhandledException += (sender, e) => Console.WriteLine($"Unhandled exception: {e.ExceptionObject}");

        // Declared before the try, so it is disposed at the end of Main, after the Coordinator's
        // disposal in finally.
        using var uiThread = UIThreadService.Instance;

        coordinator = new Coordinator();
        try
        {
            await coordinator.Initialize();
            if (args.Contains("--dev")) coordinator.SetupDev();
            Console.WriteLine("Bridge started successfully.");
            // This marker is written only after Initialize, and SetupDev when requested, have
            // returned without throwing.
            Console.WriteLine("<||READY||>");

            var tcs = new TaskCompletionSource<bool>();
            // The process stays alive until Ctrl+C. The first one's termination is cancelled so
            // that disposal runs in finally; a second one ends the process.
            Console.CancelKeyPress += (s, e) => e.Cancel = tcs.TrySetResult(true);
            await tcs.Task;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Critical Error: {ex.Message}");
            Console.WriteLine($"Stack trace: {ex.StackTrace}");
        }
        finally
        {
            if (coordinator != null) await coordinator.DisposeAsync();
        }
    }
}
