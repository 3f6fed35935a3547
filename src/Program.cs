/*
 * Serves one GET endpoint that turns an authenticated Windows user into a redirect. The handler
 * joins account name, SID and client address with NUL characters, encrypts the result with AES
 * under a key hashed from configuration, and Base64-encodes it. GetSSOToken sends that token to a
 * local HTTP service and returns the appUrl field from its JSON reply. If it returns null, the
 * handler answers 400 instead of redirecting.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);

// Enable logging to the console
builder.Logging.AddConsole();
var app = builder.Build();

app.MapGet("/", async (HttpContext context, ILogger<Program> logger) =>
{
    var identity = context.User.Identity as WindowsIdentity;
    if (identity == null || !identity.IsAuthenticated)
    {
        logger.LogError("User is not authenticated or not a valid WindowsIdentity.");
        return Results.BadRequest(new { Error = "User is not authenticated or not a valid WindowsIdentity Bad request." });
    }

    // Keeps the part after the first backslash, so "DOMAIN\alice" becomes "alice"; a name without
    // a backslash is used whole.
    var userName = identity.Name.Split('\\').Length > 1 ? identity.Name.Split('\\')[1] : identity.Name;

    // Generate SSOToken
    var sharedKey = app.Configuration["SharedKey"] ?? "REPLACE_WITH_SHARED_ENCRYPTION_KEY";
    string requestSSOToken = "";

    using (var sha256 = SHA256.Create())
    {
        // SHA-256 yields 32 bytes, so any configured key string becomes a 256-bit AES key.
        var keyBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(sharedKey));
        using (var aes = Aes.Create())
        {
            aes.Key = keyBytes;
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.PKCS7;
            // ECB uses no IV, so the output depends only on key and plaintext.
            var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

            // The first X-Forwarded-For header value is used; the socket address is used only when
            // that header is absent.
            var clientIp = context.Request.Headers["X-Forwarded-For"].FirstOrDefault()
                            ?? context.Connection.RemoteIpAddress?.ToString();

            // A missing SID or address leaves an empty field but keeps both separators.
            var tokenString = $"{userName}\0{identity.User?.Value}\0{clientIp}";

            var tokenBytes = Encoding.UTF8.GetBytes(tokenString);
            // PKCS7 pads to whole 16-byte blocks, so a 20-byte string encrypts to 32 bytes.
            var encryptedSSOToken = encryptor.TransformFinalBlock(tokenBytes, 0, tokenBytes.Length);
            requestSSOToken = Convert.ToBase64String(encryptedSSOToken);
        }
    }

    // The requestSSOToken is sent to CAM Server
    var camServerResponse = await GetSSOToken(requestSSOToken, logger);
    if (camServerResponse == null)
    {
        logger.LogError("Failed to obtain SSOToken.");
        return Results.BadRequest(new { Error = "Failed to obtain SSOToken." });
    }

    // Redirect to the application URL retrived from CAM Server
    return Results.Redirect(camServerResponse);
});

app.Run();

static async Task<string> GetSSOToken(string requestSSOToken, ILogger<Program> logger)
{
    using (var httpClient = new HttpClient())
    {
        // The token is escaped because Base64 text can contain '+', '/' and '='.
        string url = $"http://localhost:8080/CAMServer/authenticateWithIISSSO?requestSSOToken={Uri.EscapeDataString(requestSSOToken)}";
        try
        {
            var response = await httpClient.GetAsync(url);

            // The response from CAM Server contains the application URL
            if (response.IsSuccessStatusCode)
            {
                var responseContent = await response.Content.ReadAsStringAsync();
                using var jsonResponse = JsonDocument.Parse(responseContent);
                var root = jsonResponse.RootElement;

                // GetProperty throws if appUrl is absent, and only HttpRequestException is caught
                // below.
                var appUrl = root.GetProperty("appUrl").GetString();
                return appUrl;
            }
            else
            {
                logger.LogError($"Error: {response.StatusCode}");
            }
        }
        catch (HttpRequestException e)
        {
            logger.LogError("Request error: " + e.Message);
        }

        // A non-success status and a caught request error both end here with null.
        return null;
    }
}
