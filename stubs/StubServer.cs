// Stand-in for the weather service (the subset of its JSON the app reads) and the update server,
// on 127.0.0.1. Not the real servers: weather comes from weather.json, updates from a release folder.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DutyIsland.Stubs;

public sealed class StubServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string? _releaseDir;
    private readonly JsonElement _weather;

    public string BaseUrl { get; }

    /// <param name="releaseDir">Holds release.json and the package zip; null serves no updates.</param>
    public StubServer(int port, string? releaseDir = null)
    {
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _releaseDir = releaseDir;
        _weather = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "weather.json"))).RootElement;
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return; // closed
            }
            var response = context.Response;
            try
            {
                var body = Answer(Uri.UnescapeDataString(context.Request.Url!.AbsolutePath));
                if (body == null)
                    response.StatusCode = 404;
                else
                {
                    response.ContentLength64 = body.Length;
                    await response.OutputStream.WriteAsync(body);
                }
            }
            catch (Exception)
            {
                response.StatusCode = 500;
            }
            response.Close();
        }
    }

    private byte[]? Answer(string path)
    {
        if (path.StartsWith("/weather/"))
            return Weather(path["/weather/".Length..]);
        if (_releaseDir == null || !path.StartsWith("/update/"))
            return null;
        if (path == "/update/latest.json")
            return Manifest();
        var file = Path.Combine(_releaseDir, Path.GetFileName(path));
        return File.Exists(file) ? File.ReadAllBytes(file) : null;
    }

    /// <summary>
    /// An empty city is located as the data file's "located" city; an unknown one gives null (404).
    /// </summary>
    private byte[]? Weather(string city)
    {
        if (city.Length == 0) city = _weather.GetProperty("located").GetString()!;
        if (!_weather.GetProperty("cities").TryGetProperty(city, out var data)) return null;
        var desc = new[] { new { value = data.GetProperty("desc").GetString() } };
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            current_condition = new[] { new { temp_C = data.GetProperty("temp").GetInt32().ToString(), weatherDesc = desc, lang_zh = desc } },
            nearest_area = new[] { new { areaName = new[] { new { value = city } } } }
        });
    }

    /// <summary>
    /// release.json plus the size, SHA-256 and address of the zip beside it.
    /// </summary>
    private byte[] Manifest()
    {
        var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(_releaseDir!, "release.json")))!.AsObject();
        var zip = Directory.GetFiles(_releaseDir!, "*.zip").Single();
        manifest["size"] = new FileInfo(zip).Length;
        manifest["sha256"] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip)));
        manifest["downloadUrl"] = BaseUrl + "update/" + Uri.EscapeDataString(Path.GetFileName(zip));
        return Encoding.UTF8.GetBytes(manifest.ToJsonString());
    }
}
