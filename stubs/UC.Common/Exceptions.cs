// Stand-in for the host's SDK (UC.Common): the exceptions that the host knows.
using System;
using System.Net;

namespace UC.Common.Exceptions;

/// <summary>An error whose message is fit to show the user.</summary>
public class UserFriendlyException : Exception
{
    public UserFriendlyException(string message, Exception innerException = null) : base(message, innerException)
    {
    }
}

/// <summary>A response with a failed status, with its body.</summary>
public class HttpResponseException : Exception
{
    public HttpResponseException(HttpStatusCode statusCode, string content) : base($"{(int)statusCode} {statusCode}: {content}")
    {
        StatusCode = statusCode;
        Content = content;
    }

    public HttpStatusCode StatusCode { get; }
    public string Content { get; }
}

/// <summary>The call can only be made by opening this address in the desktop app.</summary>
public class MakeCallThroughUiException : Exception
{
    public MakeCallThroughUiException(string url) : base(url)
    {
        Url = url;
    }

    public string Url { get; }
}

public class MaximumPeerFetchSizeExceededException : Exception
{
    public MaximumPeerFetchSizeExceededException(int maximum, int size) : base($"At most {maximum} peers can be fetched, {size} asked for")
    {
    }
}
