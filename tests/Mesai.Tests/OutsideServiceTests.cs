/*
 * Checks three things: a chat ID the server accepts gives true and one it refuses gives false,
 * session changes still apply when a message is refused, and the IP lookup returns the address the
 * server sees.
 */
using Mesai.Services;
using Xunit;

namespace Mesai.Tests;

/// <summary>
/// Runs against the stand-in server of stubs/, which tests/run.sh starts and points
/// MESAI_TELEGRAM_API, MESAI_TELEGRAM_TOKEN and MESAI_IP_URL at.
/// </summary>
public class OutsideServiceTests : TempHomeTest
{
    [Fact]
    public async Task TestChatId_IsTrueForANumericChatOnly_AndFalseWithNoToken()
    {
        Assert.True(await TelegramService.TestChatIdAsync("-1001234"));
        // The server refuses a non-integer ID with ok false, so the answer is false and a refused
        // line is logged.
        Assert.False(await TelegramService.TestChatIdAsync("@nobody"));

        var token = Environment.GetEnvironmentVariable("MESAI_TELEGRAM_TOKEN");
        // With no token, SendMessageAsync returns false before sending any request.
        Environment.SetEnvironmentVariable("MESAI_TELEGRAM_TOKEN", null);
        try { Assert.False(await TelegramService.TestChatIdAsync("1234")); }
        finally { Environment.SetEnvironmentVariable("MESAI_TELEGRAM_TOKEN", token); }
    }

    [Fact]
    public async Task SessionChanges_AreSentToEveryChatId_AndARefusedOneDoesNotStopTheChange()
    {
        using var db = new DbService(FilePaths.DefaultDbPath());
        var settings = new SettingsService(db);
        var m = settings.GetModel();
        (m.TelegramChatId1, m.TelegramChatId3) = ("1234", "@nobody");
        // TelegramChatId2 stays unset and is skipped; only refused sends leave a log line.
        settings.SaveModel(m);
        var session = new SessionService(db, settings);

        await session.StartWorkAsync("tray");

        Assert.Equal(SessionState.Working, session.CurrentState);
        var log = File.ReadAllText(Path.Combine(Home, "Mesai", "mesai.log"));
        Assert.Contains("Telegram message to @nobody refused", log);
        Assert.DoesNotContain("Telegram message to 1234", log);
    }

    [Fact]
    public async Task PublicIp_IsTheAddressTheEchoServiceSees()
    {
        Assert.Equal("127.0.0.1", await IpService.GetPublicIpAsync());
    }
}
