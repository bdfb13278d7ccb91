using System.Diagnostics;
using System.Text;

namespace Activation;

internal sealed partial class VideoProcessor
{
    /// <summary>
    /// Runs a program with the arguments (no shell), feeds its standard input through <paramref name="writeInput"/> and then closes it,
    /// reads its standard output through <paramref name="readOutput"/> and hands each line of its standard error to <paramref name="onErrorLine"/>.
    /// A non-zero exit throws <see cref="FfmpegException"/> with the error text; cancelling kills the process tree.
    /// </summary>
    private static async Task<TResult> RunProcessAsync<TResult>(string fileName, IReadOnlyList<string> arguments, Func<Stream, Task<TResult>> readOutput,
        CancellationToken cancellationToken, Func<Stream, Task>? writeInput, string? workingDirectory, Action<string>? onErrorLine)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ProcessStartInfo startInfo = new(fileName)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = workingDirectory ?? ""
        };
        foreach (string argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using Process process = Process.Start(startInfo) ?? throw new InvalidOperationException("无法启动 " + Path.GetFileName(fileName) + "。");
        StringBuilder errors = new();
        // Standard error is drained on its own task so a full pipe cannot stall the child. About
        // the first 64K characters are kept for the exception, but every line reaches onErrorLine.
        Task errorTask = Task.Run(async () =>
        {
            while (await process.StandardError.ReadLineAsync(CancellationToken.None) is { } line)
            {
                if (errors.Length < 65536)
                {
                    errors.AppendLine(line);
                }

                onErrorLine?.Invoke(line);
            }
        }, CancellationToken.None);
        // Standard input is always closed, even after a failed write, so the child sees end of
        // input. An IOException on close, as when the child has already exited, is ignored.
        Task inputTask = Task.Run(async () =>
        {
            try
            {
                if (writeInput != null)
                {
                    await writeInput(process.StandardInput.BaseStream);
                }
            }
            finally
            {
                try
                {
                    process.StandardInput.Close();
                }
                catch (IOException)
                {
                }
            }
        }, CancellationToken.None);
        using CancellationTokenRegistration registration = cancellationToken.Register(() => KillProcess(process));
        try
        {
            // Output is read first, then input, exit and the error reader are awaited, so the exit
            // code and error text are final when checked.
            TResult result = await readOutput(process.StandardOutput.BaseStream);
            await inputTask;
            await process.WaitForExitAsync(cancellationToken);
            await errorTask;
            // A cancellation that killed the process surfaces as cancellation, not as an
            // FfmpegException.
            cancellationToken.ThrowIfCancellationRequested();
            return process.ExitCode == 0 ? result : throw new FfmpegException(process.ExitCode, errors.ToString());
        }
        catch (Exception ex) when (ex is not FfmpegException)
        {
            // Any other failure kills the process and waits for it, so it cannot outlive the call.
            KillProcess(process);
            await process.WaitForExitAsync(CancellationToken.None);
            cancellationToken.ThrowIfCancellationRequested();
            // A pipe error from a child that exited with an error becomes an FfmpegException with
            // its error text.
            if (ex is IOException && process.ExitCode != 0)
            {
                await errorTask;
                throw new FfmpegException(process.ExitCode, errors.ToString());
            }

            throw;
        }
    }
}
