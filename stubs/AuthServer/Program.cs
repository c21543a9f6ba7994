// A stand-in for the auth service, the one server AuthRelayService talks to, which can't be had
// here. It answers every route of ../shared/auth-api.md from memory, for the life of the process,
// and writes password recovery tokens on its console in place of a mail. With no --urls it
// listens on http://localhost:5000, where AuthServerOptions' default points.
using Melbenor.Web.Common.Auth.Authentication;
using Melbenor.Web.Common.Auth.DTO.Users;
using Melbenor.Web.Common.Auth.DTO.WhitelistIP;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

var app = WebApplication.CreateBuilder(args).Build();

var users = new Dictionary<Guid, StoredUser>();
var companies = new Dictionary<Guid, CompanyDTO>();
var appServices = new Dictionary<Guid, AppServiceDTO>();
var whitelist = new Dictionary<Guid, WhiteIPDTO>();
var loginTokens = new HashSet<string>();
var recoveryTokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

// One request at a time, answer written included, so the plain collections above need no locks.
var gate = new SemaphoreSlim(1);
app.Use(async (context, next) =>
{
    await gate.WaitAsync();
    try { await next(context); }
    finally { gate.Release(); }
});

IResult Problem(int status, string title, string detail) => Results.Problem(detail, statusCode: status, title: title);
IResult BadRequest(string detail) => Problem(400, "Bad Request", detail);
IResult NotFound(string what) => Problem(404, "Not Found", $"No {what} with that id.");

StoredUser FindByEmail(string email) =>
    users.Values.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));
IResult WithUser(Guid id, Func<StoredUser, IResult> action) =>
    users.TryGetValue(id, out var user) ? action(user) : NotFound("user");
bool IsUnknownCompany(Guid? id) => id is Guid companyId && !companies.ContainsKey(companyId);
ApplicationUserDTO ToDto(StoredUser user) => new ApplicationUserDTO
{
    Id = user.Id.ToString(),
    Email = user.Email,
    FirstName = user.FirstName,
    Surname = user.Surname,
    Company = user.CompanyId is Guid companyId ? companies.GetValueOrDefault(companyId) : null,
    Claims = user.Claims
};

var api = app.MapGroup("/api");
var secured = api.MapGroup("").AddEndpointFilter((context, next) =>
{
    var header = context.HttpContext.Request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && loginTokens.Contains(header.Substring("Bearer ".Length))
        ? next(context)
        : new ValueTask<object>(Problem(401, "Unauthorized", "A bearer token from POST /auth/login is needed."));
});

api.MapGet("/info", () => Results.Ok(new { service = "auth server stand-in", version = 1 }));
api.MapGet("/v2/info", () => Results.Ok(new { service = "auth server stand-in", version = 2, users = users.Count, companies = companies.Count }));

api.MapPost("/auth/login", (AuthenticationRequest request) =>
{
    var user = FindByEmail(request.Email);
    if (user == null || user.Password != request.Password)
        return Problem(401, "Unauthorized", "Wrong email or password.");
    var token = Guid.NewGuid().ToString("N");
    loginTokens.Add(token);
    return Results.Ok(token);
});

api.MapPost("/users", (CreateApplicationUserDTO request) =>
{
    if (string.IsNullOrEmpty(request.Email) || string.IsNullOrEmpty(request.Password))
        return BadRequest("Email and password are required.");
    if (FindByEmail(request.Email) != null)
        return BadRequest("That email is taken.");
    if (IsUnknownCompany(request.CompanyId))
        return NotFound("company");
    var user = new StoredUser { Id = Guid.NewGuid(), Email = request.Email, Password = request.Password,
        FirstName = request.FirstName, Surname = request.Surname, CompanyId = request.CompanyId };
    users.Add(user.Id, user);
    return Results.Ok(ToDto(user));
});
secured.MapGet("/users", () => Results.Ok(users.Values.Select(ToDto)));
secured.MapGet("/users/email/{email}", (string email) =>
    FindByEmail(email) is StoredUser user ? Results.Ok(ToDto(user)) : Problem(404, "Not Found", "No user with that email."));
secured.MapGet("/users/{id:guid}", (Guid id) => WithUser(id, user => Results.Ok(ToDto(user))));
secured.MapPut("/users/{id:guid}", (Guid id, UpdateApplicationUserDTO request) => WithUser(id, user =>
{
    user.FirstName = request.FirstName;
    user.Surname = request.Surname;
    return Results.Ok(ToDto(user));
}));
secured.MapPut("/users/{id:guid}/admin", (Guid id, UpdateApplicationUserByAdminDTO request) => WithUser(id, user =>
{
    if (string.IsNullOrEmpty(request.Email))
        return BadRequest("Email is required.");
    if (FindByEmail(request.Email) is StoredUser other && other != user)
        return BadRequest("That email is taken.");
    if (IsUnknownCompany(request.CompanyId))
        return NotFound("company");
    user.Email = request.Email;
    user.FirstName = request.FirstName;
    user.Surname = request.Surname;
    user.CompanyId = request.CompanyId;
    return Results.Ok(ToDto(user));
}));
secured.MapDelete("/users/{id:guid}", (Guid id) => users.Remove(id) ? Results.Ok(true) : NotFound("user"));
secured.MapPut("/users/{id:guid}/password", (Guid id, ChangePasswordDTO request) => WithUser(id, user =>
{
    if (user.Password != request.OldPassword || string.IsNullOrEmpty(request.NewPassword))
        return BadRequest("The old password is wrong or the new one is empty.");
    user.Password = request.NewPassword;
    return Results.Ok(ToDto(user));
}));

secured.MapGet("/users/{id:guid}/claims", (Guid id) => WithUser(id, user => Results.Ok(user.Claims)));
secured.MapPost("/users/{id:guid}/claims", (Guid id, List<ClaimDTO> claims) => WithUser(id, user =>
{
    user.Claims.AddRange(claims);
    return Results.Ok(user.Claims);
}));
secured.MapPut("/users/{id:guid}/claims", (Guid id, List<ClaimDTO> claims) => WithUser(id, user =>
{
    user.Claims = claims;
    return Results.Ok(user.Claims);
}));
secured.MapDelete("/users/{id:guid}/claims", (Guid id) => WithUser(id, user =>
{
    user.Claims.Clear();
    return Results.NoContent();
}));
secured.MapDelete("/users/{id:guid}/claims/{claimType}", (Guid id, string claimType) => WithUser(id, user =>
{
    user.Claims.RemoveAll(c => c.Type == claimType);
    return Results.NoContent();
}));
secured.MapDelete("/users/{id:guid}/claims/{claimType}/{claimValue}", (Guid id, string claimType, string claimValue) => WithUser(id, user =>
    user.Claims.RemoveAll(c => c.Type == claimType && c.Value == claimValue) > 0 ? Results.NoContent() : NotFound("claim")));

api.MapPost("/password-recovery/{email}", (string email) =>
{
    if (FindByEmail(email) == null)
        return Problem(404, "Not Found", "No user with that email.");
    var token = Guid.NewGuid().ToString("N");
    recoveryTokens[email] = token;
    Console.WriteLine($"password recovery token for {email}: {token}");
    return Results.NoContent();
});
api.MapPost("/password-recovery", (PerformPasswordRecoveryDto request) =>
{
    if (request.Email == null || !recoveryTokens.TryGetValue(request.Email, out var token) || token != request.Token)
        return BadRequest("Wrong recovery token.");
    if (string.IsNullOrEmpty(request.NewPassword))
        return BadRequest("The new password is empty.");
    recoveryTokens.Remove(request.Email);
    if (FindByEmail(request.Email) is not StoredUser user)
        return Problem(404, "Not Found", "No user with that email.");
    user.Password = request.NewPassword;
    return Results.NoContent();
});

secured.MapGet("/companies/all", () => Results.Ok(companies.Values));
secured.MapGet("/companies", () => Results.Ok(companies.Values.Where(c => !c.IsPrivate)));
secured.MapGet("/companies/private", () => Results.Ok(companies.Values.Where(c => c.IsPrivate)));
secured.MapGet("/companies/search", (string name) =>
    Results.Ok(companies.Values.Where(c => c.Name.Contains(name, StringComparison.OrdinalIgnoreCase))));
secured.MapPost("/companies", (CreateCompanyDTO request) =>
{
    if (string.IsNullOrEmpty(request.Name))
        return BadRequest("A company needs a name.");
    var company = new CompanyDTO { Id = Guid.NewGuid(), Name = request.Name, IsPrivate = request.IsPrivate };
    companies.Add(company.Id, company);
    return Results.Ok(company);
});
secured.MapGet("/companies/{id:guid}", (Guid id) =>
    companies.TryGetValue(id, out var company) ? Results.Ok(company) : NotFound("company"));
secured.MapPut("/companies/{id:guid}", (Guid id, CreateCompanyDTO request) =>
{
    if (!companies.TryGetValue(id, out var company))
        return NotFound("company");
    if (string.IsNullOrEmpty(request.Name))
        return BadRequest("A company needs a name.");
    company.Name = request.Name;
    company.IsPrivate = request.IsPrivate;
    return Results.Ok(new CreateCompanyDTO { Name = company.Name, IsPrivate = company.IsPrivate });
});
secured.MapDelete("/companies/{id:guid}", (Guid id) => companies.Remove(id) ? Results.NoContent() : NotFound("company"));
secured.MapGet("/companies/{id:guid}/users", (Guid id) => companies.ContainsKey(id)
    ? Results.Ok(users.Values.Where(u => u.CompanyId == id).Select(ToDto))
    : NotFound("company"));
secured.MapGet("/companies/{id:guid}/whitelist", (Guid id) => companies.ContainsKey(id)
    ? Results.Ok(whitelist.Values.Where(w => w.CompanyId == id))
    : NotFound("company"));

secured.MapGet("/appservices", () => Results.Ok(appServices.Values));
secured.MapPost("/appservices", (CreateAppServiceDTO request) =>
{
    if (string.IsNullOrEmpty(request.Name))
        return BadRequest("An app service needs a name.");
    var appService = new AppServiceDTO { Id = Guid.NewGuid(), Name = request.Name };
    appServices.Add(appService.Id, appService);
    return Results.Ok(appService);
});
secured.MapDelete("/appservices/{id:guid}", (Guid id) => appServices.Remove(id) ? Results.NoContent() : NotFound("app service"));

secured.MapGet("/whitelist", () => Results.Ok(whitelist.Values));
secured.MapPut("/whitelist", (List<WhiteIPDTO> entries) =>
{
    if (entries.Any(e => !IPAddress.TryParse(e.IP, out _)))
        return BadRequest("An address does not parse as an IP.");
    foreach (var entry in entries)
    {
        if (entry.Id == Guid.Empty)
            entry.Id = Guid.NewGuid();
        whitelist[entry.Id] = entry;
    }
    return Results.Ok(true);
});
secured.MapPost("/whitelist/delete", (List<Guid> ids) => Results.Ok(ids.Count(id => whitelist.Remove(id)) > 0));

app.Run();

class StoredUser
{
    public Guid Id { get; set; }
    public string Email { get; set; }
    public string Password { get; set; }
    public string FirstName { get; set; }
    public string Surname { get; set; }
    public Guid? CompanyId { get; set; }
    public List<ClaimDTO> Claims { get; set; } = new List<ClaimDTO>();
}
