/*
 * Exercises AuthRelayService end to end against the auth server process that AuthServerFixture
 * runs. The tests cover service info, users, claims, password recovery, companies, app services,
 * IP whitelist entries and error reporting. Most tests begin with a freshly created, signed-in
 * user from the shared fixture, so none depends on data another test leaves behind. Unique emails
 * and GUID tags keep other tests' rows out of the assertions. Failures are checked through
 * ApiException, whose StatusCode and Result carry the server's answer.
 */
using Melbenor.Web.Common.Auth.Authentication;
using Melbenor.Web.Common.Auth.DTO.Users;
using Melbenor.Web.Common.Auth.DTO.WhitelistIP;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Melbenor.Web.Common.AuthClient.Tests
{
    /// <summary>
    /// Every class marked with this collection name receives the same AuthServerFixture instance,
    /// so one server process serves them all, and xUnit runs classes of one collection one after
    /// another rather than in parallel.
    /// </summary>
    [Collection("AuthServer")]
    public class AuthRelayServiceTests
    {
        private readonly AuthServerFixture server;

        public AuthRelayServiceTests(AuthServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each call yields an address no
        /// earlier user has.
        /// </summary>
        private static string NewEmail() => $"{Guid.NewGuid():N}@example.com";

        private static AuthenticationRequest Credentials(string email, string password) =>
            new AuthenticationRequest { Email = email, Password = password };

        /// <summary>
        /// Gives a new relay that already carries a login token; pass companyId to create the user
        /// as a member of that company.
        /// </summary>
        private Task<(AuthRelayService relay, ApplicationUserDTO user)> SignedInAsync(Guid? companyId = null) =>
            server.SignedInAsync(companyId);

        [Fact]
        public async Task ServiceInfoAnswers()
        {
            // This relay holds no token, and the test passes as long as neither service info call
            // throws.
            var relay = server.NewRelay();

            await relay.GetAsync();
            await relay.Get2Async();
        }

        [Fact]
        public async Task UsersAreCreatedReadUpdatedAndDeleted()
        {
            // SignedInAsync creates the user with first name "Ann", surname "Lee" and password
            // "secret", which the assertions below rely on.
            var (relay, user) = await SignedInAsync();
            var id = Guid.Parse(user.Id);

            Assert.Contains(await relay.GetUsersAsync(), u => u.Id == user.Id);
            Assert.Equal(user.Id, (await relay.GetUserByEmailAsync(user.Email)).Id);
            Assert.Equal("Ann", (await relay.GetUserByIdAsync(id)).FirstName);
            // UpdateUserAsync answers with the user as stored after the change.
            Assert.Equal("Anna", (await relay.UpdateUserAsync(id, new UpdateApplicationUserDTO { FirstName = "Anna", Surname = "Lee" })).FirstName);

            var company = await relay.CreateCompanyAsync(new CreateCompanyDTO { Name = "Acme" });
            var email = NewEmail();
            // The admin update can change email and company, which the plain update above cannot
            // set; the password stays "secret" until the next step.
            var updated = await relay.UpdateUserByAdminAsync(id, new UpdateApplicationUserByAdminDTO { Email = email, FirstName = "Anna", Surname = "Berg", CompanyId = company.Id });
            Assert.Equal((email, "Berg", company.Id), (updated.Email, updated.Surname, updated.Company.Id));

            // After the change, login must use the new email from the admin update: the new
            // password yields a non-empty token, and the old one gets 401.
            await relay.ChangePasswordAsync(id, new ChangePasswordDTO { OldPassword = "secret", NewPassword = "better" });
            Assert.NotEmpty(await relay.LoginUserAsync(Credentials(email, "better")));
            Assert.Equal(401, (await Assert.ThrowsAsync<ApiException>(() => relay.LoginUserAsync(Credentials(email, "secret")))).StatusCode);

            // Once deleted, the same id answers 404.
            Assert.True(await relay.DeleteUserAsync(id));
            Assert.Equal(404, (await Assert.ThrowsAsync<ApiException>(() => relay.GetUserByIdAsync(id))).StatusCode);
        }

        [Fact]
        public async Task ClaimsAreAddedSetAndDeleted()
        {
            var (relay, user) = await SignedInAsync();
            var id = Guid.Parse(user.Id);
            // Flattens claims to "Type=Value" joined by commas, so one string compare checks
            // content and order; two claims become "Role=Admin,Team=Blue".
            string Names(System.Collections.Generic.IEnumerable<ClaimDTO> claims) => string.Join(",", claims.Select(c => $"{c.Type}={c.Value}"));

            Assert.Equal("Role=Admin", Names(await relay.AddClaimsAsync(id, new[] { new ClaimDTO { Type = "Role", Value = "Admin" } })));
            // AddClaimsAsync appends and answers with the user's full list in insertion order, not
            // just the new claim.
            Assert.Equal("Role=Admin,Team=Blue", Names(await relay.AddClaimsAsync(id, new[] { new ClaimDTO { Type = "Team", Value = "Blue" } })));
            Assert.Equal("Role=Admin,Team=Blue", Names(await relay.GetClaimsAsync(id)));

            // Each string is split at '=' into Type and Value, so "Level=1" becomes Type "Level",
            // Value "1"; two Role claims are deliberately included.
            var set = new[] { "Role=Admin", "Role=User", "Team=Red", "Level=1" }.Select(c => new ClaimDTO { Type = c.Split('=')[0], Value = c.Split('=')[1] });
            // SetClaimsAsync replaces the whole list: Team=Blue disappears and both Role claims
            // are kept.
            Assert.Equal("Role=Admin,Role=User,Team=Red,Level=1", Names(await relay.SetClaimsAsync(id, set)));

            // Deleting by type removes every claim of that type, here both Role claims.
            await relay.DeleteClaimsAsync(id, "Role");
            Assert.Equal("Team=Red,Level=1", Names(await relay.GetClaimsAsync(id)));

            // Deleting by type and value removes only the matching claim; repeating it answers
            // 404.
            await relay.DeleteClaimAsync(id, "Team", "Red");
            Assert.Equal("Level=1", Names(await relay.GetClaimsAsync(id)));
            Assert.Equal(404, (await Assert.ThrowsAsync<ApiException>(() => relay.DeleteClaimAsync(id, "Team", "Red"))).StatusCode);

            // Clearing all claims leaves an empty list, and reading it is not an error.
            await relay.DeleteAllClaimsAsync(id);
            Assert.Empty(await relay.GetClaimsAsync(id));
        }

        [Fact]
        public async Task PasswordRecoveryTokenSetsANewPasswordOnce()
        {
            var (relay, user) = await SignedInAsync();

            // The recovery token is not returned to the caller; the server writes it to its
            // console, where WaitForLine finds it.
            await relay.StartPasswordRecoveryAsync(user.Email, new RecoveryRequestDto());
            // The prefix ends with ": " so the text returned is the token alone.
            var token = server.WaitForLine($"password recovery token for {user.Email}: ");
            var recovery = new PerformPasswordRecoveryDto { Email = user.Email, Token = token, NewPassword = "recovered" };
            await relay.PerformPasswordRecoveryAsync(recovery);

            Assert.NotEmpty(await relay.LoginUserAsync(Credentials(user.Email, "recovered")));
            // The same object, and so the same token, is sent again; the 400 shows a token sets a
            // password only once.
            recovery.NewPassword = "again";
            Assert.Equal(400, (await Assert.ThrowsAsync<ApiException>(() => relay.PerformPasswordRecoveryAsync(recovery))).StatusCode);
        }

        [Fact]
        public async Task CompaniesAreListedByPrivacyAndNameUpdatedAndDeleted()
        {
            var (relay, _) = await SignedInAsync();
            // Both company names end with this tag, so filtering on it finds only this test's
            // companies among those other tests create on the same server.
            var tag = Guid.NewGuid().ToString("N");
            var hidden = await relay.CreateCompanyAsync(new CreateCompanyDTO { Name = $"Globex {tag}", IsPrivate = true });
            var open = await relay.CreateCompanyAsync(new CreateCompanyDTO { Name = $"Initech {tag}" });

            // GetAllCompaniesAsync lists private companies as well as public ones.
            var all = (await relay.GetAllCompaniesAsync()).Select(c => c.Name).ToList();
            Assert.Contains(hidden.Name, all);
            Assert.Contains(open.Name, all);
            // GetCompaniesAsyncAllAsync is expected to give the same names in the same order.
            Assert.Equal(all, (await relay.GetCompaniesAsyncAllAsync()).Select(c => c.Name));
            Assert.Contains(await relay.GetCompaniesAsync(), c => c.Id == open.Id);
            // GetCompaniesAsync leaves private companies out.
            Assert.DoesNotContain(await relay.GetCompaniesAsync(), c => c.Id == hidden.Id);
            // Assert.Single with a predicate requires exactly one private company ending with the
            // tag.
            Assert.Equal(hidden.Id, Assert.Single(await relay.GetPrivateCompaniesAsync(), c => c.Name.EndsWith(tag)).Id);
            // The tag holds lowercase hex, so upper-casing it changes any letters a to f; both
            // companies still match, meaning the name search ignores case.
            Assert.Equal(2, (await relay.GetAllCompaniesAsync(tag.ToUpperInvariant())).Count);
            Assert.Equal(open.Name, (await relay.GetCompanyByIdAsync(open.Id)).Name);

            // The update reuses CreateCompanyDTO and here also turns the company private.
            var updated = await relay.UpdateCompanyAsync(open.Id, new CreateCompanyDTO { Name = $"Initrode {tag}", IsPrivate = true });
            Assert.Equal(($"Initrode {tag}", true), (updated.Name, updated.IsPrivate));

            // A second user is created in this company, and it must be the company's only member.
            var (_, member) = await SignedInAsync(open.Id);
            Assert.Equal(member.Id, Assert.Single(await relay.GetCompanyUsersAsync(open.Id)).Id);

            await relay.DeleteCompanyAsync(open.Id);
            Assert.Equal(404, (await Assert.ThrowsAsync<ApiException>(() => relay.GetCompanyByIdAsync(open.Id))).StatusCode);
        }

        [Fact]
        public async Task AppServicesAreCreatedListedAndDeleted()
        {
            var (relay, _) = await SignedInAsync();

            // The created service comes back with the Id the later lookup and delete use.
            var created = await relay.CreateAppServiceAsync(new CreateAppServiceDTO { Name = "Billing" });
            Assert.Contains(await relay.GetAllAppServicesAsync(), s => s.Id == created.Id && s.Name == "Billing");

            await relay.DeleteAppServiceAsync(created.Id);
            Assert.DoesNotContain(await relay.GetAllAppServicesAsync(), s => s.Id == created.Id);
        }

        [Fact]
        public async Task WhitelistEntriesAreAddedReplacedListedAndDeleted()
        {
            var (relay, _) = await SignedInAsync();
            var company = await relay.CreateCompanyAsync(new CreateCompanyDTO { Name = "Umbrella" });

            // Entries sent without an Id are created; both an IPv4 and an IPv6 address are
            // accepted, and the call answers true.
            Assert.True(await relay.UpdateWhitelistIPAsync(new[]
            {
                new WhiteIPDTO { IP = "192.0.2.1", CompanyId = company.Id },
                new WhiteIPDTO { IP = "2001:db8::1", CompanyId = company.Id }
            }));
            // Sorting by IP keeps the comparison independent of the order the server returns.
            var entries = (await relay.GetCompanyWhitelistIPAsync(company.Id)).OrderBy(e => e.IP).ToList();
            Assert.Equal(new[] { "192.0.2.1", "2001:db8::1" }, entries.Select(e => e.IP));
            // The server gives every entry its own non-empty Id.
            Assert.All(entries, e => Assert.NotEqual(Guid.Empty, e.Id));

            // Sending an entry with its existing Id and a new IP replaces that entry in place, so
            // the company still has two.
            entries[0].IP = "192.0.2.7";
            Assert.True(await relay.UpdateWhitelistIPAsync(new[] { entries[0] }));
            Assert.Contains(await relay.GetWhitelistIPAsync(), e => e.Id == entries[0].Id && e.IP == "192.0.2.7");
            Assert.Equal(2, (await relay.GetCompanyWhitelistIPAsync(company.Id)).Count);

            // Deleting answers true when an entry was removed and false, without throwing, when
            // the Id no longer exists.
            Assert.True(await relay.DeleteFromWhitelistIPAsync(new[] { entries[0].Id }));
            Assert.False(await relay.DeleteFromWhitelistIPAsync(new[] { entries[0].Id }));
            Assert.Equal(entries[1].Id, Assert.Single(await relay.GetCompanyWhitelistIPAsync(company.Id)).Id);
            // An unparsable IP, sent with no company, is rejected with 400.
            Assert.Equal(400, (await Assert.ThrowsAsync<ApiException>(() => relay.UpdateWhitelistIPAsync(new[] { new WhiteIPDTO { IP = "not an ip" } }))).StatusCode);
        }

        [Fact]
        public async Task FailuresThrowApiExceptionWithTheProblemDetails()
        {
            var (relay, _) = await SignedInAsync();
            // Another instance from the same container holds no token of its own.
            var unauthorized = await Assert.ThrowsAsync<ApiException>(() => server.NewRelay().GetUsersAsync());
            // Result mirrors the status code and carries the title the server sent.
            Assert.Equal((401, 401, "Unauthorized"), (unauthorized.StatusCode, unauthorized.Result.Status, unauthorized.Result.Title));

            var notFound = await Assert.ThrowsAsync<ApiException>(() => relay.GetCompanyByIdAsync(Guid.NewGuid()));
            Assert.Equal((404, 404), (notFound.StatusCode, notFound.Result.Status));

            // An empty company name is rejected with 400.
            var badRequest = await Assert.ThrowsAsync<ApiException>(() => relay.CreateCompanyAsync(new CreateCompanyDTO { Name = "" }));
            Assert.Equal((400, 400), (badRequest.StatusCode, badRequest.Result.Status));

            // An unknown route answers 404 with no body: no ProblemDetails to read.
            var noBody = await Assert.ThrowsAsync<ApiException>(() => server.NewRelay(server.AuthServerUrl + "/nowhere").GetAsync());
            Assert.Equal(404, noBody.StatusCode);
            // A failed call still throws ApiException with the status code, and Result is null.
            Assert.Null(noBody.Result);
        }
    }
}
