namespace EggTracker.Desktop.Core.Discovery;

public static class EndpointUri
{
    /// <summary>
    /// Drops query and fragment and ends the path in "/", so relative paths resolve under it.
    /// </summary>
    public static Uri Normalize(Uri uri)
    {
        string address = uri.GetLeftPart(UriPartial.Path);
        return new Uri(address.EndsWith('/') ? address : address + "/");
    }
}
