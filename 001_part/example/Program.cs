/*
 * Prints one registry key as a tab-separated table: first a header row, then a row for each
 * subkey, then a row for each value. Each row is built column by column from the provider.
 */
using System;
using Provider;

namespace ProviderExample
{
    // Does the host's part: lists a key of HKEY_LOCAL_MACHINE with its detail columns.
    class Program
    {
        static void Main(string[] args)
        {
            string key = args.Length > 0 ? args[0] : "GENERIC_PROVIDER";
            ICRegProvider provider = new CRegProvider();
            // An empty child name makes the provider return the column titles, so this prints the
            // header row.
            PrintRow(provider, "", key, false);
            foreach (string folder in provider.NSEnumFolderObjects(key))
            {
                // Each list ends with an empty string as its end mark. Stopping there keeps that
                // mark from being printed as a row.
                if (folder == "") break;
                PrintRow(provider, folder, key, true);
            }
            foreach (string file in provider.NSEnumFileObjects(key))
            {
                if (file == "") break;
                PrintRow(provider, file, key, false);
            }
        }
        static void PrintRow(ICRegProvider provider, string child, string parent, bool isFolder)
        {
            string[] columns = new string[4];
            for (int i = 0; i < columns.Length; i++) columns[i] = provider.NSGetDetailsOf(child, i, parent, isFolder);
            Console.WriteLine(string.Join("\t", columns));
        }
    }
}
