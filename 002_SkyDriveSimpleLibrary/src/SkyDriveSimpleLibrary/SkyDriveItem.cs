/// <summary>
/// Base of every listed item: a display name and its WebDAV address.
/// </summary>
public class SkyDriveItem
{

    public string Name;
    public string WebDAVUrl;

    public SkyDriveItem()
    {
    }
}
