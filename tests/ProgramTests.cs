using System.Diagnostics;
using System.Net;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

// One class, so that the tests never share port 8080 at once
public class ProgramTests : IClassFixture<WebApplicationFactory<Program>>
{
    private readonly HttpClient client;

    public ProgramTests(WebApplicationFactory<Program> factory)
    {
        Environment.SetEnvironmentVariable("SharedKey", "test-key");
        // Without this the client would follow the redirect to localhost:8080 instead of letting
        // the test read the redirect itself.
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
        // The relative path expects the test to run from the build output folder four levels below
        // the project root.
        var cam = Process.Start(new ProcessStartInfo("dotnet", "run ../../../../stubs/CAMServer.cs") { RedirectStandardOutput = true });
        try
        {
            // Wait until the CAM stand-in listens on port 8080
            while (!cam.StandardOutput.ReadLine().Contains("Now listening"))
            {
            }
            var response = await GetAsSignedInUser();
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            Assert.Equal("http://localhost:8080/app?user=alice&sid=S-1-5-21-1-2-3-1001&ip=192.0.2.7", response.Headers.Location.ToString());
        }
        finally
        {
            // Killing the whole tree also ends the app that dotnet run launched, and waiting frees
            // port 8080.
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
