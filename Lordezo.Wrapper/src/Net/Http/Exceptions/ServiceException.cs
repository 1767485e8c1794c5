using System;
using System.Net;

namespace Lordezo.Wrapper.Net.Http.Exceptions
{
    /// <summary>
    /// A Lordezo call answered with a status other than its success codes; the message is the one
    /// the backend sent (null when the error body could not be parsed).
    /// </summary>
    public class ServiceException : Exception
    {
        public HttpStatusCode StatusCode { get; }

        public ServiceException(HttpStatusCode statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }
    }
}
