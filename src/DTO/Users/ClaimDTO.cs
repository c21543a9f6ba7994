/*
 * One claim as a type and value pair, sent and read as JSON.
 */
namespace Melbenor.Web.Common.Auth.DTO.Users
{
    public class ClaimDTO
    {
        public string Type { get; set; }
        public string Value { get; set; }
    }
}
