/*
 * An InvalidOperationException that also carries a read-only HttpStatusCode given at construction.
 */
using System.Net;
namespace Talrerel.Launcher.Core;

public sealed class OperationsApiException : InvalidOperationException
{
    public OperationsApiException(HttpStatusCode statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public HttpStatusCode StatusCode { get; }
}
