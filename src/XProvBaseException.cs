/*
 * Base exception type deriving from ApplicationException; each of its three constructors passes
 * its arguments unchanged to the base.
 */
using System;
namespace xProvDotNet
{
    public class XProvBaseException : System.ApplicationException
    {

    public XProvBaseException()
        : base()
    {
    }

    public XProvBaseException(System.String message)
        : base(message)
    {
    }

    /// <summary>
    /// Keeps the causing exception reachable through InnerException when rethrowing.
    /// </summary>
    public XProvBaseException(System.String message, System.Exception innerException)
        : base(message, innerException)
    {
    }
 }
}
