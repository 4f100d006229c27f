namespace Caldevel.Update;

/// <summary>A failed update check or download; the message is meant for the user.</summary>
public sealed class UpdateException : Exception
{
    public UpdateException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
