/*
 * Sends local changes to the server and fetches pages of server changes over HTTP. One HttpClient
 * carries the bearer token and the device id header on every request. Push sends the change as a
 * UTF-8 JSON body, and Pull puts the cursor in the query string. Both go through Send, and
 * Json.Read then turns the reply text into the reply type.
 */
using System.Net.Http.Headers;
using System.Text;

namespace Zenlatec.Core;

/// <summary>
/// The sync protocol over HTTP: POST {baseUrl}/changes and GET {baseUrl}/changes?after=cursor. A
/// status other than success throws HttpRequestException with that status.
/// </summary>
public sealed class HttpSyncTransport:ISyncTransport,IDisposable
{
    /// <summary>
    /// Each request gets one minute; a slower server makes SendAsync throw instead of waiting.
    /// </summary>
    private readonly HttpClient http=new(){Timeout=TimeSpan.FromMinutes(1)};
    private readonly string baseUrl;

    public HttpSyncTransport(string baseUrl,string token,string deviceId)
    {
        this.baseUrl=baseUrl.TrimEnd('/');
        // Default headers go out on every request, so they are set once here.
        http.DefaultRequestHeaders.Authorization=new AuthenticationHeaderValue("Bearer",token);http.DefaultRequestHeaders.Add("X-Device-Id",deviceId);
    }

    public async Task<PushReply> Push(Change change,CancellationToken cancellationToken)=>
        Json.Read<PushReply>(await Send(new(HttpMethod.Post,baseUrl+"/changes"){Content=new StringContent(Json.Write(change),Encoding.UTF8,"application/json")},cancellationToken));
    public async Task<PullReply> Pull(long cursor,CancellationToken cancellationToken)=>
        Json.Read<PullReply>(await Send(new(HttpMethod.Get,$"{baseUrl}/changes?after={cursor}"),cancellationToken));

    private async Task<string> Send(HttpRequestMessage request,CancellationToken cancellationToken)
    {
        // The request and response are disposed even when EnsureSuccessStatusCode throws; the
        // exception carries the status, such as 401 for a wrong token.
        using(request)using(var response=await http.SendAsync(request,cancellationToken))
            return await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync(cancellationToken);
    }

    public void Dispose()=>http.Dispose();
}
