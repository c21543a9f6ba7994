/*
 * Body for CreateUserAsync. CompanyId is nullable, and a null one is still sent as companyId:
 * null.
 */
using System;

namespace Melbenor.Web.Common.Auth.DTO.Users
{
    public class CreateApplicationUserDTO
    {
        public string Email { get; set; }
        public string Password { get; set; }
        public string FirstName { get; set; }
        public string Surname { get; set; }
        public Guid? CompanyId { get; set; }
    }
}
