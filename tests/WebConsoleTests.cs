/*
 * Checks that an anonymous request to the root redirects to the login page, that the login assets
 * load without sign-in, and that a signed-in admin gets the index page.
 */
using System.Net;

namespace WelneLia.Enterprise.Tests;

public class WebConsoleTests
{
    [Fact]
    public async Task PagesNeedSignInAndLoginPageIsServed()
    {
        await using var server = await TestServer.StartAsync();
        var anonymous = server.NewClient();

        var root = await anonymous.GetAsync("/");
        Assert.Equal(HttpStatusCode.Redirect, root.StatusCode);
        Assert.Equal("/login.html", root.Headers.Location?.OriginalString);
        // The two files are joined, so the login endpoint may appear in either one.
        Assert.Contains("/api/auth/login", await anonymous.GetStringAsync("/login.html") + await anonymous.GetStringAsync("/app.js"));

        var admin = await server.SignInAsync();
        var index = await admin.GetAsync("/");
        Assert.Equal(HttpStatusCode.OK, index.StatusCode);
        Assert.Contains("/api/fleet", await index.Content.ReadAsStringAsync());
    }
}
