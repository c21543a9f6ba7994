/*
 * Shape of an error payload read or written with Newtonsoft.Json: five optional standard members
 * plus a catch-all for any others.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Melbenor.Web.Common.AuthClient
{
    public class ProblemDetails
    {
        /// <summary>
        /// Null members are left out when serializing, and Required.Default lets them be absent
        /// when reading.
        /// </summary>
        [ JsonProperty( "type", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore )]
        public string Type { get; set; }
        
        [ JsonProperty( "title", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore )]
        public string Title { get; set; }
        
        [ JsonProperty( "status", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore )]
        public int? Status { get; set; }
        
        [ JsonProperty( "detail", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore )]
        public string Detail { get; set; }
        
        [ JsonProperty( "instance", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore )]
        public string Instance { get; set; }
        
        /// <summary>
        /// Members not matched by the properties above land here when reading, and they are written
        /// back out as top-level members when serializing.
        /// </summary>
        [ JsonExtensionData ]
        public IDictionary<string, object> AdditionalProperties
        {
            get => _additionalProperties;
            set => _additionalProperties = value;
        }

        private IDictionary<string, object> _additionalProperties = new Dictionary<string, object>();
    }
}
