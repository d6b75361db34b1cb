/// <summary>
/// A SkyDriveItem subtype marking an entry as a folder; adds nothing.
/// </summary>
public class SkyDriveFolder : SkyDriveItem
{

    public SkyDriveFolder() : base()
    {
    }
}
