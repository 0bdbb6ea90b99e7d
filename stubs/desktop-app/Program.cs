// Stand-in for the desktop app that drives the bridge. It starts the bridge exe named first on its
// command line with the remaining arguments, waits for <||READY||> on the bridge's output, connects
// to the bridge's pipe in message mode, sends each line of standard input as one message and prints
// each message it receives as one line of standard output. It adds nothing of its own to what passes
// through. The bridge's own output lines go to standard error. When standard input ends, replies
// still arriving within two seconds are printed, then the bridge is stopped and the run ends.
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;

class Program
{
    private const string Delimiter = "<||EOM||>";
    private const string ReadyMarker = "<||READY||>";
    private const int ConnectTimeoutMs = 10_000;
    private const int InputEndGraceMs = 2_000;

    static async Task<int> Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("Usage: DesktopApp <bridge.exe> [bridge arguments...]");
            return 2;
        }

        // Messages are UTF-8 on the pipe, so the console carries them as UTF-8 too instead of the
        // console code page.
        Console.InputEncoding = new UTF8Encoding(false);
        Console.OutputEncoding = new UTF8Encoding(false);

        var startInfo = new ProcessStartInfo(args[0])
        {
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        foreach (var arg in args.Skip(1))
        {
            startInfo.ArgumentList.Add(arg);
        }

        using var bridge = Process.Start(startInfo)!;
        try
        {
            var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Standard output stays for pipe messages alone, so the bridge's lines go to standard
            // error, where its start-up lines can still be seen.
            var bridgeOutput = Task.Run(async () =>
            {
                string? line;
                while ((line = await bridge.StandardOutput.ReadLineAsync()) != null)
                {
                    Console.Error.WriteLine(line);
                    if (line.Contains(ReadyMarker))
                    {
                        ready.TrySetResult();
                    }
                }
            });

            if (await Task.WhenAny(ready.Task, bridgeOutput) != ready.Task)
            {
                await bridge.WaitForExitAsync();
                Console.Error.WriteLine($"The bridge exited with code {bridge.ExitCode} before it was ready.");
                return bridge.ExitCode == 0 ? 1 : bridge.ExitCode;
            }

            // The Coordinator reads the same variable, so each run can use its own pipe.
            var pipeName = Environment.GetEnvironmentVariable("AQUA_BRIDGE_PIPE_NAME");
            using var pipe = new NamedPipeClientStream(
                ".",
                string.IsNullOrEmpty(pipeName) ? "aqua-bridge-pipe" : pipeName,
                PipeDirection.InOut,
                PipeOptions.Asynchronous);
            await pipe.ConnectAsync(ConnectTimeoutMs);
            pipe.ReadMode = PipeTransmissionMode.Message;

            var receiving = ReceiveAsync(pipe);
            var sending = Task.Run(() => SendAsync(pipe));
            var finished = await Task.WhenAny(receiving, sending);
            await finished;
            if (finished == receiving)
            {
                Console.Error.WriteLine("The bridge closed the pipe.");
                return 1;
            }

            // Input that ends right after its last line, as from `echo`, still gets its replies.
            await Task.WhenAny(receiving, Task.Delay(InputEndGraceMs));
            return 0;
        }
        finally
        {
            if (!bridge.HasExited)
            {
                bridge.Kill(entireProcessTree: true);
            }
        }
    }

    private static async Task SendAsync(NamedPipeClientStream pipe)
    {
        string? line;
        while ((line = await Console.In.ReadLineAsync()) != null)
        {
            // One write is one pipe message, ended by the delimiter the bridge splits on.
            await pipe.WriteAsync(Encoding.UTF8.GetBytes(line + Delimiter));
            await pipe.FlushAsync();
        }
    }

    private static async Task ReceiveAsync(NamedPipeClientStream pipe)
    {
        var buffer = new byte[4096];
        using var message = new MemoryStream();
        var pending = "";
        while (true)
        {
            var count = await pipe.ReadAsync(buffer);
            if (count == 0)
            {
                return;
            }
            message.Write(buffer, 0, count);
            if (!pipe.IsMessageComplete)
            {
                continue;
            }

            // A pipe message may hold several delimited messages or only part of one; the text
            // after the last delimiter waits for the next pipe message.
            var parts = (pending + Encoding.UTF8.GetString(message.ToArray())).Split(Delimiter);
            message.SetLength(0);
            foreach (var part in parts[..^1])
            {
                Console.Out.WriteLine(part);
            }
            pending = parts[^1];
        }
    }
}
