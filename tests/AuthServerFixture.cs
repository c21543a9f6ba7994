/*
 * Starts the auth server as a child dotnet process on a loopback port, waits until it answers, and
 * hands tests relays registered the way an app registers them. The constructor picks a port,
 * launches the DLL named by the test assembly's AuthServerDll metadata and collects the server's
 * stdout lines into a list that WaitForLine later reads. It then polls GetAsync until the server
 * responds. Dispose kills the process tree, and AuthServerCollection binds the fixture to the
 * "AuthServer" collection so one process serves every class in it.
 */
using Melbenor.Web.Common.Auth.Authentication;
using Melbenor.Web.Common.Auth.DTO.Users;
using Melbenor.Web.Common.AuthClient.IdentityStore;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Melbenor.Web.Common.AuthClient.Tests
{
    /// <summary>
    /// Runs the stand-in auth server (stubs/AuthServer) as a child process on a free loopback
    /// port and keeps the lines it writes on its console.
    /// </summary>
    public sealed class AuthServerFixture : IDisposable
    {
        private readonly Process process;
        /// <summary>
        /// Filled on the output event's thread and read by WaitForLine on test threads, so every
        /// access takes a lock on it.
        /// </summary>
        private readonly List<string> lines = new List<string>();

        public string AuthServerUrl { get; }

        public AuthServerFixture()
        {
            // Port 0 lets the operating system choose a free port; the listener is stopped at once
            // so the server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The relay's URL carries the /api path, while the server's --urls below gets only
            // scheme, host and port.
            AuthServerUrl = $"http://127.0.0.1:{port}/api";

            // Single throws unless exactly one AuthServerDll entry exists; its value is the path
            // of the server DLL.
            var dll = typeof(AuthServerFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .Single(a => a.Key == "AuthServerDll").Value;
            // Standard output must be redirected for OutputDataReceived to deliver lines; the
            // server runs from the DLL's folder.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Path.GetDirectoryName(dll), RedirectStandardOutput = true };
            start.ArgumentList.Add(dll);
            start.ArgumentList.Add("--urls");
            start.ArgumentList.Add($"http://127.0.0.1:{port}");
            process = Process.Start(start);
            // A null Data marks the end of the stream and is not stored.
            process.OutputDataReceived += (_, e) => { lock (lines) if (e.Data != null) lines.Add(e.Data); };
            // Starts asynchronous line reading; without it the handler above never fires.
            process.BeginOutputReadLine();

            // A server still starting refuses connections with HttpRequestException, retried every
            // 100 ms; after 30 seconds or once the process has exited the filter fails and the
            // exception propagates, failing the fixture.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                try
                {
                    // Blocks on the task because a constructor cannot await.
                    NewRelay().GetAsync().GetAwaiter().GetResult();
                    return;
                }
                catch (HttpRequestException) when (DateTime.UtcNow < deadline && !process.HasExited)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// The relay as an app gets it: registered by AddDorritecIdentity, pointed at this server.
        /// </summary>
        public AuthRelayService NewRelay(string authServerUrl = null)
        {
            // Each call builds its own service provider, so each relay holds its own token.
            var services = new ServiceCollection();
            // With no argument the relay points at this server's URL.
            services.AddDorritecIdentity(options => options.AuthServerUrl = authServerUrl ?? AuthServerUrl);
            return services.BuildServiceProvider().GetRequiredService<AuthRelayService>();
        }

        /// <summary>
        /// A relay holding the token of a user it just created, with password "secret".
        /// </summary>
        public async Task<(AuthRelayService relay, ApplicationUserDTO user)> SignedInAsync(Guid? companyId = null)
        {
            var relay = NewRelay();
            var email = $"{Guid.NewGuid():N}@example.com";
            var user = await relay.CreateUserAsync(new CreateApplicationUserDTO { Email = email, Password = "secret", FirstName = "Ann", Surname = "Lee", CompanyId = companyId });
            // The login token is stored on the relay, which sends it on later calls.
            relay.SetAuthorizationToken(await relay.LoginUserAsync(new AuthenticationRequest { Email = email, Password = "secret" }));
            return (relay, user);
        }

        /// <summary>
        /// The rest of the first console line that starts with prefix, waiting for it a while.
        /// </summary>
        public string WaitForLine(string prefix)
        {
            // 100 tries 100 ms apart give the server about ten seconds to write the line.
            for (var tries = 0; tries < 100; tries++)
            {
                lock (lines)
                {
                    // The first matching line wins, and lines are never removed from the list.
                    var line = lines.FirstOrDefault(l => l.StartsWith(prefix));
                    if (line != null)
                        return line.Substring(prefix.Length);
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException($"The auth server wrote no line starting '{prefix}'.");
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, not only the dotnet host.
            process.Kill(true);
            process.Dispose();
        }
    }

    /// <summary>
    /// The name must match the [Collection("AuthServer")] attribute on the test classes; the class
    /// has no members and only ties that name to the fixture.
    /// </summary>
    [CollectionDefinition("AuthServer")]
    public class AuthServerCollection : ICollectionFixture<AuthServerFixture>
    {
    }
}
