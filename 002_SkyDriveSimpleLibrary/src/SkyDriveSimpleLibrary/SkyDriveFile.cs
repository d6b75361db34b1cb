/*
 * A listed file carries its size in bytes and last modification time.
 */
using System;

public class SkyDriveFile : SkyDriveItem
{

    public long Length;
    public DateTime Modified;

    public SkyDriveFile() : base()
    {
    }
}
