/*
 * Turns each call on the auth service interface into one HTTP request, and turns the answer into a
 * typed result. Nearly every call has two overloads: the short one passes CancellationToken.None
 * to the long one, which picks the HTTP method, route and body and hands them to SendAsync.
 * SendAsync builds the request on the shared HttpClient, adds the token last given to
 * SetAuthorizationToken, writes and reads camelCase JSON, and turns a status outside 2xx into
 * ApiException. Calls made before SetAuthorizationToken go out with no Authorization header, which
 * is how the example host sends LoginUserAsync before storing its result.
 */
using Melbenor.Web.Common.Auth.Authentication;
using Melbenor.Web.Common.Auth.DTO.Users;
using Melbenor.Web.Common.Auth.DTO.WhitelistIP;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Melbenor.Web.Common.AuthClient
{
    /// <summary>
    /// IAuthRelayService over HTTP: each call goes to AuthServerUrl + its route.
    /// </summary>
    public class AuthRelayService : IAuthRelayService
    {
        // Shared by all instances; the token goes on each request, never on the client.
        private static readonly HttpClient httpClient = new HttpClient();
        /// <summary>
        /// One settings object serves both for writing bodies and for reading answers. Property
        /// names go out in camelCase, so CreateCompanyDTO's IsPrivate is sent as isPrivate. Null
        /// properties are still written, for example "companyId": null.
        /// </summary>
        private static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        /// <summary>
        /// Copied once in the constructor. Each route is appended to it as it stands, with no
        /// separator added. A base ending in /api plus the route /users gives .../api/users, and a
        /// base ending in a slash gives two slashes.
        /// </summary>
        private readonly string authServerUrl;
        /// <summary>
        /// Null until SetAuthorizationToken is called. It belongs to this instance, so every later
        /// call on the instance sends whichever token was set last.
        /// </summary>
        private string token;

        /// <summary>
        /// Only the address is taken from the options and the options object is not kept. Changing
        /// AuthServerUrl after construction therefore does not reach this instance.
        /// </summary>
        public AuthRelayService(AuthServerOptions options)
        {
            authServerUrl = options.AuthServerUrl;
        }

        /// <summary>
        /// Replaces the token outright, with no check on the value. Passing null goes back to
        /// sending requests without an Authorization header.
        /// </summary>
        public void SetAuthorizationToken(string token) => this.token = token;

        /// <summary>
        /// This is not the search overload further down. With no name it goes to /companies/all
        /// through GetCompaniesAsyncAllAsync.
        /// </summary>
        public Task<ICollection<CompanyDTO>> GetAllCompaniesAsync() => GetCompaniesAsyncAllAsync();

        /// <summary>
        /// Short overloads like this one pass CancellationToken.None, so the call ends only when
        /// the server answers or HttpClient's own timeout runs out.
        /// </summary>
        public Task<ICollection<AppServiceDTO>> GetAllAppServicesAsync() => GetAllAppServicesAsync(CancellationToken.None);
        /// <summary>
        /// A 2xx answer with an empty body gives null here, not an empty collection.
        /// </summary>
        public Task<ICollection<AppServiceDTO>> GetAllAppServicesAsync(CancellationToken cancellationToken) =>
            SendAsync<ICollection<AppServiceDTO>>(HttpMethod.Get, "/appservices", null, cancellationToken);

        public Task<AppServiceDTO> CreateAppServiceAsync(CreateAppServiceDTO body) => CreateAppServiceAsync(body, CancellationToken.None);
        /// <summary>
        /// Posts the body as camelCase JSON and reads the created service back from the answer.
        /// </summary>
        public Task<AppServiceDTO> CreateAppServiceAsync(CreateAppServiceDTO body, CancellationToken cancellationToken) =>
            SendAsync<AppServiceDTO>(HttpMethod.Post, "/appservices", body, cancellationToken);

        public Task DeleteAppServiceAsync(Guid id) => DeleteAppServiceAsync(id, CancellationToken.None);
        /// <summary>
        /// The answer is read as object only to fit SendAsync. A body that comes back is parsed and
        /// then dropped, so only a failing status shows, as ApiException.
        /// </summary>
        public Task DeleteAppServiceAsync(Guid id, CancellationToken cancellationToken) =>
            SendAsync<object>(HttpMethod.Delete, $"/appservices/{id}", null, cancellationToken);

        public Task<ICollection<CompanyDTO>> GetCompaniesAsyncAllAsync() => GetCompaniesAsyncAllAsync(CancellationToken.None);
        public Task<ICollection<CompanyDTO>> GetCompaniesAsyncAllAsync(CancellationToken cancellationToken) =>
            SendAsync<ICollection<CompanyDTO>>(HttpMethod.Get, "/companies/all", null, cancellationToken);

        public Task<ICollection<CompanyDTO>> GetCompaniesAsync() => GetCompaniesAsync(CancellationToken.None);
        public Task<ICollection<CompanyDTO>> GetCompaniesAsync(CancellationToken cancellationToken) =>
            SendAsync<ICollection<CompanyDTO>>(HttpMethod.Get, "/companies", null, cancellationToken);

        public Task<CompanyDTO> CreateCompanyAsync(CreateCompanyDTO body) => CreateCompanyAsync(body, CancellationToken.None);
        public Task<CompanyDTO> CreateCompanyAsync(CreateCompanyDTO body, CancellationToken cancellationToken) =>
            SendAsync<CompanyDTO>(HttpMethod.Post, "/companies", body, cancellationToken);

        public Task<ICollection<CompanyDTO>> GetPrivateCompaniesAsync() => GetPrivateCompaniesAsync(CancellationToken.None);
        public Task<ICollection<CompanyDTO>> GetPrivateCompaniesAsync(CancellationToken cancellationToken) =>
            SendAsync<ICollection<CompanyDTO>>(HttpMethod.Get, "/companies/private", null, cancellationToken);

        public Task<ICollection<CompanyDTO>> GetAllCompaniesAsync(string name) => GetAllCompaniesAsync(name, CancellationToken.None);
        /// <summary>
        /// The name is escaped into the query string, so "A&amp;B Ltd" is sent as name=A%26B%20Ltd.
        /// A null name makes Uri.EscapeDataString throw ArgumentNullException from this call
        /// itself, before any request is sent and not through the returned task.
        /// </summary>
        public Task<ICollection<CompanyDTO>> GetAllCompaniesAsync(string name, CancellationToken cancellationToken) =>
            SendAsync<ICollection<CompanyDTO>>(HttpMethod.Get, $"/companies/search?name={Uri.EscapeDataString(name)}", null, cancellationToken);

        public Task<CompanyDTO> GetCompanyByIdAsync(Guid id) => GetCompanyByIdAsync(id, CancellationToken.None);
        /// <summary>
        /// The Guid is written in its default hyphenated form, 36 characters with four hyphens.
        /// </summary>
        public Task<CompanyDTO> GetCompanyByIdAsync(Guid id, CancellationToken cancellationToken) =>
            SendAsync<CompanyDTO>(HttpMethod.Get, $"/companies/{id}", null, cancellationToken);

        public Task<CreateCompanyDTO> UpdateCompanyAsync(Guid id, CreateCompanyDTO body) => UpdateCompanyAsync(id, body, CancellationToken.None);
        /// <summary>
        /// The answer is read as CreateCompanyDTO, the same shape as the body, so the result
        /// carries only the name and privacy flag, not the company's Id.
        /// </summary>
        public Task<CreateCompanyDTO> UpdateCompanyAsync(Guid id, CreateCompanyDTO body, CancellationToken cancellationToken) =>
            SendAsync<CreateCompanyDTO>(HttpMethod.Put, $"/companies/{id}", body, cancellationToken);

        public Task DeleteCompanyAsync(Guid id) => DeleteCompanyAsync(id, CancellationToken.None);
        public Task DeleteCompanyAsync(Guid id, CancellationToken cancellationToken) =>
            SendAsync<object>(HttpMethod.Delete, $"/companies/{id}", null, cancellationToken);

        public Task<ICollection<ApplicationUserDTO>> GetCompanyUsersAsync(Guid id) => GetCompanyUsersAsync(id, CancellationToken.None);
        public Task<ICollection<ApplicationUserDTO>> GetCompanyUsersAsync(Guid id, CancellationToken cancellationToken) =>
            SendAsync<ICollection<ApplicationUserDTO>>(HttpMethod.Get, $"/companies/{id}/users", null, cancellationToken);

        public Task GetAsync() => GetAsync(CancellationToken.None);
        /// <summary>
        /// The bodies of /info, and of /v2/info below, are read and discarded; the returned Task
        /// only tells whether the call succeeded.
        /// </summary>
        public Task GetAsync(CancellationToken cancellationToken) =>
            SendAsync<object>(HttpMethod.Get, "/info", null, cancellationToken);

        public Task Get2Async() => Get2Async(CancellationToken.None);
        public Task Get2Async(CancellationToken cancellationToken) =>
            SendAsync<object>(HttpMethod.Get, "/v2/info", null, cancellationToken);

        public Task<string> LoginUserAsync(AuthenticationRequest body) => LoginUserAsync(body, CancellationToken.None);
        /// <summary>
        /// The answer is parsed as JSON, so the token has to come back as a quoted JSON string;
        /// "3f2a" with its quotes gives 3f2a. An empty 2xx body gives null.
        /// </summary>
        public Task<string> LoginUserAsync(AuthenticationRequest body, CancellationToken cancellationToken) =>
            SendAsync<string>(HttpMethod.Post, "/auth/login", body, cancellationToken);

        public Task<ICollection<ApplicationUserDTO>> GetUsersAsync() => GetUsersAsync(CancellationToken.None);
        public Task<ICollection<ApplicationUserDTO>> GetUsersAsync(CancellationToken cancellationToken) =>
            SendAsync<ICollection<ApplicationUserDTO>>(HttpMethod.Get, "/users", null, cancellationToken);

        public Task<ApplicationUserDTO> CreateUserAsync(CreateApplicationUserDTO body) => CreateUserAsync(body, CancellationToken.None);
        public Task<ApplicationUserDTO> CreateUserAsync(CreateApplicationUserDTO body, CancellationToken cancellationToken) =>
            SendAsync<ApplicationUserDTO>(HttpMethod.Post, "/users", body, cancellationToken);

        public Task<ApplicationUserDTO> GetUserByEmailAsync(string email) => GetUserByEmailAsync(email, CancellationToken.None);
        public Task<ApplicationUserDTO> GetUserByEmailAsync(string email, CancellationToken cancellationToken) =>
            SendAsync<ApplicationUserDTO>(HttpMethod.Get, $"/users/email/{Uri.EscapeDataString(email)}", null, cancellationToken);

        public Task<ApplicationUserDTO> GetUserByIdAsync(Guid id) => GetUserByIdAsync(id, CancellationToken.None);
        public Task<ApplicationUserDTO> GetUserByIdAsync(Guid id, CancellationToken cancellationToken) =>
            SendAsync<ApplicationUserDTO>(HttpMethod.Get, $"/users/{id}", null, cancellationToken);

        public Task<ApplicationUserDTO> UpdateUserAsync(Guid id, UpdateApplicationUserDTO body) => UpdateUserAsync(id, body, CancellationToken.None);
        public Task<ApplicationUserDTO> UpdateUserAsync(Guid id, UpdateApplicationUserDTO body, CancellationToken cancellationToken) =>
            SendAsync<ApplicationUserDTO>(HttpMethod.Put, $"/users/{id}", body, cancellationToken);

        public Task<bool> DeleteUserAsync(Guid id) => DeleteUserAsync(id, CancellationToken.None);
        /// <summary>
        /// Read as bool, so an empty 2xx body gives false through default, the same result as an
        /// explicit false from the server.
        /// </summary>
        public Task<bool> DeleteUserAsync(Guid id, CancellationToken cancellationToken) =>
            SendAsync<bool>(HttpMethod.Delete, $"/users/{id}", null, cancellationToken);

        public Task<ApplicationUserDTO> UpdateUserByAdminAsync(Guid id, UpdateApplicationUserByAdminDTO body) => UpdateUserByAdminAsync(id, body, CancellationToken.None);
        public Task<ApplicationUserDTO> UpdateUserByAdminAsync(Guid id, UpdateApplicationUserByAdminDTO body, CancellationToken cancellationToken) =>
            SendAsync<ApplicationUserDTO>(HttpMethod.Put, $"/users/{id}/admin", body, cancellationToken);

        public Task<ApplicationUserDTO> ChangePasswordAsync(Guid id, ChangePasswordDTO body) => ChangePasswordAsync(id, body, CancellationToken.None);
        /// <summary>
        /// The result is the user read back from the answer, not a success flag.
        /// </summary>
        public Task<ApplicationUserDTO> ChangePasswordAsync(Guid id, ChangePasswordDTO body, CancellationToken cancellationToken) =>
            SendAsync<ApplicationUserDTO>(HttpMethod.Put, $"/users/{id}/password", body, cancellationToken);

        public Task<ICollection<ClaimDTO>> GetClaimsAsync(Guid id) => GetClaimsAsync(id, CancellationToken.None);
        public Task<ICollection<ClaimDTO>> GetClaimsAsync(Guid id, CancellationToken cancellationToken) =>
            SendAsync<ICollection<ClaimDTO>>(HttpMethod.Get, $"/users/{id}/claims", null, cancellationToken);

        public Task<ICollection<ClaimDTO>> AddClaimsAsync(Guid id, IEnumerable<ClaimDTO> body) => AddClaimsAsync(id, body, CancellationToken.None);
        /// <summary>
        /// AddClaimsAsync posts and SetClaimsAsync below puts the same list to the same route; only
        /// the HTTP method tells them apart. Each answer is read as the user's claim list.
        /// </summary>
        public Task<ICollection<ClaimDTO>> AddClaimsAsync(Guid id, IEnumerable<ClaimDTO> body, CancellationToken cancellationToken) =>
            SendAsync<ICollection<ClaimDTO>>(HttpMethod.Post, $"/users/{id}/claims", body, cancellationToken);

        public Task<ICollection<ClaimDTO>> SetClaimsAsync(Guid id, IEnumerable<ClaimDTO> body) => SetClaimsAsync(id, body, CancellationToken.None);
        public Task<ICollection<ClaimDTO>> SetClaimsAsync(Guid id, IEnumerable<ClaimDTO> body, CancellationToken cancellationToken) =>
            SendAsync<ICollection<ClaimDTO>>(HttpMethod.Put, $"/users/{id}/claims", body, cancellationToken);

        /// <summary>
        /// This method and the two below share one route stem. They differ in what follows it:
        /// nothing, the claim type, or the type and then the value.
        /// </summary>
        public Task DeleteAllClaimsAsync(Guid id) => DeleteAllClaimsAsync(id, CancellationToken.None);
        public Task DeleteAllClaimsAsync(Guid id, CancellationToken cancellationToken) =>
            SendAsync<object>(HttpMethod.Delete, $"/users/{id}/claims", null, cancellationToken);

        public Task DeleteClaimsAsync(Guid id, string claimType) => DeleteClaimsAsync(id, claimType, CancellationToken.None);
        public Task DeleteClaimsAsync(Guid id, string claimType, CancellationToken cancellationToken) =>
            SendAsync<object>(HttpMethod.Delete, $"/users/{id}/claims/{Uri.EscapeDataString(claimType)}", null, cancellationToken);

        public Task DeleteClaimAsync(Guid id, string claimType, string claimValue) => DeleteClaimAsync(id, claimType, claimValue, CancellationToken.None);
        /// <summary>
        /// Type and value are escaped separately, so a slash inside either stays within its own
        /// segment; role/x is sent as role%2Fx.
        /// </summary>
        public Task DeleteClaimAsync(Guid id, string claimType, string claimValue, CancellationToken cancellationToken) =>
            SendAsync<object>(HttpMethod.Delete, $"/users/{id}/claims/{Uri.EscapeDataString(claimType)}/{Uri.EscapeDataString(claimValue)}", null, cancellationToken);

        public Task StartPasswordRecoveryAsync(string email, RecoveryRequestDto body) => StartPasswordRecoveryAsync(email, body, CancellationToken.None);
        /// <summary>
        /// The email is in the path, and the body is serialized even when it is empty: an empty
        /// RecoveryRequestDto is sent as {}, while a null body sends no content at all.
        /// </summary>
        public Task StartPasswordRecoveryAsync(string email, RecoveryRequestDto body, CancellationToken cancellationToken) =>
            SendAsync<object>(HttpMethod.Post, $"/password-recovery/{Uri.EscapeDataString(email)}", body, cancellationToken);

        public Task PerformPasswordRecoveryAsync(PerformPasswordRecoveryDto body) => PerformPasswordRecoveryAsync(body, CancellationToken.None);
        public Task PerformPasswordRecoveryAsync(PerformPasswordRecoveryDto body, CancellationToken cancellationToken) =>
            SendAsync<object>(HttpMethod.Post, "/password-recovery", body, cancellationToken);

        public Task<ICollection<WhiteIPDTO>> GetWhitelistIPAsync() => GetWhitelistIPAsync(CancellationToken.None);
        public Task<ICollection<WhiteIPDTO>> GetWhitelistIPAsync(CancellationToken cancellationToken) =>
            SendAsync<ICollection<WhiteIPDTO>>(HttpMethod.Get, "/whitelist", null, cancellationToken);

        public Task<bool> UpdateWhitelistIPAsync(IEnumerable<WhiteIPDTO> body) => UpdateWhitelistIPAsync(body, CancellationToken.None);
        /// <summary>
        /// Returns the server's bool, and an empty 2xx body reads as false.
        /// </summary>
        public Task<bool> UpdateWhitelistIPAsync(IEnumerable<WhiteIPDTO> body, CancellationToken cancellationToken) =>
            SendAsync<bool>(HttpMethod.Put, "/whitelist", body, cancellationToken);

        public Task<bool> DeleteFromWhitelistIPAsync(IEnumerable<Guid> body) => DeleteFromWhitelistIPAsync(body, CancellationToken.None);
        /// <summary>
        /// A POST rather than a DELETE, because the ids travel in the body as a JSON array of Guid
        /// strings instead of in the route.
        /// </summary>
        public Task<bool> DeleteFromWhitelistIPAsync(IEnumerable<Guid> body, CancellationToken cancellationToken) =>
            SendAsync<bool>(HttpMethod.Post, "/whitelist/delete", body, cancellationToken);

        public Task<ICollection<WhiteIPDTO>> GetCompanyWhitelistIPAsync(Guid id) => GetCompanyWhitelistIPAsync(id, CancellationToken.None);
        public Task<ICollection<WhiteIPDTO>> GetCompanyWhitelistIPAsync(Guid id, CancellationToken cancellationToken) =>
            SendAsync<ICollection<WhiteIPDTO>>(HttpMethod.Get, $"/companies/{id}/whitelist", null, cancellationToken);

        /// <summary>
        /// Sends the body as JSON with the instance's token and reads the answer as T (default
        /// when the answer has no body); throws ApiException for any status outside 2xx.
        /// </summary>
        private async Task<T> SendAsync<T>(HttpMethod method, string route, object body, CancellationToken cancellationToken)
        {
            // Built for each call and disposed when the method ends, along with any content; only
            // the static HttpClient outlives the call.
            using var request = new HttpRequestMessage(method, authServerUrl + route);
            // With a null token the header is left off altogether, rather than sent empty.
            if (token != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // GET and DELETE calls here pass null, so they carry neither a body nor a Content-Type
            // header.
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body, jsonSettings), Encoding.UTF8, "application/json");

            // Cancelling the token ends the send with an OperationCanceledException, not
            // ApiException.
            using var response = await httpClient.SendAsync(request, cancellationToken);
            // The text is read before the status is checked, so one read serves both the error
            // path and the success path.
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            // IsSuccessStatusCode covers 200 to 299. Any other status, such as 401 or 404, reaches
            // ApiException as its number.
            if (!response.IsSuccessStatusCode)
                throw new ApiException((int)response.StatusCode, ReadProblemDetails(text));
            // An empty body, as with 204 No Content, gives default: null for reference types and
            // false for bool. A non-empty body that does not parse as T throws Newtonsoft's
            // JsonException, not ApiException.
            return string.IsNullOrEmpty(text) ? default : JsonConvert.DeserializeObject<T>(text, jsonSettings);
        }

        /// <summary>
        /// Parses error bodies leniently, so that a parse failure cannot hide the status code.
        /// </summary>
        private static ProblemDetails ReadProblemDetails(string text)
        {
            try
            {
                return JsonConvert.DeserializeObject<ProblemDetails>(text, jsonSettings);
            }
            catch (JsonException)
            {
                // Text that is not JSON, such as an HTML error page, ends up here, and the
                // ApiException then carries a null Result.
                return null;
            }
        }
    }
}
