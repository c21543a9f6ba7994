/*
 * Email and password that LoginUserAsync posts to the login route.
 */
namespace Melbenor.Web.Common.Auth.Authentication
{
    public class AuthenticationRequest
    {
        public string Email { get; set; }
        public string Password { get; set; }
    }
}
