/*
 * Tests the IUserStore that AddDorritecIdentity registers, without any server. Users go in as
 * ApplicationUserDTO values and come back as ClaimsPrincipals found by the Id claim of a given
 * identity. The tests check the claims built from user fields, replacement on re-add, concurrent
 * adds, ClearUser by id or by identity, lookups that find nothing, and the default and configured
 * AuthServerUrl in AuthServerOptions.
 */
using Melbenor.Web.Common.Auth.DTO.Users;
using Melbenor.Web.Common.AuthClient;
using Melbenor.Web.Common.AuthClient.IdentityStore;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Xunit;

namespace Melbenor.Web.Common.AuthClient.Tests
{
    public class UserStoreTests
    {
        /// <summary>
        /// Each test builds its own provider, so its store starts empty.
        /// </summary>
        private static IUserStore NewStore()
        {
            var services = new ServiceCollection();
            services.AddDorritecIdentity();
            return services.BuildServiceProvider().GetRequiredService<IUserStore>();
        }

        /// <summary>
        /// "Claims = { ... }" adds to the collection the DTO already holds rather than assigning a
        /// new one.
        /// </summary>
        private static ApplicationUserDTO NewUser(string firstName) => new ApplicationUserDTO
        {
            Id = Guid.NewGuid().ToString(),
            Email = "ann@example.com",
            FirstName = firstName,
            Surname = "Lee",
            Company = new CompanyDTO { Id = Guid.NewGuid(), Name = "Acme" },
            Claims = { new ClaimDTO { Type = "Role", Value = "Admin" } }
        };

        /// <summary>
        /// The lookup needs only the Id claim, so this identity carries nothing else.
        /// </summary>
        private static ClaimsIdentity IdentityOf(string id) => new ClaimsIdentity(new[] { new Claim("Id", id) }, "Cookies");

        [Fact]
        public void AddedUserIsFoundByItsIdClaimWithAllItsClaims()
        {
            var store = NewStore();
            var user = NewUser("Ann");

            Assert.True(store.AddUser(user));
            var principal = store.GetUser(IdentityOf(user.Id));

            Assert.True(principal.Identity.IsAuthenticated);
            // ToDictionary throws on a repeated claim type, so this also asserts each type appears
            // once.
            var claims = principal.Claims.ToDictionary(c => c.Type, c => c.Value);
            Assert.Equal(user.Id, claims["Id"]);
            Assert.Equal("ann@example.com", claims["Email"]);
            Assert.Equal("Ann", claims["FirstName"]);
            Assert.Equal("Lee", claims["Surname"]);
            // CompanyId holds the company's Guid as a string.
            Assert.Equal(user.Company.Id.ToString(), claims["CompanyId"]);
            Assert.Equal("Admin", claims["Role"]);
        }

        [Fact]
        public void AddingTheSameUserAgainReplacesTheStoredIdentity()
        {
            var store = NewStore();
            var user = NewUser("Ann");
            store.AddUser(user);
            // The same DTO object is changed and added again under the same Id.
            user.FirstName = "Anna";

            store.AddUser(user);

            Assert.Equal("Anna", store.GetUser(IdentityOf(user.Id)).FindFirst("FirstName").Value);
        }

        [Fact]
        public void ConcurrentLoginsOfTheSameUserKeepItStored()
        {
            var store = NewStore();
            var user = NewUser("Ann");

            // Two logins at once, each on a thread of its own.
            void Logins() { for (var i = 0; i < 20000; i++) store.AddUser(user); }
            // LongRunning asks for dedicated threads, so the two loops of 20000 adds each really
            // overlap.
            Task.WaitAll(Task.Factory.StartNew(Logins, TaskCreationOptions.LongRunning), Task.Factory.StartNew(Logins, TaskCreationOptions.LongRunning));

            // After the racing adds the user must still be found with its claims.
            Assert.NotEmpty(store.GetUser(IdentityOf(user.Id)).Claims);
        }

        [Fact]
        public void ClearUserByIdOrIdentityAnswersWhetherAUserWasStored()
        {
            var store = NewStore();
            var first = NewUser("Ann");
            var second = NewUser("Bob");
            store.AddUser(first);
            store.AddUser(second);

            // ClearUser answers true only when a user was stored, so the second call answers
            // false.
            Assert.True(store.ClearUser(first.Id));
            Assert.False(store.ClearUser(first.Id));
            Assert.True(store.ClearUser(IdentityOf(second.Id)));
            Assert.False(store.ClearUser(IdentityOf(second.Id)));
        }

        [Fact]
        public void UnknownOrNonClaimsIdentityGivesAnEmptyPrincipal()
        {
            var store = NewStore();
            store.AddUser(NewUser("Ann"));

            // An unknown Id, an identity without an Id claim, and an identity that is not a
            // ClaimsIdentity all give a principal with no claims rather than null.
            Assert.Empty(store.GetUser(IdentityOf(Guid.NewGuid().ToString())).Claims);
            Assert.Empty(store.GetUser(new ClaimsIdentity()).Claims);
            Assert.Empty(store.GetUser(new System.Security.Principal.GenericIdentity("ann")).Claims);
        }

        [Fact]
        public void AddDorritecIdentityKeepsTheDefaultUrlUnlessTheCallbackSetsIt()
        {
            var defaults = new ServiceCollection();
            defaults.AddDorritecIdentity();
            var configured = new ServiceCollection();
            configured.AddDorritecIdentity(options => options.AuthServerUrl = "http://localhost:5999/api");

            // Without a callback, AuthServerOptions keeps this default URL.
            Assert.Equal("http://localhost:5000/api", defaults.BuildServiceProvider().GetRequiredService<AuthServerOptions>().AuthServerUrl);
            Assert.Equal("http://localhost:5999/api", configured.BuildServiceProvider().GetRequiredService<AuthServerOptions>().AuthServerUrl);
        }
    }
}
