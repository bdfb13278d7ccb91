/*
 * Finds the tools folder by walking up from the test binaries to the first directory that holds a
 * stubs folder. It then runs programs from that folder and returns their exit code, raw standard
 * output bytes and standard error text.
 */
using System.Diagnostics;

namespace VideoTools.Tests;

/// <summary>The tools/ folder that stubs/tools.sh makes at the repository root, and a way to run a program from it.</summary>
internal static class Tools
{
    public static readonly string Folder = Path.Combine(FindRoot(), "tools");

    public static (int ExitCode, byte[] Output, string Error) Run(string program, params string[] arguments)
    {
        ProcessStartInfo startInfo = new(Path.Combine(Folder, program)) { WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using Process process = Process.Start(startInfo)!;
        // Standard error is read in the background while standard output is copied, so the child
        // cannot stall on a full error pipe while output is being drained.
        Task<string> error = process.StandardError.ReadToEndAsync();
        using MemoryStream output = new();
        // Output is copied as bytes, not decoded text, so binary output reaches the caller
        // unchanged.
        process.StandardOutput.BaseStream.CopyTo(output);
        process.WaitForExit();
        return (process.ExitCode, output.ToArray(), error.Result);
    }

    private static string FindRoot()
    {
        DirectoryInfo? folder = new(AppContext.BaseDirectory);
        // If no ancestor has a stubs folder, the walk passes the filesystem root, leaves folder
        // null and ends in the throw below.
        while (folder != null && !Directory.Exists(Path.Combine(folder.FullName, "stubs")))
        {
            folder = folder.Parent;
        }

        return folder?.FullName ?? throw new DirectoryNotFoundException("No repository root above " + AppContext.BaseDirectory);
    }
}
