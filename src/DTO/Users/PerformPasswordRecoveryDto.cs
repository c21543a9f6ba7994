/*
 * Email, recovery token and new password sent to finish a password recovery.
 */
namespace Melbenor.Web.Common.Auth.DTO.Users
{
    public class PerformPasswordRecoveryDto
    {
        public string Email { get; set; }
        public string Token { get; set; }
        public string NewPassword { get; set; }
    }
}
