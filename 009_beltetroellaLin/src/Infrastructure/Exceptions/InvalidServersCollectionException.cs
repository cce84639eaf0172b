/*
 * Exception type that carries an optional HTTP status code, which is null unless a caller sets it.
 */
using System;
using System.Net;

namespace beltetro.ellaLin.Infrastructure.Exceptions;

public class InvalidServersCollectionException : Exception
{
    public HttpStatusCode? Code { get; set; } = null;
}
