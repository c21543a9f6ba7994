namespace Melbenor.Web.Common.AuthClient
{
    public class AuthServerOptions
    {
        /// <summary>
        /// Used when the configure callback passed to AddDorritecIdentity leaves this unset or no
        /// callback is given.
        /// </summary>
        public string AuthServerUrl { get; set; } = "http://localhost:5000/api";
    }
}
