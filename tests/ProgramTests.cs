using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

// One class, so that the tests never share port 8080 at once
public class ProgramTests : IClassFixture<WebApplicationFactory<Program>>
{
    private readonly HttpClient client;

    public ProgramTests(WebApplicationFactory<Program> factory)
    {
        client = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
    }

    private Task<HttpResponseMessage> GetAsSignedInUser()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/");
        request.Headers.Add("X-Windows-User", @"CORP\alice;S-1-5-21-1-2-3-1001");
        request.Headers.Add("X-Forwarded-For", "192.0.2.7");
        return client.SendAsync(request);
    }

    [Fact]
    public async Task AnonymousRequestAnswersBadRequest()
    {
        var response = await client.GetAsync("/");
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("not authenticated", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task SignedInUserIsRedirectedToCamApplication()
    {
        var cam = Process.Start("dotnet", $"run {Path.Combine(AppContext.BaseDirectory, "../../../../stubs/CAMServer.cs")}");
        try
        {
            // Wait for the CAM stand-in on port 8080
            for (var tries = 0; ; tries++)
            {
                try
                {
                    using var tcp = new TcpClient("localhost", 8080);
                    break;
                }
                catch (SocketException) when (tries < 240)
                {
                    await Task.Delay(500);
                }
            }
            var response = await GetAsSignedInUser();
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            Assert.Equal("http://localhost:8080/app?user=alice&sid=S-1-5-21-1-2-3-1001&ip=192.0.2.7", response.Headers.Location.ToString());
        }
        finally
        {
            cam.Kill(true);
            cam.WaitForExit();
        }
    }

    [Fact]
    public async Task NoCamServerAnswersBadRequest()
    {
        var response = await GetAsSignedInUser();
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("Failed to obtain SSOToken.", await response.Content.ReadAsStringAsync());
    }
}
