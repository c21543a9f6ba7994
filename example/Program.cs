// An app that hosts the library: it registers it, signs users in through the auth service and
// shows who is signed in.
using Melbenor.Web.Common.Auth.Authentication;
using Melbenor.Web.Common.AuthClient;
using Melbenor.Web.Common.AuthClient.IdentityStore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;
using System.Security.Claims;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddDorritecIdentity(options =>
{
    var authServerUrl = builder.Configuration["AuthServerUrl"];
    if (!string.IsNullOrEmpty(authServerUrl))
        options.AuthServerUrl = authServerUrl;
});
builder.Services.AddAuthentication("Cookies").AddCookie("Cookies");

var app = builder.Build();
app.UseAuthentication();
app.UseDorritecIdentityStore();

app.MapPost("/login", async (AuthenticationRequest request, AuthRelayService authService, IUserStore userStore, HttpContext context) =>
{
    try
    {
        authService.SetAuthorizationToken(await authService.LoginUserAsync(request));
        var user = await authService.GetUserByEmailAsync(request.Email);
        userStore.AddUser(user);
        // The cookie holds just the Id; the store puts the user's claims in place on each request.
        var identity = new ClaimsIdentity(new[] { new Claim("Id", user.Id) }, "Cookies");
        await context.SignInAsync("Cookies", new ClaimsPrincipal(identity));
        return Results.NoContent();
    }
    catch (ApiException e)
    {
        return Results.Problem(statusCode: e.StatusCode, title: e.Result?.Title);
    }
});

app.MapGet("/me", (HttpContext context) => context.User.Identity?.IsAuthenticated == true
    ? Results.Ok(context.User.Claims.Select(c => new { c.Type, c.Value }))
    : Results.Unauthorized());

app.MapPost("/logout", async (IUserStore userStore, HttpContext context) =>
{
    userStore.ClearUser(context.User.Identity);
    await context.SignOutAsync("Cookies");
    return Results.NoContent();
});

app.Run();
