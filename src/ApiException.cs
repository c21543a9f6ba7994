using System;

namespace Melbenor.Web.Common.AuthClient
{
    /// <summary>
    /// Thrown by AuthRelayService for any answer outside 2xx: the error that the interface's
    /// ProblemDetails exception comments stand for.
    /// </summary>
    public class ApiException : Exception
    {
        public int StatusCode { get; }

        /// <summary>
        /// The error body read as ProblemDetails; null when the body is not one.
        /// </summary>
        public ProblemDetails Result { get; }

        public ApiException(int statusCode, ProblemDetails result)
            : base($"The auth service answered {statusCode}: {result?.Title}")
        {
            StatusCode = statusCode;
            Result = result;
        }
    }
}
