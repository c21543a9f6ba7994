/*
 * Name and privacy flag sent by the company create and update calls.
 */
namespace Melbenor.Web.Common.Auth.DTO.Users
{
    public class CreateCompanyDTO
    {
        public string Name { get; set; }
        public bool IsPrivate { get; set; }
    }
}
