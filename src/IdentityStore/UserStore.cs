/*
 * Keeps an in-memory map from user id to claims identity, filled by AddUser and read by GetUser on
 * each request. The id comes from the identity's "Id" claim, which is the claim ToIdentity writes,
 * so lookups and evictions match insertions. Every dictionary access is locked because one
 * instance serves concurrent requests.
 */
using Melbenor.Web.Common.AuthClient;
using Melbenor.Web.Common.AuthClient.IdentityStore;
using Melbenor.Web.Common.Auth.DTO.Users;
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Security.Principal;
using System.Linq;

namespace Melbenor.Web.Common.AuthClient.IdentityStore
{
    public class UserStore : IUserStore
    {
        private readonly AuthRelayService authService;
        readonly IDictionary<string, ClaimsIdentity> UsersDictionary = new Dictionary<string, ClaimsIdentity>();

        public UserStore( AuthRelayService authService )
        {
            this.authService = authService;
        }

        public ClaimsPrincipal GetUser( IIdentity contextUser )
        {
            // Anonymous or non-claims identities get an empty principal rather than null, so
            // callers never receive null.
            if ( contextUser is not ClaimsIdentity user )
                return new ClaimsPrincipal();

            var id = GetUserId( user );

            lock( UsersDictionary )
            {
                if( !UsersDictionary.ContainsKey( id ) )
                    return new ClaimsPrincipal();

                // Each call wraps the cached identity in a new principal, so the identity object
                // itself is shared between requests.
                return new ClaimsPrincipal( UsersDictionary[ id ] );
            }
        }

        public bool ClearUser( string id )
         {
            lock( UsersDictionary )
            {
                if( !UsersDictionary.ContainsKey( id ) )
                    return false;

                UsersDictionary.Remove( id );
                return true;
            }
        }

        public bool ClearUser(IIdentity user)
        {
            if( user is not ClaimsIdentity claimsIdentity )
                return false;

            return ClearUser( GetUserId( claimsIdentity ) );
        }

        public bool AddUser( ApplicationUserDTO user )
        {
            var identity = user.ToIdentity();

            lock( UsersDictionary )
            {
                // Removing first turns a second add into a replacement, since Add would throw on a
                // duplicate key.
                if( UsersDictionary.ContainsKey( user.Id ) )
                {
                    UsersDictionary.Remove( user.Id );
                }

                UsersDictionary.Add( user.Id, identity );
                return true;
            }
        }

        private static string GetUserId( ClaimsIdentity user )
        {
            var userId = user.Claims.FirstOrDefault(c => c.Type == "Id");
            // An identity with no Id claim resolves to the empty string.
            return userId != null ? userId.Value : "";
        }
    }
}
