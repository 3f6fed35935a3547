// Stand-in for IIS Windows Authentication, compiled in off Windows only.
// A request with the header "X-Windows-User: DOMAIN\user;SID" is signed in as that Windows user.
using System.Security.Claims;

[assembly: HostingStartup(typeof(System.Security.Principal.WindowsSignIn))]

namespace System.Security.Principal
{
    /// <summary>
    /// Unlike .NET's WindowsIdentity, which comes from a Windows logon token, this one takes any
    /// name and SID strings unchecked.
    /// </summary>
    public class WindowsIdentity(string name, string sid) : ClaimsIdentity("Negotiate")
    {
        public override string Name => name;

        public SecurityIdentifier User => new() { Value = sid };
    }

    public class SecurityIdentifier
    {
        public string Value { get; init; }
    }

    public class WindowsSignIn : IHostingStartup, IStartupFilter
    {
        public void Configure(IWebHostBuilder builder) =>
            builder.ConfigureServices(services => services.AddSingleton<IStartupFilter>(this));

        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use(async (context, nextMiddleware) =>
            {
                var user = context.Request.Headers["X-Windows-User"].FirstOrDefault();
                if (user != null)
                {
                    var parts = user.Split(';');
                    context.User = new ClaimsPrincipal(new WindowsIdentity(parts[0], parts[1]));
                }
                await nextMiddleware();
            });
            next(app);
        };
    }
}
