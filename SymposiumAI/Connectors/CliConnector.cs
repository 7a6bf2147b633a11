using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

namespace SymposiumAI;

/// <summary>
/// An AI asked on the user's own plan through its company's command-line program, signed in there. The program is
/// found on PATH and, on a Mac, where its installers put it too (an app opened from the Finder doesn't get the
/// Terminal's PATH). Each question runs it afresh with the whole prompt on its standard input.
/// </summary>
public abstract class CliConnector(string name, string exe, string signIn, string install, string[] status, string noToolsGap) : IAgentConnector
{
    /// <summary>The program's full path, or null when it isn't installed.</summary>
    string? Location => Find(exe);

    static string? Find(string exe)
    {
        IEnumerable<string> dirs = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        if (OperatingSystem.IsMacOS())
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            dirs = dirs.Concat([home + "/.local/bin", home + "/.claude/local", "/opt/homebrew/bin", "/usr/local/bin"]);
        }
        return dirs.Select(d => Path.Combine(d, exe)).FirstOrDefault(File.Exists);
    }

    public string? Problem => Location switch
    {
        null => $"{name} isn't installed on this PC. Install it ({install}), then sign in from Terminal ({exe} {signIn}).",
        var p when !OperatingSystem.IsWindows() && (File.GetUnixFileMode(p) & (UnixFileMode.UserExecute | UnixFileMode.GroupExecute)) == 0
            => $"{name} is on this PC ({p}) but can't be run: it isn't marked as a program. Reinstall it ({install}).",
        _ => null,
    };

    public bool CanEdit => true;
    public bool HasTools => true;
    /// <summary>Each question starts the program afresh with the whole discussion in its prompt.</summary>
    public bool KeepsSessions => false;
    public string NoToolsGap => noToolsGap;
    public (string Exe, string Args)? SignInCommand => (exe, signIn);

    /// <summary>What the program's own sign-in check says: exit code 0 signed in, 1 signed out, anything else (or no
    /// program, or no answer within 20 seconds) can't be told.</summary>
    public async Task<bool?> SignedInAsync(CancellationToken cancel)
    {
        if (Problem is not null) return null;
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        limit.CancelAfter(TimeSpan.FromSeconds(20));
        try { return (await RunAsync(status, null, null, null, limit.Token)).Code switch { 0 => true, 1 => false, _ => null }; }
        catch (Exception e) when (e is AgentException or OperationCanceledException && !cancel.IsCancellationRequested) { return null; }
    }

    public abstract Task<AgentReply> AskAsync(string prompt, string folder, AgentAccess access, CancellationToken cancel);

    /// <summary>Runs the program in <paramref name="folder"/> with <paramref name="input"/> on its standard input, passing
    /// each line it writes to <paramref name="line"/>. Cancelling stops it.</summary>
    protected async Task<(int Code, string Out, string Err)> RunAsync(IEnumerable<string> args, string? folder, string? input,
        Action<string>? line, CancellationToken cancel)
    {
        if (Problem is { } problem) throw new AgentException(problem);
        var path = Location!;
        var start = new ProcessStartInfo(path)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = folder is { Length: > 0 } && Directory.Exists(folder) ? folder : "",
        };
        foreach (var a in args) start.ArgumentList.Add(a);
        // A program run by its own interpreter (node) usually has it beside itself.
        start.Environment["PATH"] = Path.GetDirectoryName(path) + Path.PathSeparator + start.Environment["PATH"];
        using var p = new Process { StartInfo = start };
        try { p.Start(); }
        catch (Win32Exception e) { throw new AgentException($"{name} couldn't be started ({e.Message}). Reinstall it ({install}), then try again."); }
        using var stop = cancel.Register(() => { try { p.Kill(true); } catch (InvalidOperationException) { } });
        var err = p.StandardError.ReadToEndAsync();
        var feed = Task.Run(async () =>
        {
            try { await p.StandardInput.WriteAsync(input); p.StandardInput.Close(); }
            catch (IOException) { } // it stopped without reading it all
        });
        var output = new StringBuilder();
        while (await p.StandardOutput.ReadLineAsync() is { } l)
        {
            output.AppendLine(l);
            line?.Invoke(l);
        }
        await p.WaitForExitAsync();
        await feed;
        cancel.ThrowIfCancellationRequested();
        return (p.ExitCode, output.ToString(), await err);
    }

    /// <summary>A failed run in words the user can act on, with the program's own last words.</summary>
    protected AgentException Failed(string? reason)
    {
        reason = reason?.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
        if (reason is { Length: > 300 }) reason = reason[..300] + "…";
        return new AgentException($"{name} couldn't answer{(reason is { Length: > 0 } ? $": {reason.TrimEnd('.')}." : ".")} "
            + $"If it isn't signed in to your plan, sign in from Terminal ({exe} {signIn}); otherwise try again.");
    }

    protected static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}
