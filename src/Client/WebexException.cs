/*
 * Exception whose message is the text from a Webex error body. The HTTP failure is kept as the
 * inner exception.
 */
#nullable disable
using System;
using Device.Webex.Client.DTO;

namespace Device.Webex.Client;

public class WebexException : Exception
{
    public WebexException(ErrorDto errorDto, Exception innerException) : base(errorDto.Message, innerException)
    {
    }
}
