/*
 * Sends a titled markdown notification through one of two push services picked by channel name,
 * and returns success or a user-facing error instead of throwing. SendAsync checks the matching
 * credential, posts the request and passes the response to ReadAcceptanceAsync, which checks the
 * HTTP status and then the service's numeric result code.
 */
namespace PellaNia.Core.Cloud;
using System.Net.Http.Json;using System.Text.Json;
public sealed record CloudReport {public string MachineId{get;init;}=""; public string MachineName{get;init;}=""; public string RequestId{get;init;}=""; public string Kind{get;init;}="result"; public string Title{get;init;}=""; public string Detail{get;init;}=""; public DateTime Time{get;init;}}
public sealed class DirectPusher
{
/// <summary>
/// A single static client is shared across calls; its 10-second timeout surfaces as
/// TaskCanceledException, which SendAsync catches.
/// </summary>
static readonly HttpClient Http=new(){Timeout=TimeSpan.FromSeconds(10)};
/// <summary>
/// The channel name is matched case-insensitively, and each service has its own success code:
/// Server酱 expects 0 and PushPlus expects 200. An unknown channel returns an error without any
/// network call, and the Server酱 key is trimmed and URL-escaped because it becomes part of the URL
/// path.
/// </summary>
public static async Task<(bool Ok,string? Error)> SendAsync(string channel,string? serverChanKey,string? pushPlusToken,string title,string markdown)
{try{switch(channel.ToLowerInvariant()){case "serverchan":if(string.IsNullOrWhiteSpace(serverChanKey))return(false,"未配置 Server酱 SendKey");using(var resp=await Http.PostAsync("https://sctapi.ftqq.com/"+Uri.EscapeDataString(serverChanKey.Trim())+".send",new FormUrlEncodedContent(new Dictionary<string,string>{["title"]=title,["desp"]=markdown})))return await ReadAcceptanceAsync(resp,0,"Server酱");case "pushplus":if(string.IsNullOrWhiteSpace(pushPlusToken))return(false,"未配置 PushPlus Token");using(var pr=await Http.PostAsJsonAsync("https://www.pushplus.plus/send",new{token=pushPlusToken.Trim(),title,content=markdown,template="markdown",channel="wechat"}))return await ReadAcceptanceAsync(pr,200,"PushPlus");default:return(false,"推送通道未配置");}}
catch(Exception ex)when(ex is HttpRequestException or TaskCanceledException or JsonException or UriFormatException){return(false,"无法连接推送服务或读取推送结果，请检查配置和网络。");}}
static async Task<(bool Ok,string? Error)> ReadAcceptanceAsync(HttpResponseMessage response,int successCode,string provider)
{if(!response.IsSuccessStatusCode)return(false,$"{provider} HTTP {(int)response.StatusCode}");
using var document=await response.Content.ReadFromJsonAsync<JsonDocument>();
// Success needs a JSON object whose code is an Int32 equal to successCode; for example, PushPlus
// replying with code 500 yields an error naming 500.
if(document is not null&&document.RootElement.ValueKind==JsonValueKind.Object&&document.RootElement.TryGetProperty("code",out var code)&&code.ValueKind==JsonValueKind.Number&&code.TryGetInt32(out var value))
{return value==successCode?(true,null):(false,$"{provider} 返回代码 {value}");}
// Reached for a null body, a non-object root, a missing code, or a code that is not an integer.
return(false,$"{provider} 响应缺少结果代码");}
}
