using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using MobileApiStandIn;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace ElriLor.Windows.Tests;

/// <summary>
/// Before anything touches the app's code: its data folder goes to a fresh temporary folder, and
/// its server setting to the stand-in's loopback port.
/// </summary>
static class Setup
{
    public static string Url = "";
    public static readonly string Home = Directory.CreateTempSubdirectory("elrilor-tests-").FullName;

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        Environment.SetEnvironmentVariable("ELRILOR_SITE_URL", Url + "/");
    }
}

/// <summary>The stand-in, started for the collection; a restart forgets its accounts, sessions and tokens.</summary>
public sealed class Server : IAsyncLifetime
{
    WebApplication? app;

    /// <summary>(Re)starts it, from the shipped data.json or from the file given.</summary>
    public async Task StartAsync(string? data = null)
    {
        await StopAsync();
        app = StandIn.Build(data is null ? ["--urls", Setup.Url] : ["--urls", Setup.Url, "--data", data]);
        await app.StartAsync();
    }

    public async Task StopAsync()
    {
        if (app is null) return;
        await app.StopAsync();
        await app.DisposeAsync();
        app = null;
    }

    /// <summary>A copy of the shipped data.json, changed by edit.</summary>
    public static string DataWith(Action<JsonNode> edit)
    {
        var node = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!;
        edit(node);
        var file = Path.Combine(Setup.Home, $"data-{Guid.NewGuid():N}.json");
        File.WriteAllText(file, node.ToJsonString());
        return file;
    }

    public Task InitializeAsync() => StartAsync();
    public async Task DisposeAsync()
    {
        await StopAsync();
        try { Directory.Delete(Setup.Home, true); } catch (IOException) { }
    }
}

[CollectionDefinition("api")]
public sealed class ApiCollection : ICollectionFixture<Server> { }
