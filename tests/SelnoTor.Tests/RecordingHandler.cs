using System.Net;

namespace SelnoTor.Tests;

/// <summary>
/// Records each request with its body and answers with a fixed status and body.
/// </summary>
internal sealed class RecordingHandler(HttpStatusCode status = HttpStatusCode.OK, string body = "{}") : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var content = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        Requests.Add((request, content));
        return new HttpResponseMessage(status) { Content = new StringContent(body) };
    }

    public HttpClient Client() => new(this) { BaseAddress = new Uri("http://127.0.0.1:43990") };
}
