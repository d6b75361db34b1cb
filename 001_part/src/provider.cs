/*
 * Exposes HKEY_LOCAL_MACHINE read-only through a COM-visible interface as a tree: subkeys act as
 * folders and values act as files. Each element is named by its key path relative to HKLM. The two
 * enumeration methods return full child paths, and each array ends with an empty string, even when
 * the key is missing or an error occurred. NSGetDetailsOf turns one such path into column text:
 * its name, value kind, data or full path. When the child path is empty, it returns the column
 * headers instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Provider
{
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.Guid("BBA208F1-E43B-4958-97C7-C24EA1A213DE")]
    public interface ICRegProvider
    {
        string[] NSEnumFileObjects(String idElement);
        string[] NSEnumFolderObjects(String idElement);
        string NSGetDetailsOf(string idElementChild, int iColumn, string idElementParent, bool isFolder);
    }
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.Guid("C72110F0-E4B7-42e6-94A8-5B1B2193E9E4")]
    public class CRegProvider : ICRegProvider
    { 
        public CRegProvider()
        { }
        public string[] NSEnumFileObjects(String idElement)
        {
            // "GENERIC_PROVIDER" maps to the empty path, so the root element opens HKLM itself and
            // its children come back without a prefix.
            if (idElement == "GENERIC_PROVIDER") idElement = "";
            List<string> f = new List<string>(); 
            RegistryKey key = null;
            try
            {
                key = Registry.LocalMachine.OpenSubKey(idElement, false);
                if (key != null)
                {
                    string[] items = key.GetValueNames();
                    foreach (string name in items)
                    {
                        if (idElement == "")
                        {
                            f.Add(name);
                        }
                        else
                        {
                            // The parent path is prefixed, so parent "SOFTWARE" and value "X" give
                            // "SOFTWARE\X", the form that NSGetDetailsOf later splits apart.
                            f.Add(idElement + "\\" + name);
                        }
                    }
                    key.Close();
                }
            }
            catch (Exception ex)
            {
                // An exception message becomes an ordinary entry, and the empty terminator still
                // follows it.
                f.Add(ex.Message);
            }
            // This is appended in every case, so a missing key yields just one empty string.
            f.Add("");
            return f.ToArray();
        }
        /// <summary>
        /// Works like NSEnumFileObjects but lists subkey names, which are the folder entries.
        /// </summary>
        public string[] NSEnumFolderObjects(String idElement)
        {
            if (idElement == "GENERIC_PROVIDER") idElement = "";
            List<string> f = new List<string>();
            RegistryKey key = null;
            try
            {
                key = Registry.LocalMachine.OpenSubKey(idElement, false);
                if (key != null)
                {
                    string[] items = key.GetSubKeyNames();
                    foreach (string name in items)
                    {
                        if (idElement == "")
                        {
                            f.Add(name);
                        }
                        else
                        {
                            f.Add(idElement + "\\" + name);
                        }
                    }
                    key.Close();
                }
            }
            catch (Exception ex)
            {
                f.Add(ex.Message);
            }
            f.Add("");
            return f.ToArray();
        }
        public string NSGetDetailsOf(string idElementChild, int iColumn, string idElementParent, bool isFolder)
        {
            string strReturn = "";
            try
            {
                // An empty child asks for column headers; any column outside 0 to 3 returns "".
                if (idElementChild == "")
                {
                    if (iColumn == 0) strReturn = "Name";
                    else if (iColumn == 1) strReturn = "Type";
                    else if (iColumn == 2) strReturn = "Data";
                    else if (iColumn == 3) strReturn = "FullPath";
                }
                else
                {
                    if (iColumn == 0)
                    {
                        // The name is the last segment: "SOFTWARE\Foo\Bar" gives "Bar", and a path
                        // with no backslash is returned whole.
                        string[] aItems = idElementChild.Split('\\');
                        string sItem = aItems[aItems.Length - 1];
                        strReturn = sItem;
                    }
                    else if ((iColumn == 1) && (!isFolder))
                    {
                        string[] aItems = idElementChild.Split('\\');
                        string sItem = aItems[aItems.Length - 1];
                        // The parent key comes from removing "\" plus the name, so
                        // "SOFTWARE\Foo\Bar" gives "SOFTWARE\Foo".
                        string sSubKey = idElementChild.Replace("\\" + sItem, "");
                        RegistryKey key = Registry.LocalMachine.OpenSubKey(sSubKey, false);
                        if (key != null)
                        {
                            // Gives the RegistryValueKind name, such as "String" or "DWord"; for
                            // folders, columns 1 and 2 stay "".
                            strReturn = key.GetValueKind(sItem).ToString();
                            key.Close();
                        }
                        
                    }
                    else if ((iColumn == 2) && (!isFolder))
                    {
                        string[] aItems = idElementChild.Split('\\');
                        string sItem = aItems[aItems.Length - 1];
                        string sSubKey = idElementChild.Replace("\\" + sItem, "");
                        RegistryKey key = Registry.LocalMachine.OpenSubKey(sSubKey, false);
                        if (key != null)
                        {
                            // If the value is absent, GetValue returns null and ToString throws,
                            // which the catch turns into "Error".
                            strReturn = key.GetValue(sItem).ToString();
                            key.Close();
                        }
                    }
                    else if (iColumn == 3)
                    {
                        strReturn = idElementChild;
                    }
                }
            }
            catch
            {
                // Any failure in any column, such as a denied key, becomes the text "Error" rather
                // than an exception for the COM caller.
                strReturn = "Error";
            }
            return strReturn;
        }
    }
}
