/*
 * Replaces each request's principal with a stored identity before passing the request on, and
 * registers the services this needs. AddDorritecIdentity must run at startup so that IUserStore
 * and AuthServerOptions can be resolved when UseDorritecIdentityStore adds the middleware. The
 * store is registered as one shared instance, so every request reads the same cached users.
 */
using Melbenor.Web.Common.AuthClient.IdentityStore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading.Tasks;

namespace Melbenor.Web.Common.AuthClient.IdentityStore
{
    public class DorritecIdentityMiddleware
    {
        private readonly RequestDelegate next;
        private readonly IUserStore userStore;

        public DorritecIdentityMiddleware(RequestDelegate next, IUserStore userStore)
        {
            this.next = next;
            this.userStore = userStore;
        }

        public async Task Invoke(HttpContext httpContext)
        {
            var user = userStore.GetUser(httpContext.User.Identity);
            // The incoming principal is overwritten on every request; an unknown or non-claims
            // identity becomes an empty principal that carries no identity.
            httpContext.User = user;
            await next(httpContext);
        }

    }

    public static class DorritecIdentityMiddlewareExtensions
    {
        public static IApplicationBuilder UseDorritecIdentityStore(
            this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<DorritecIdentityMiddleware>();
        }

        public static void AddDorritecIdentity( this IServiceCollection services )
        {
            services.AddDorritecIdentity(null);
        }


        public static void AddDorritecIdentity(this IServiceCollection services, Action<AuthServerOptions> configureOptions)
        {
            services.AddTransient<AuthRelayService>();
            services.AddSingleton<IUserStore,UserStore>();

            var options = new AuthServerOptions();
            // The callback runs once here, so the options are fixed at registration; a null
            // callback keeps the defaults.
            configureOptions?.Invoke( options );
            services.AddSingleton<AuthServerOptions>(options);
        }
    }   
}
