/*
 * Name fields sent by UpdateUserAsync; it has no email or company.
 */
namespace Melbenor.Web.Common.Auth.DTO.Users
{
    public class UpdateApplicationUserDTO
    {
        public string FirstName { get; set; }
        public string Surname { get; set; }
    }
}
