using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SymposiumAI;

/// <summary>The discussion's side of sharing. Called from the server's threads.</summary>
public interface IShareTable
{
    /// <summary>The main room from message number <paramref name="since"/> on, and who is writing (serialized as JSON).</summary>
    Task<object> StateAsync(int since);
    /// <summary>Null when a guest may take this name; otherwise why not.</summary>
    Task<string?> NameProblemAsync(string name);
    /// <summary>Null when the guest's message joined the discussion; otherwise why not.</summary>
    Task<string?> SayAsync(string guest, string text);
    /// <summary>Null when the file went to the host to accept or decline; otherwise why not.</summary>
    Task<string?> FileAsync(string guest, string file, byte[] bytes);
    /// <summary>The code, the guests or who is on the page changed.</summary>
    void Changed();
}

/// <summary>The running share session: a page on this machine that guests on the same network open.</summary>
public sealed class ShareHost
{
    /// <summary>The first port tried. A fixed one keeps the page's address, so browsers find their remembered device again.</summary>
    public const int FirstPort = 8421;
    const long MaxFile = 26214400;
    static readonly TimeSpan Away = TimeSpan.FromSeconds(6);

    readonly HttpListener _http;
    readonly IShareTable _table;
    readonly string _keysFile;
    readonly Dictionary<string, string> _devices;   // device key → guest name; kept in the keys file
    readonly Dictionary<string, DateTime> _seen = [];
    readonly Timer _timer;
    string[] _here = [];
    int _wrong;

    /// <summary>Starts serving; throws InvalidOperationException with the reason when it can't.</summary>
    /// <param name="keysFile">Where remembered devices are kept (guest-keys.json).</param>
    public ShareHost(string keysFile, IShareTable table)
    {
        (_keysFile, _table) = (keysFile, table);
        try { _devices = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(keysFile)) ?? []; }
        catch (Exception e) when (e is IOException or JsonException) { _devices = []; }
        // ZENRILIO_SHARE_ADDRESS (e.g. 127.0.0.1) serves on that address alone, instead of every network of this machine.
        var only = Environment.GetEnvironmentVariable("ZENRILIO_SHARE_ADDRESS") is { Length: > 0 } a ? a : null;
        var ip = only ?? NetworkAddress()
            ?? throw new InvalidOperationException("This device isn't on a Wi-Fi network, so nobody can reach it. Join one and try again.");
        for (int port = FirstPort; ; port++)
        {
            // A listener that failed to start is disposed: each try has its own.
            _http = new HttpListener();
            _http.Prefixes.Add($"http://{only ?? "*"}:{port}/");
            try { _http.Start(); Address = $"http://{ip}:{port}"; break; }
            catch (HttpListenerException) when (port < FirstPort + 20) { }  // taken: the next one
            catch (HttpListenerException e) { throw new InvalidOperationException("Sharing couldn't start: " + e.Message); }
        }
        Code = NewCode();
        _timer = new Timer(_ => Look(), null, 1000, 1000);
        _ = Task.Run(ServeAsync);
    }

    /// <summary>What guests open in a browser.</summary>
    public string Address { get; } = "";
    /// <summary>The code guests type.</summary>
    public string Code { get; private set; }
    /// <summary>Guests on the shared page now.</summary>
    public IReadOnlyCollection<string> Here { get { lock (_devices) return _here; } }

    /// <summary>Every guest; active: on the page now.</summary>
    public IReadOnlyList<(string name, bool active)> Guests()
    {
        lock (_devices)
            return [.. _devices.Values.Distinct(StringComparer.OrdinalIgnoreCase).Select(n => (n, _here.Contains(n, StringComparer.OrdinalIgnoreCase)))];
    }

    /// <summary>Closes that guest's page, forgets the device, changes the code.</summary>
    public void Remove(string name) => Forget(k => string.Equals(_devices[k], name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Everyone must type the new code again.</summary>
    public void ForgetDevices() => Forget(_ => true);

    /// <summary>Closes the server; guests' pages find it gone.</summary>
    public void Stop()
    {
        _timer.Dispose();
        _http.Close();
    }

    void Forget(Func<string, bool> which)
    {
        lock (_devices)
        {
            foreach (var key in _devices.Keys.Where(which).ToList()) { _devices.Remove(key); _seen.Remove(key); }
            Save();
            Code = NewCode();
        }
        Look(true);
    }

    string NewCode()
    {
        string code;
        do code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6"); while (code == Code);
        return code;
    }

    void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_keysFile)!);
        File.WriteAllText(_keysFile, JsonSerializer.Serialize(_devices));
    }

    /// <summary>Works out who is on the page now, and tells the host when that (or anything, when <paramref name="changed"/>) changed.</summary>
    void Look(bool changed = false)
    {
        lock (_devices)
        {
            var here = _seen.Where(s => DateTime.UtcNow - s.Value < Away).Select(s => _devices[s.Key])
                .Distinct(StringComparer.OrdinalIgnoreCase).Order().ToArray();
            if (here.SequenceEqual(_here) && !changed) return;
            _here = here;
        }
        _table.Changed();
    }

    /// <summary>This machine's address on its network: a Wi-Fi or wired one first.</summary>
    static string? NetworkAddress() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
        .OrderBy(n => n.NetworkInterfaceType is NetworkInterfaceType.Wireless80211 or NetworkInterfaceType.Ethernet ? 0 : 1)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses.Select(u => u.Address))
        .FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip) && !ip.ToString().StartsWith("169.254."))
        ?.ToString();

    async Task ServeAsync()
    {
        while (_http.IsListening)
        {
            HttpListenerContext c;
            try { c = await _http.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(async () =>
            {
                try { await HandleAsync(c); }
                catch (Exception e) { try { await SendAsync(c, 500, e.Message); } catch { } }
            });
        }
    }

    async Task HandleAsync(HttpListenerContext c)
    {
        var (rq, path) = (c.Request, c.Request.Url!.AbsolutePath);
        if (rq.HttpMethod == "GET" && path == "/") { await SendAsync(c, 200, SharePage.Html, "text/html"); return; }
        if (rq.HttpMethod == "POST" && path == "/join") { await JoinAsync(c); return; }
        string? guest;
        lock (_devices)
            if ((guest = _devices.GetValueOrDefault(rq.Headers["X-Key"] ?? "")) is not null) _seen[rq.Headers["X-Key"]!] = DateTime.UtcNow;
        if (guest is null) { await SendAsync(c, 403, "The host closed this page. Type the code to join again."); return; }
        Look();
        switch (rq.HttpMethod, path)
        {
            case ("GET", "/state"):
                await SendAsync(c, 200, JsonSerializer.Serialize(await _table.StateAsync(int.TryParse(rq.QueryString["since"], out var n) ? n : 0)), "application/json");
                break;
            case ("POST", "/say"):
                var text = (await new StreamReader(rq.InputStream, Encoding.UTF8).ReadToEndAsync()).Trim();
                var why = text.Length == 0 ? "Write something first." : await _table.SayAsync(guest, text);
                await SendAsync(c, why is null ? 200 : 409, why ?? "");
                break;
            case ("POST", "/file"):
                var name = Attachments.SafeName(rq.QueryString["name"] ?? "file");
                if (rq.ContentLength64 > MaxFile) { await SendAsync(c, 413, $"{name} is too big (25 MB at most)."); break; }
                var bytes = new MemoryStream();
                await rq.InputStream.CopyToAsync(bytes);
                why = !Attachments.Accepted.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase)
                    ? $"{name} isn't a kind of file the AIs can read (pictures, PDFs and text files are)."
                    : await _table.FileAsync(guest, name, bytes.ToArray());
                await SendAsync(c, why is null ? 202 : 415, why ?? "");
                break;
            default:
                await SendAsync(c, 404, "Not here.");
                break;
        }
    }

    async Task JoinAsync(HttpListenerContext c)
    {
        string code = "", name = "";
        try
        {
            using var j = await JsonDocument.ParseAsync(c.Request.InputStream);
            code = new string((j.RootElement.GetProperty("code").GetString() ?? "").Where(char.IsDigit).ToArray());
            name = (j.RootElement.GetProperty("name").GetString() ?? "").Trim();
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException) { }
        bool right, renewed = false;
        lock (_devices)
            // Ten wrong codes in a row and the code changes, so nobody can try them all.
            if (!(right = code == Code) && (renewed = ++_wrong >= 10)) { _wrong = 0; Code = NewCode(); }
        if (renewed) _table.Changed();
        if (!right) { await SendAsync(c, 403, "That code isn't right."); return; }
        var why = name.Length is 0 or > 40 ? "Type your name (40 letters at most)." : await _table.NameProblemAsync(name);
        if (why is not null) { await SendAsync(c, 400, why); return; }
        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        lock (_devices)
        {
            _wrong = 0;
            _devices[key] = name;
            _seen[key] = DateTime.UtcNow;
            Save();
        }
        Look(true);
        await SendAsync(c, 200, JsonSerializer.Serialize(new { key, name }), "application/json");
    }

    static async Task SendAsync(HttpListenerContext c, int status, string body, string type = "text/plain")
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        c.Response.StatusCode = status;
        c.Response.ContentType = type + "; charset=utf-8";
        c.Response.Headers["Cache-Control"] = "no-store";
        c.Response.ContentLength64 = bytes.Length;
        await c.Response.OutputStream.WriteAsync(bytes);
        c.Response.Close();
    }
}
