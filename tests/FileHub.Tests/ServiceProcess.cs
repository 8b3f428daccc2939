/*
 * Starts a built program with dotnet <dll> and collects its standard output and error into one
 * buffer, which tests read through Output. All paths come from the test assembly's own folder:
 * RepositoryRoot is five levels up, the configuration is a folder name, and each program's dll is
 * taken from bin/<configuration>/net10.0. The programs must therefore be built in the same
 * configuration as the tests. WaitForAsync polls a URL until the process answers, and Dispose
 * kills the process tree and waits for it to end.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FileHub.Tests;

/// <summary>
/// Runs a built program of the solution (the service or the inbox stand-in) as its users do: its own process,
/// settings from environment variables, its project folder as the content root.
/// </summary>
public sealed class ServiceProcess : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    private ServiceProcess(Process process)
    {
        _process = process;
    }

    /// <summary>Everything the process has written to its console so far.</summary>
    public string Output
    {
        // Locked because the output and error events arrive on other threads while a test reads.
        get { lock (_output) return _output.ToString(); }
    }

    /// <summary>The repository root, found from this test's output folder (tests/FileHub.Tests/bin/{config}/{tfm}).</summary>
    public static string RepositoryRoot { get; } = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

    /// <summary>
    /// The name of the folder above the output folder, such as Debug.
    /// </summary>
    private static string Configuration => new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;

    public static string ServiceProject => Path.Combine(RepositoryRoot, "FileHub");

    public static string Dll(string project, string assembly) =>
        Path.Combine(project, "bin", Configuration, "net10.0", assembly + ".dll");

    /// <summary>
    /// Binding to port 0 lets the operating system pick a free loopback port. The listener is
    /// disposed on return, which frees the port for the process.
    /// </summary>
    public static int FreePort()
    {
        using TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public static ServiceProcess Start(string project, string assembly, IDictionary<string, string> environment, params string[] args)
    {
        ProcessStartInfo start = new("dotnet") { WorkingDirectory = project, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Dll(project, assembly));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        foreach (var (name, value) in environment) start.Environment[name] = value;
        ServiceProcess service = new(new Process { StartInfo = start });
        // The handlers are attached before Start, and BeginOutputReadLine and BeginErrorReadLine
        // are called after it, as Process requires.
        service._process.OutputDataReceived += (_, e) => service.Append(e.Data);
        service._process.ErrorDataReceived += (_, e) => service.Append(e.Data);
        service._process.Start();
        service._process.BeginOutputReadLine();
        service._process.BeginErrorReadLine();
        return service;
    }

    /// <summary>Runs a one-shot command of the service to its end.</summary>
    public static async Task<(int ExitCode, string Output)> RunCommandAsync(IDictionary<string, string> environment, params string[] args)
    {
        using ServiceProcess command = Start(ServiceProject, "file-hub", environment, args);
        // Allows the command 60 seconds. The parameterless WaitForExit then also waits for the
        // asynchronous output readers, so Output is complete.
        await command._process.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);
        command._process.WaitForExit();
        return (command._process.ExitCode, command.Output);
    }

    /// <summary>Waits until <paramref name="url"/> answers at all.</summary>
    public async Task WaitForAsync(string url)
    {
        using HttpClient http = new();
        // Makes up to 150 tries with 200 ms pauses, about 30 seconds plus request time. Any HTTP
        // response counts as an answer, even an error status.
        for (int i = 0; i < 150; i++)
        {
            // A process that has already exited fails at once with its output, instead of waiting
            // out every try.
            if (_process.HasExited) throw new InvalidOperationException($"The process ended:\n{Output}");
            try
            {
                using var response = await http.GetAsync(url);
                return;
            }
            catch (HttpRequestException)
            {
                await Task.Delay(200);
            }
        }
        throw new TimeoutException($"{url} did not answer:\n{Output}");
    }

    private void Append(string? line)
    {
        // A null line marks the end of a stream.
        if (line is null) return;
        lock (_output) _output.AppendLine(line);
    }

    public void Dispose()
    {
        // Waits after killing, so the process has ended before callers delete its folders.
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }
}
