/*
 * Checks how the API client turns server answers and thrown transport errors into its response
 * objects. Requests go through TestHost, so they reach the recording TestServer handler and never
 * a network. Each test sets Server.Respond before it calls the client, then reads Success,
 * StatusCode, Error, NotModified or the connectivity state.
 */
using PrinterAgent.Core.Services;

namespace PrinterAgent.Tests;

public class ApiClientTests
{
    /// <summary>
    /// Target type for the generic calls; no test reads its Name, only whether Data is filled.
    /// </summary>
    private sealed class Answer
    {
        public string? Name { get; set; }
    }

    [Fact]
    public async Task ErrorBodysErrorStringBecomesError()
    {
        using var host = new TestHost();
        host.Server.Respond = (_, _) => TestServer.Json(400, "{\"error\":\"Key refused\"}");

        var response = await host.Get<IApiClient>().PostAsync<Answer>("licenses/activate", new { licenseKey = "K" });

        Assert.False(response.Success);
        Assert.Equal(400, response.StatusCode);
        Assert.Equal("Key refused", response.Error);
    }

    [Fact]
    public async Task ThrownRequestMarksOfflineOnce()
    {
        using var host = new TestHost();
        host.Server.Respond = (_, _) => throw new HttpRequestException("unreachable");
        var client = host.Get<IApiClient>();
        var changes = new List<bool>();
        client.ConnectivityChanged += (_, online) => changes.Add(online);

        var first = await client.GetAsync<Answer>("drivers/latest");
        // The second call fails against the same unreachable server, yet ConnectivityChanged must
        // not fire again, so changes holds a single false.
        await client.PostAsync<Answer>("inventory", new { });

        Assert.False(first.Success);
        Assert.Equal("unreachable", first.Error);
        Assert.False(client.IsOnline);
        Assert.Equal(new[] { false }, changes);
    }

    [Fact]
    public async Task NotModifiedAnswerToETagRequestSetsNotModified()
    {
        using var host = new TestHost();
        string? sentTag = null;
        host.Server.Respond = (request, _) =>
        {
            sentTag = request.Headers.IfNoneMatch.ToString();
            return new HttpResponseMessage(System.Net.HttpStatusCode.NotModified);
        };

        var response = await host.Get<IApiClient>().GetWithETagAsync<Answer>("catalog", "v7");

        Assert.True(response.NotModified);
        Assert.Null(response.Data);
        // The caller passes the tag bare and the client sends it quoted, as an HTTP entity tag is
        // written.
        Assert.Equal("\"v7\"", sentTag);
    }
}
