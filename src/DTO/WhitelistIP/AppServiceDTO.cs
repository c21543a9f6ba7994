/*
 * An app service as read from, or created on, the auth service.
 */
using System;

namespace Melbenor.Web.Common.Auth.DTO.WhitelistIP
{
    public class AppServiceDTO
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}
