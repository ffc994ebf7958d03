using System.Net.Http;
using System.Text.Json;

namespace Mesai.Services;

/// <summary>
/// Sends messages through the Telegram Bot API. The API's address and the bot token are read from
/// MESAI_TELEGRAM_API and MESAI_TELEGRAM_TOKEN when a message is sent.
/// </summary>
public static class TelegramService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// True when the API answers "ok": true; false, with a log line, on any failure, and false with
    /// no call when no token is set.
    /// </summary>
    public static async Task<bool> SendMessageAsync(string chatId, string text)
    {
        var token = Environment.GetEnvironmentVariable("MESAI_TELEGRAM_TOKEN");
        if (string.IsNullOrWhiteSpace(token)) return false;
        var api = Environment.GetEnvironmentVariable("MESAI_TELEGRAM_API");
        if (string.IsNullOrWhiteSpace(api)) api = "https://api.telegram.org";
        try
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["chat_id"] = chatId, ["text"] = text });
            using var response = await Http.PostAsync($"{api.TrimEnd('/')}/bot{token}/sendMessage", form);
            using var answer = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            if (answer.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True) return true;
            Logger.Log($"Telegram message to {chatId} refused: {answer.RootElement}");
        }
        catch (Exception ex)
        {
            Logger.LogException(ex, "TelegramService.SendMessageAsync");
        }
        return false;
    }

    public static Task<bool> TestChatIdAsync(string chatId) => SendMessageAsync(chatId, "Mesai Takip: test mesajı");
}
