// Stand-in for the servers Solraro talks to, which can't be had here: the licence server
// (POST /api/license/validate and /api/license/activate, which this one always refuses) and the
// download server of the update and glossary manifests (GET /<relative path> serves the files of
// the folder given at start: manifests, the installer and the glossary they name).
// It listens on this machine only: 127.0.0.1 and the machine's own host name (when that name
// resolves to addresses of this machine), on the port given at start.
// Start: dotnet run --project stubs/StandInServer -- <port> <folder>
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;

namespace Solraro.StandIn;

public sealed class StandInServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _folder;
    private readonly ConcurrentQueue<string> _requests = new();

    private StandInServer(int port, string folder)
    {
        _folder = Path.GetFullPath(folder);
        Port = port;
        HostName = Dns.GetHostName();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        if (ResolvesToThisMachine(HostName))
        {
            _listener.Prefixes.Add($"http://{HostName}:{port}/");
        }
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    public int Port { get; }
    public string HostName { get; }
    /// <summary>Base URL through the host name, e.g. http://vm:5055 (not loopback to Uri.IsLoopback).</summary>
    public string BaseUrl => $"http://{HostName}:{Port}";
    public IReadOnlyCollection<string> Prefixes => _listener.Prefixes.ToList();
    /// <summary>"METHOD /path" of every request received, in order.</summary>
    public IReadOnlyCollection<string> Requests => _requests;

    public static StandInServer Start(int port, string folder) => new(port, folder);

    public static int Main(string[] args)
    {
        if (args.Length != 2 || !int.TryParse(args[0], out var port) || !Directory.Exists(args[1]))
        {
            Console.Error.WriteLine("usage: StandInServer <port> <folder>");
            return 2;
        }

        using var server = Start(port, args[1]);
        Console.WriteLine($"Stand-in on {string.Join(" ", server.Prefixes)} serving {server._folder}; Ctrl+C stops it.");
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
        return 0;
    }

    public void Dispose() => _listener.Close();

    private static bool ResolvesToThisMachine(string host)
    {
        try
        {
            var own = NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(u => u.Address).ToHashSet();
            var addresses = Dns.GetHostAddresses(host);
            return addresses.Length > 0 && addresses.All(a => IPAddress.IsLoopback(a) || own.Contains(a));
        }
        catch (Exception)
        {
            return false;
        }
    }

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        var path = request.Url!.AbsolutePath;
        _requests.Enqueue($"{request.HttpMethod} {path}");
        try
        {
            if (request.HttpMethod == "POST" && path is "/api/license/validate" or "/api/license/activate")
            {
                request.InputStream.CopyTo(Stream.Null);
                var json = $"{{\"status\":\"invalid\",\"nextCheckHours\":24,\"serverTimeUtc\":\"{DateTime.UtcNow:O}\"}}";
                Send(response, 200, "application/json", Encoding.UTF8.GetBytes(json));
            }
            else if (request.HttpMethod == "GET" && FindFile(path) is { } file)
            {
                var type = Path.GetExtension(file) == ".json" ? "application/json" : "application/octet-stream";
                Send(response, 200, type, File.ReadAllBytes(file));
            }
            else
            {
                Send(response, 404, "text/plain", "not found"u8.ToArray());
            }
        }
        catch (Exception)
        {
            response.Abort();
        }
    }

    /// <summary>The file under the folder that the URL path names, or null (also for paths leaving it).</summary>
    private string? FindFile(string urlPath)
    {
        var relative = Uri.UnescapeDataString(urlPath).TrimStart('/');
        var full = Path.GetFullPath(Path.Combine(_folder, relative));
        return full.StartsWith(_folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(full)
            ? full
            : null;
    }

    private static void Send(HttpListenerResponse response, int status, string contentType, byte[] body)
    {
        response.StatusCode = status;
        response.ContentType = contentType;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
        response.Close();
    }
}
