/*
 * Contract for a cache of signed-in users keyed by id: add a user from a record, look one up as a
 * principal, or evict one.
 */
using Melbenor.Web.Common.Auth.DTO.Users;
using System.Security.Claims;
using System.Security.Principal;

namespace Melbenor.Web.Common.AuthClient.IdentityStore
{
    public interface IUserStore
    {
        ClaimsPrincipal GetUser(IIdentity contextUser);

        bool ClearUser(string id);
        bool ClearUser(IIdentity user);

        bool AddUser(ApplicationUserDTO user);
    }
}
