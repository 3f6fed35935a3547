// Stand-in for the CAM Server, which this project does not hold: `dotnet run stubs/CAMServer.cs`.
// It decrypts the SSO token as src/Program.cs encrypts it and answers the application URL of its user.
#:sdk Microsoft.NET.Sdk.Web
#:property PublishAot=false
using System.Security.Cryptography;
using System.Text;

var app = WebApplication.Create(args);

app.MapGet("/CAMServer/authenticateWithIISSSO", (string requestSSOToken) =>
{
    using var aes = Aes.Create();
    aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(app.Configuration["SharedKey"] ?? "REPLACE_WITH_SHARED_ENCRYPTION_KEY"));
    try
    {
        var token = aes.DecryptEcb(Convert.FromBase64String(requestSSOToken), PaddingMode.PKCS7);
        var parts = Encoding.UTF8.GetString(token).Split('\0').Select(Uri.EscapeDataString).ToArray();
        return Results.Ok(new { appUrl = $"http://localhost:8080/app?user={parts[0]}&sid={parts[1]}&ip={parts[2]}" });
    }
    catch
    {
        return Results.Unauthorized();
    }
});

app.Run("http://localhost:8080");
