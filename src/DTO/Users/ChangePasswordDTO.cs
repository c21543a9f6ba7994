/*
 * Old and new password sent by ChangePasswordAsync for one user.
 */
namespace Melbenor.Web.Common.Auth.DTO.Users
{
    public class ChangePasswordDTO
    {
        public string OldPassword { get; set; }
        public string NewPassword { get; set; }
    }
}
