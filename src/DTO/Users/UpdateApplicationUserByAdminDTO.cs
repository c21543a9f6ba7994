/*
 * Body for UpdateUserByAdminAsync. Unlike UpdateApplicationUserDTO, it also carries the email and
 * the company.
 */
using System;

namespace Melbenor.Web.Common.Auth.DTO.Users
{
    public class UpdateApplicationUserByAdminDTO
    {
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string Surname { get; set; }
        public Guid? CompanyId { get; set; }
    }
}
