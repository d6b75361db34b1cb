/*
 * Reads a user name and password, plus optional service and nexus URLs, from the arguments. It
 * then prints every library with its address and a line for each item inside it.
 */
using System;

// Lists each SkyDrive library of a user and its content.
class Program
{
    static void Main(string[] args)
    {
        if (args.Length < 2) {
            Console.WriteLine("usage: SkyDriveExample <user name> <password> [service url] [nexus url]");
            return;
        }
        SkyDriveConnection conn = new SkyDriveConnection(args[0], args[1]);
        if (args.Length > 2) conn.ServiceUrl = args[2];
        if (args.Length > 3) conn.NexusUrl = args[3];
        try {
            foreach (SkyDriveFolder library in conn.GetDavFolders()) {
                Console.WriteLine("{0}  ({1})", library.Name, library.WebDAVUrl);
                foreach (SkyDriveItem item in conn.GetDavFolderContent(library)) {
                    // An item that is not a file is printed as a folder, without size or date.
                    SkyDriveFile file = item as SkyDriveFile;
                    if (file == null) Console.WriteLine("  [folder]  {0}", item.Name);
                    else Console.WriteLine("  {0}  {1} bytes  {2}", file.Name, file.Length, file.Modified);
                }
            }
        } catch (PassportException e) {
            // A failed Passport sign-in surfaces here, and Why tells which kind of failure it was.
            Console.WriteLine("{0}: {1}", e.Why, e.Message);
        }
    }
}
