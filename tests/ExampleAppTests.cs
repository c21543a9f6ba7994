/*
 * Hosts the example app in memory with WebApplicationFactory, with its AuthServerUrl setting
 * pointed at the fixture's server, and drives its /login, /me and /logout endpoints over HTTP.
 * Each user is created and given a Role=Admin claim through a relay before the app sees it, so /me
 * shows whether the app's sign-in picks up claims from the auth server. Cookies are sent by hand
 * so a cookie can be replayed after logout.
 */
using Melbenor.Web.Common.Auth.Authentication;
using Melbenor.Web.Common.Auth.DTO.Users;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Xunit;

namespace Melbenor.Web.Common.AuthClient.Tests
{
    /// <summary>
    /// The example app, hosting the library, against the stand-in auth server.
    /// </summary>
    [Collection("AuthServer")]
    public class ExampleAppTests
    {
        private readonly AuthServerFixture server;

        public ExampleAppTests(AuthServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// UseSetting overrides the AuthServerUrl configuration key; each test builds its own
        /// factory and disposes it.
        /// </summary>
        private WebApplicationFactory<Program> NewApp() => new WebApplicationFactory<Program>()
            .WithWebHostBuilder(builder => builder.UseSetting("AuthServerUrl", server.AuthServerUrl));

        private async Task<string> NewUserAsync()
        {
            var (relay, user) = await server.SignedInAsync();
            // The claim is added after SignedInAsync, whose user logs in with password "secret".
            await relay.AddClaimsAsync(Guid.Parse(user.Id), new[] { new ClaimDTO { Type = "Role", Value = "Admin" } });
            return user.Email;
        }

        private static HttpRequestMessage WithCookie(HttpMethod method, string path, string cookie)
        {
            var request = new HttpRequestMessage(method, path);
            // A raw Cookie header, because the first test's client does not keep cookies itself.
            request.Headers.Add("Cookie", cookie);
            return request;
        }

        [Fact]
        public async Task SignedInUserSeesTheAuthServersClaimsUntilLogout()
        {
            var email = await NewUserAsync();
            using var app = NewApp();
            // With HandleCookies off the client stores nothing, so the test decides which cookie
            // each request carries.
            var client = app.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = false });

            var login = await client.PostAsJsonAsync("/login", new AuthenticationRequest { Email = email, Password = "secret" });
            login.EnsureSuccessStatusCode();
            // Single requires exactly one Set-Cookie header; Split(';')[0] keeps only "name=value"
            // and drops attributes such as the path.
            var cookie = login.Headers.GetValues("Set-Cookie").Single().Split(';')[0];

            var claims = await (await client.SendAsync(WithCookie(HttpMethod.Get, "/me", cookie))).Content.ReadFromJsonAsync<ClaimDTO[]>();
            Assert.Contains(claims, c => c.Type == "Role" && c.Value == "Admin");
            Assert.Contains(claims, c => c.Type == "Email" && c.Value == email);
            Assert.Contains(claims, c => c.Type == "Id");

            (await client.SendAsync(WithCookie(HttpMethod.Post, "/logout", cookie))).EnsureSuccessStatusCode();
            // Replaying the same cookie after logout must now get 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(WithCookie(HttpMethod.Get, "/me", cookie))).StatusCode);
        }

        [Fact]
        public async Task WrongPasswordAnswers401AndSignsNobodyIn()
        {
            var email = await NewUserAsync();
            using var app = NewApp();

            var login = await app.CreateClient().PostAsJsonAsync("/login", new AuthenticationRequest { Email = email, Password = "wrong" });

            Assert.Equal(HttpStatusCode.Unauthorized, login.StatusCode);
            // A failed login sets no cookie at all.
            Assert.False(login.Headers.Contains("Set-Cookie"));
        }
    }
}
