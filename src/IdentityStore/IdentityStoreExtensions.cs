/*
 * Turns a user record into a claims identity for the user cache, copying fixed profile fields
 * first and then the record's own claims.
 */
using Melbenor.Web.Common.Auth.DTO.Users;
using System.Collections.Generic;
using System.Security.Claims;

namespace Melbenor.Web.Common.AuthClient.IdentityStore
{
    internal static class IdentityStoreExtensions
    {

        public static ClaimsIdentity ToIdentity(this ApplicationUserDTO user)
        {
            // Id and Email are added unconditionally, so a record missing either value makes the
            // Claim constructor throw.
            var identityClaims = new List<Claim>()
            {
                    new Claim("Id", user.Id),
                    new Claim("Email", user.Email)
            };

            if(user.FirstName!=null) identityClaims.Add(new Claim("FirstName", user.FirstName));
            if(user.Surname!=null) identityClaims.Add(new Claim("Surname", user.Surname));
            if(user.Company!=null) identityClaims.Add(new Claim("CompanyId", user.Company.Id.ToString()));

            foreach(var claim in user.Claims)
            {
                identityClaims.Add(new Claim(claim.Type, claim.Value));
            }

            // A non-empty authentication type makes the identity report IsAuthenticated as true.
            return new ClaimsIdentity(identityClaims, "Cookies");
        }

    }
}
