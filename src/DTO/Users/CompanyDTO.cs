/*
 * A company as the service returns it: id, name and privacy flag.
 */
using System;

namespace Melbenor.Web.Common.Auth.DTO.Users
{
    public class CompanyDTO
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool IsPrivate { get; set; }
    }
}
