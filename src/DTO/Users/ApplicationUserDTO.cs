/*
 * A user as the auth service returns it, with company and claims. Claims starts as an empty list,
 * so an answer without claims gives none rather than null.
 */
using System.Collections.Generic;

namespace Melbenor.Web.Common.Auth.DTO.Users
{
    public class ApplicationUserDTO
    {
        public string Id { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string Surname { get; set; }
        public CompanyDTO Company { get; set; }
        public ICollection<ClaimDTO> Claims { get; set; } = new List<ClaimDTO>();
    }
}
