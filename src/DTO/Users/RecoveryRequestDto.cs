namespace Melbenor.Web.Common.Auth.DTO.Users
{
    /// <summary>
    /// Body of a password recovery start; it carries nothing, the email is in the route.
    /// </summary>
    public class RecoveryRequestDto
    {
    }
}
