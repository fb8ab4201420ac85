using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DordeLix.Core;

namespace DordeLix.Tests;

/// <summary>A temporary folder removed after the test.</summary>
public sealed class Scratch : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("dordelix-test-").FullName;
    public string Dir(params string[] parts) => Directory.CreateDirectory(Path.Combine([Root, .. parts])).FullName;
    public string Write(string relative, byte[] content)
    {
        var file = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, content);
        return file;
    }
    public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
}

/// <summary>The release key a test makes, signing as the server owner does (RSA-PSS, SHA-256).</summary>
public sealed class Signer
{
    private readonly RSA rsa = RSA.Create(2048);
    public string PublicKey => rsa.ExportSubjectPublicKeyInfoPem();
    public string Sign(byte[] data) => Convert.ToBase64String(rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
    public static byte[] Json(object value) => JsonSerializer.SerializeToUtf8Bytes(value, Core.Json.Options);
}

/// <summary>Answers HTTP requests in-process from a table of routes; unknown addresses get 404.</summary>
public sealed class Routes : HttpMessageHandler
{
    private readonly Dictionary<string, Func<HttpRequestMessage, HttpResponseMessage>> routes = new();
    public List<string> Requests { get; } = [];
    public Routes On(string uri, Func<HttpRequestMessage, HttpResponseMessage> answer) { routes[uri] = answer; return this; }
    public Routes On(string uri, byte[] body, string type = "application/octet-stream") => On(uri, _ => Bytes(body, type));
    public Routes On(string uri, string body, string type = "text/plain") => On(uri, Encoding.UTF8.GetBytes(body), type);
    /// <summary>Serves a file as the Drive download service does for that file id.</summary>
    public Routes Drive(string id, byte[] body) => On(GameDriveFeed.DownloadUri(id).ToString(), body);
    public static HttpResponseMessage Bytes(byte[] body, string type = "application/octet-stream")
    {
        var content = new ByteArrayContent(body);
        content.Headers.ContentType = new(type);
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = content };
    }
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var uri = request.RequestUri!.ToString();
        Requests.Add(uri);
        var response = routes.TryGetValue(uri, out var answer) ? answer(request) : new HttpResponseMessage(HttpStatusCode.NotFound);
        response.RequestMessage = request;
        return Task.FromResult(response);
    }
}

/// <summary>Reports on the calling thread, so a test can act at an exact point of a long action.</summary>
public sealed class Watch(Action<UpdateProgress> seen) : IProgress<UpdateProgress>
{
    public void Report(UpdateProgress value) => seen(value);
}

public static class Data
{
    public static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
    public static byte[] Filled(int length, int seed) => Enumerable.Range(0, length).Select(i => (byte)((i * 31 + seed) % 251)).ToArray();

    /// <summary>A folder that GameService accepts as FINAL FANTASY XI.</summary>
    public static string Game(Scratch scratch, string name = "FINAL FANTASY XI")
    {
        var game = scratch.Dir("SquareEnix", name);
        Directory.CreateDirectory(Path.Combine(game, "ROM"));
        File.WriteAllBytes(Path.Combine(game, "FFXiMain.dll"), [1, 2, 3]);
        return game;
    }
}
