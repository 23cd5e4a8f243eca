/*
 * Exception with 401 status whose message and error list are passed as null.
 */
using System.Net;

namespace WelveLia.Application.Exceptions;

public class NegotiateException : CustomException
{
    public NegotiateException()
        : base(null, null, HttpStatusCode.Unauthorized)
    {
    }
}
