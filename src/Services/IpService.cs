using System.Net.Http;

namespace Mesai.Services;

public static class IpService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// The public IP address as an echo service (MESAI_IP_URL) answers it; "" on failure, so the
    /// next Save tries again.
    /// </summary>
    public static async Task<string> GetPublicIpAsync()
    {
        var url = Environment.GetEnvironmentVariable("MESAI_IP_URL");
        if (string.IsNullOrWhiteSpace(url)) url = "https://api.ipify.org";
        try
        {
            return (await Http.GetStringAsync(url)).Trim();
        }
        catch (Exception ex)
        {
            Logger.LogException(ex, "IpService.GetPublicIpAsync");
            return "";
        }
    }
}
