using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

public class ProgramTests
{
    [Fact]
    public async Task AnonymousRequestAnswersBadRequest()
    {
        using var factory = new WebApplicationFactory<Program>();
        var response = await factory.CreateClient().GetAsync("/");
        Assert.Equal(400, (int)response.StatusCode);
        Assert.Contains("not authenticated", await response.Content.ReadAsStringAsync());
    }
}
