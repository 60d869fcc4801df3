namespace NvrViewer.Services;

/// <summary>Error originating from interaction with the NVR (network, SOAP or ISAPI).</summary>
public class NvrException : Exception
{
    /// <summary>
    /// The inner exception is optional, so errors such as a non-success HTTP status can be raised
    /// without an underlying cause.
    /// </summary>
    public NvrException(string message, Exception? inner = null) : base(message, inner) { }
}
