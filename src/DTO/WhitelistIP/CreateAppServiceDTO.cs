/*
 * Body for CreateAppServiceAsync, carrying only the new service's name.
 */
namespace Melbenor.Web.Common.Auth.DTO.WhitelistIP
{
    public class CreateAppServiceDTO
    {
        public string Name { get; set; }
    }
}
