/*
 * One whitelisted address, kept as text and tied to a company by id.
 */
using System;

namespace Melbenor.Web.Common.Auth.DTO.WhitelistIP
{
    public class WhiteIPDTO
    {
        public Guid Id { get; set; }
        public string IP { get; set; }
        public Guid CompanyId { get; set; }
    }
}
