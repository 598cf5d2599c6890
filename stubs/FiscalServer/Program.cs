// Stand-in for the fiscal server: a small JSON-RPC 2.0 server on localhost that answers the calls
// Fiskalizuj makes (Auth.IdentifyUsername, Auth.AuthenticateUsername, AutoUpdate.GetVersion,
// Fiscal.RegisterInvoice, Fiscal.RegisterCashDeposit) from their input. Sessions live in memory.
// Usage: FiscalServer [port]; the rest comes from settings.json beside it.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json")))!;
int port = args.Length > 0 ? int.Parse(args[0]) : (int) settings["Port"]!;
string rpcPath = $"/{settings["Directory"]}/json.rpc";
const string SessionCookieName = "obnolix.e3.session";
string[] modes = { "TEST", "PROD" };
string[] typesOfRequest = { "invoice", "invoices", "invoicesum", "invoicec", "invoiceb" };
var challenges = new Dictionary<string, string>(); // challenge -> username
var sessions = new HashSet<string>();

var listener = new HttpListener();
listener.Prefixes.Add($"http://localhost:{port}/");
listener.Start();
Console.WriteLine($"Fiscal server stand-in at http://localhost:{port}{rpcPath}");

while (true)
{
    HttpListenerContext context = listener.GetContext();
    if (context.Request.HttpMethod != "POST" || context.Request.Url!.AbsolutePath != rpcPath)
    {
        context.Response.StatusCode = 404;
        context.Response.Close();
        continue;
    }

    JsonObject reply = new JsonObject { ["jsonrpc"] = "2.0" };
    try
    {
        var request = JsonNode.Parse(new StreamReader(context.Request.InputStream).ReadToEnd())!.AsObject();
        reply["id"] = request["id"]?.DeepClone();
        reply["result"] = Answer((string) request["method"]!, request["params"] as JsonObject ?? new JsonObject(), context);
    }
    catch (Exception e)
    {
        reply["error"] = new JsonObject { ["code"] = -32000, ["message"] = e.Message };
    }

    byte[] body = Encoding.UTF8.GetBytes(reply.ToJsonString());
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(body);
    context.Response.Close();
}

JsonNode? Answer(string method, JsonObject p, HttpListenerContext context)
{
    switch (method)
    {
        case "AutoUpdate.GetVersion":
            return settings["Versions"]![(string) p["id"]!]?.DeepClone()
                   ?? throw new Exception($"Unknown product id {p["id"]}");
        case "Auth.IdentifyUsername":
            string challenge = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            challenges[challenge] = (string) p["username"]!;
            return challenge;
        case "Auth.AuthenticateUsername":
            string issued = (string) p["challenge"]!, proof = (string) p["proof"]!;
            if (!challenges.Remove(issued, out string? username))
                throw new Exception("Unknown challenge");
            // The proof is "<response>:<hex SHA-256 of username:challenge:response>".
            string response = proof.Split(':')[0];
            if (proof != response + ":" + Convert.ToHexStringLower(
                    SHA256.HashData(Encoding.UTF8.GetBytes($"{username}:{issued}:{response}"))))
                throw new Exception("Wrong proof");
            string session = Guid.NewGuid().ToString("N");
            sessions.Add(session);
            var cookie = new Cookie(SessionCookieName, session, "/");
            if ((bool?) p["persist"] == true)
                cookie.Expires = DateTime.UtcNow.AddDays(30);
            context.Response.SetCookie(cookie);
            return (bool?) p["returnSessionInfo"] == true
                ? new JsonObject { ["username"] = username, ["organization.title"] = settings["OrganizationTitle"]!.DeepClone() }
                : true;
        case "Fiscal.RegisterInvoice":
        case "Fiscal.RegisterCashDeposit":
            if (!sessions.Contains(context.Request.Cookies[SessionCookieName]?.Value ?? ""))
                throw new Exception("Not logged in: run register first");
            string mode = (string) p["mode"]!, enuId = (string) p["enuId"]!;
            if (!modes.Contains(mode))
                throw new Exception($"Unknown mode {mode}");
            if (method == "Fiscal.RegisterCashDeposit")
                return new JsonObject { ["IdOfDeposit"] = Guid.NewGuid().ToString() };
            string type = (string) p["typeOfRequest"]!;
            if (!typesOfRequest.Contains(type))
                throw new Exception($"Unknown request type {type}");
            if (p["invoice"] is not JsonObject invoice || invoice.Count == 0)
                throw new Exception("The invoice has no fields");
            string code = Convert.ToHexString(SHA256.HashData(
                Encoding.UTF8.GetBytes($"{enuId}|{mode}|{type}|{invoice.ToJsonString()}")))[..32];
            return new JsonObject
            {
                ["IdOfInvoice"] = Guid.NewGuid().ToString(),
                ["InvoiceCode"] = code,
                ["VerifyUrl"] = $"{settings["VerifyHost"]}/verify?iic={code}&enu={enuId}&mode={mode}"
            };
        default:
            throw new Exception($"Method {method} not found");
    }
}
