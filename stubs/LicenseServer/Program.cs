/*
 * Stand-in for the licence server that OnlineLicenseClient talks to (License:ServerUrl or server.txt).
 * It always refuses: activate, register, payment/start and refresh answer {"ok":false,"message":...},
 * so the client reports a refusal with that message; /api/v1/info answers plain server info.
 * It never hands out a licence text or a device token.
 * HTTP on 127.0.0.1, port from --port N (default 5080).
 */
var app = WebApplication.Create(args);
var url = $"http://127.0.0.1:{app.Configuration["port"] ?? "5080"}";
app.Urls.Add(url);

var refused = new { ok = false, message = "Lisans sunucusu isteği reddetti." };
app.MapGet("/api/v1/info", () => new
{
    siteName = "ZalbeTix", siteUrl = url, trialDays = 0, yearlyPriceTry = 0m, vatPercent = 0m,
    yearlyGrossTry = 0m, planMonths = 12, paymentAvailable = false, testPayment = false,
});
app.MapPost("/api/v1/activate", () => refused);
app.MapPost("/api/v1/register", () => refused);
app.MapPost("/api/v1/payment/start", () => refused);
app.MapPost("/api/v1/refresh", () => refused);

await app.StartAsync();
Console.WriteLine($"listening on {url}");
await app.WaitForShutdownAsync();
