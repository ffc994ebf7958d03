// Stand-in server for the two outside services that Mesai calls: the Telegram Bot API's
// sendMessage method and a public IP echo service. Not the real services: it prints each message
// it accepts and answers the caller's own address. Start it on this machine with
//   dotnet run --project stubs/StandIn -- --urls http://127.0.0.1:18457
// and point the program at it with MESAI_TELEGRAM_API, MESAI_TELEGRAM_TOKEN and MESAI_IP_URL.

var app = WebApplication.CreateBuilder(args).Build();
var messageId = 0;

app.MapPost("/bot{token}/sendMessage", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    // Chat IDs are integers; groups have negative ones.
    if (!long.TryParse(form["chat_id"], out var chatId))
        return Results.Json(new { ok = false, error_code = 400, description = "Bad Request: chat not found" }, statusCode: 400);
    var text = form["text"].ToString();
    Console.WriteLine($"sendMessage to {chatId}: {text}");
    return Results.Json(new
    {
        ok = true,
        result = new { message_id = Interlocked.Increment(ref messageId), chat = new { id = chatId }, date = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), text }
    });
});

app.MapGet("/", (HttpContext context) => context.Connection.RemoteIpAddress?.ToString() ?? "");

app.Run();
