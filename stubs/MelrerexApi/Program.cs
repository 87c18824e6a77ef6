// A plain stand-in for the Melrerex licence API: it takes the device, reports no licence and creates none.
namespace MelrerexApi;

public static class Program
{
    public static WebApplication Build(string url)
    {
        var app = WebApplication.Create();
        app.Urls.Add(url);
        app.MapPost("/api/devices/register", () => Results.Ok());
        app.MapPost("/api/licenses/verify", () => new { licenseActive = false, remoteDisabled = false, status = "Bu cihaz icin lisans yok." });
        app.MapPost("/api/licenses", () => Results.StatusCode(403));
        return app;
    }

    public static void Main() => Build("http://localhost:5088").Run();
}
