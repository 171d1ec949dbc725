using System.Diagnostics;
using System.Text;

namespace LantaVex.Tests;

/// <summary>LantaVex.exe started as its users start it: under mono, with the stand-ins of stubs/ that
/// `make test` puts in the environment.</summary>
internal sealed class AppProcess : IDisposable
{
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

    private readonly Process _process;
    private readonly StringBuilder _output = new();

    /// <param name="env">Variables to set; a null value removes one.</param>
    /// <param name="terminal">Starts it on a terminal (script), as from a shell, so that Ctrl+C reaches it.</param>
    public AppProcess(string args, Dictionary<string, string?>? env = null, bool terminal = false)
    {
        string command = $"'{Path.Combine(Root, "src/bin/Debug/net48/LantaVex.exe")}' {args}";
        // exec: script's shell ($SHELL, else sh) would otherwise also get Ctrl+C's SIGINT and die of it.
        var info = terminal ? new ProcessStartInfo("script", $"-qfec \"exec mono {command}\" /dev/null") : new ProcessStartInfo("mono", command);
        info.UseShellExecute = false;
        info.RedirectStandardInput = info.RedirectStandardOutput = info.RedirectStandardError = true;
        foreach (var pair in env ?? [])
        {
            if (pair.Value is null) info.EnvironmentVariables.Remove(pair.Key);
            else info.EnvironmentVariables[pair.Key] = pair.Value;
        }
        _process = Process.Start(info)!;
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    /// <summary>Everything it printed so far, standard output and error together.</summary>
    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    /// <summary>Discover packets until the program answers (it is listening), for up to 20 s.</summary>
    public byte[] WaitForDiscoverReply()
    {
        using var phone = new Phone();
        for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < 20 && !_process.HasExited;)
        {
            phone.Send(TestKit.Packet(Protocol.TypeDiscover));
            if (phone.Receive() is { } reply)
                return reply;
        }
        throw new TimeoutException("LantaVex did not answer:\n" + Output);
    }

    /// <summary>Ctrl+C, as typed on the terminal.</summary>
    public void CtrlC()
    {
        // Mono's console asks the terminal where the cursor is (ESC[6n) and reads the answer first.
        _process.StandardInput.Write("\x1b[1;1R");
        _process.StandardInput.Flush();
        Thread.Sleep(300);
        _process.StandardInput.Write('\x03');
        _process.StandardInput.Flush();
    }

    /// <summary>Waits for it to end and returns its exit code.</summary>
    public int WaitForExit()
    {
        Assert.True(_process.WaitForExit(20000), "LantaVex did not end:\n" + Output);
        // Without a timeout, it also waits until the last output has been read.
        _process.WaitForExit();
        return _process.ExitCode;
    }

    public void Dispose()
    {
        if (!_process.HasExited)
            _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
    }
}
