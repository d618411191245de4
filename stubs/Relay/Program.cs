// Stand-in for the FentaTra relay, a server that commands other machines and is not rebuilt here.
// It offers the PrivaFen.exe given as its argument as the current release, and joins one client
// on /client to this console: each line typed on standard input goes to the client as one
// message, and each client message is printed as one line. Its certificate comes from setup-cert.sh.
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

string exe = Path.GetFullPath(args.Length > 0 ? args[0] : throw new ArgumentException("Usage: Relay PATH-TO-PrivaFen.exe"));
string pem = Path.Combine(AppContext.BaseDirectory, "localhost");
var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(8443, l => l.UseHttps(X509Certificate2.CreateFromPemFile(pem + ".pem", pem + ".key.pem"))));
var app = builder.Build();
app.UseWebSockets();

WebSocket? client = null;
var sending = new SemaphoreSlim(1, 1);
async Task Send(WebSocket ws, string text) {
    await sending.WaitAsync();
    try { await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default); } finally { sending.Release(); }
}

app.MapGet("/client-release.json", () => {
    byte[] bytes = File.ReadAllBytes(exe);
    return new { version = AssemblyName.GetAssemblyName(exe).Version!.ToString(3), sha256 = Convert.ToHexString(SHA256.HashData(bytes)), size = bytes.LongLength };
});
app.MapGet("/downloads/PrivaFen.exe", () => Results.File(exe, "application/octet-stream"));
app.Map("/client", async (HttpContext context) => {
    if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
    using var ws = await context.WebSockets.AcceptWebSocketAsync();
    client = ws; Console.Error.WriteLine("client connected");
    var buffer = new byte[65536]; var message = new MemoryStream();
    try {
        while (true) {
            var r = await ws.ReceiveAsync(buffer, default);
            if (r.MessageType == WebSocketMessageType.Close) break;
            message.Write(buffer, 0, r.Count);
            if (!r.EndOfMessage) continue;
            string text = Encoding.UTF8.GetString(message.ToArray()); message.SetLength(0);
            Console.WriteLine(text);
            // A relay shows the sender its own reply.
            using var m = JsonDocument.Parse(text);
            if (m.RootElement.TryGetProperty("action", out var action) && action.GetString() == "chatSend")
                await Send(ws, JsonSerializer.Serialize(new { type = "chat", from = "client", author = "You", text = m.RootElement.GetProperty("text").GetString(), time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }));
        }
    } catch (WebSocketException) { }
    if (client == ws) client = null;
    Console.Error.WriteLine("client disconnected");
});

_ = Task.Run(async () => {
    while (await Console.In.ReadLineAsync() is { } line)
        if (line.Trim().Length > 0) {
            if (client is { } ws) try { await Send(ws, line); } catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
            else Console.Error.WriteLine("no client connected");
        }
});
app.Lifetime.ApplicationStarted.Register(() => Console.Error.WriteLine("relay on https://localhost:8443 offering " + exe));
app.Run();
