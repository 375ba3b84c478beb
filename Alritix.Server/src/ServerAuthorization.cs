/*
 * Talks to the central account service over HTTP and blocks the caller until each call finishes.
 * It covers a heartbeat that keeps the server authorized, report submission with recent chat, and
 * verification of agent tickets. All three post JSON, including the server id and key, to paths
 * under the configured authorization URL through one shared client with a ten-second timeout. Each
 * returns success as a bool and puts details in out parameters.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Net.Http; using System.Net.Http.Json; using System.Threading.Tasks;
namespace Alritix;
/// <summary>Synchronous bridge into the backend's mandatory heartbeat protocol.</summary>
internal sealed class ServerAuthorization
{
    readonly Config config; static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    public ServerAuthorization(Config config) { this.config = config; }
    /// <summary>
    /// Returns true only on a 2xx reply. definitiveDenial is set only for missing credentials or a
    /// 401/403 reply, so network errors and other statuses read as temporary failures.
    /// </summary>
    public bool Check(int players, out string reason, out bool definitiveDenial)
    {
        reason = null; definitiveDenial = false;
        if (string.IsNullOrWhiteSpace(config.ServerId) || string.IsNullOrWhiteSpace(config.ServerKey)) { reason = "serverId and serverKey are required in server.cfg."; definitiveDenial = true; return false; }
        try
        {
            using var response = Http.PostAsJsonAsync(config.AuthorizationUrl.TrimEnd('/') + "/api/server/heartbeat", new { id = config.ServerId, key = config.ServerKey, version = GameVersion.Display, players, instanceId = config.ServerInstanceId, instanceRole = "backend" }).GetAwaiter().GetResult();
            if (response.IsSuccessStatusCode) return true;
            definitiveDenial = response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == System.Net.HttpStatusCode.Forbidden;
            // The error body may be missing or not JSON; parse failures are ignored and the HTTP
            // status becomes the reason instead.
            try { var result = response.Content.ReadFromJsonAsync<HeartbeatReply>().GetAwaiter().GetResult(); reason = result?.reason; } catch { }
            reason ??= $"authorization service returned HTTP {(int)response.StatusCode}."; return false;
        }
        catch (Exception exception) { reason = "authorization service unavailable: " + exception.Message; return false; }
    }
    public bool SubmitReport(string reporterUid,string reporterName,string targetUid,string targetName,string category,string details,IEnumerable<ReportChatLine> context,out string result)
    {
        result = null;
        try {
            // Only the last 12 chat lines are sent; a null context throws inside the try and comes
            // back as the exception message.
            using var response=Http.PostAsJsonAsync(config.AuthorizationUrl.TrimEnd('/')+"/api/server/reports",new{serverId=config.ServerId,serverKey=config.ServerKey,reporterUid,reporterName,targetUid,targetName,category,details,context=context.TakeLast(12).Select(x=>new{uid=x.Uid,name=x.Name,text=x.Text,timestamp=x.Timestamp})}).GetAwaiter().GetResult();
            if(!response.IsSuccessStatusCode) { result=$"Report service returned HTTP {(int)response.StatusCode}."; return false; }
            // Success also requires a non-empty report id from the service, which is handed back
            // in result.
            var reply=response.Content.ReadFromJsonAsync<ReportReply>().GetAwaiter().GetResult(); result=reply?.reportId; return !string.IsNullOrEmpty(result);
        } catch(Exception ex) { result=ex.Message; return false; }
    }

    public bool AuthorizeWorldweaverAgent(string ticket,string nonce,out string uid,out string name,out string reason)
    {
        uid=null;name=null;reason=null;
        try {
            using var response=Http.PostAsJsonAsync(config.AuthorizationUrl.TrimEnd('/')+"/api/server/agent/authorize",new{serverId=config.ServerId,serverKey=config.ServerKey,ticket,nonce}).GetAwaiter().GetResult();
            AgentAuthorizationReply result=null;
            // The body is read before the status check so a service-supplied reason can be
            // reported on failure; an unreadable body leaves result null.
            try { result=response.Content.ReadFromJsonAsync<AgentAuthorizationReply>().GetAwaiter().GetResult(); } catch {}
            if(!response.IsSuccessStatusCode) { reason=result?.reason??$"Agent authorization returned HTTP {(int)response.StatusCode}."; return false; }
            uid=result?.uid;name=result?.name;
            // A 2xx reply is still rejected unless the uid starts with "tag:" in any case; name is
            // passed through unchecked.
            if(string.IsNullOrWhiteSpace(uid)||!uid.StartsWith("tag:",StringComparison.OrdinalIgnoreCase)) { reason="The account service returned an invalid player identity."; return false; }
            return true;
        } catch(Exception exception) { reason="Agent authorization service unavailable: "+exception.Message; return false; }
    }
    sealed class HeartbeatReply { public string reason { get; set; } }
    sealed class ReportReply { public string reportId { get; set; } }
    sealed class AgentAuthorizationReply { public string uid { get; set; } public string name { get; set; } public string reason { get; set; } }
}
/// <summary>
/// One chat line sent as report context under the keys uid, name, text and timestamp.
/// </summary>
internal sealed class ReportChatLine { public string Uid,Name,Text;public long Timestamp; }
