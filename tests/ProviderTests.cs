/*
 * Builds a registry key under HKEY_LOCAL_MACHINE with two subkeys and two values, and deletes it
 * after each test. The tests then check the provider's folder and file lists, their empty-string
 * end mark, the four detail columns, and how missing keys and values are answered.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using Provider;
using Xunit;

public class ProviderTests : IDisposable
{

    ICRegProvider _Provider = new CRegProvider();
    /// <summary>
    /// A random key name keeps test instances from touching each other's keys.
    /// </summary>
    string _Key = @"SOFTWARE\" + Guid.NewGuid().ToString("N");

    public ProviderTests()
    {
        RegistryKey key = Registry.LocalMachine.CreateSubKey(_Key);
        key.CreateSubKey("Alpha").Close();
        key.CreateSubKey("Beta").Close();
        key.SetValue("Greeting", "hello");
        key.SetValue("Count", 42, RegistryValueKind.DWord);
        key.Close();
    }

    public void Dispose()
    {
        Registry.LocalMachine.DeleteSubKeyTree(_Key);
    }

    [Fact]
    public void FoldersAreTheSubkeysThenTheEndMark()
    {
        string[] folders = _Provider.NSEnumFolderObjects(_Key);
        // The check ignores case and sorts only the two subkeys, so it does not depend on
        // enumeration order, while the end mark must stay last.
        Assert.Equal(new[] { _Key + @"\alpha", _Key + @"\beta", "" }, folders.Take(2).OrderBy(f => f).Concat(folders.Skip(2)), StringComparer.OrdinalIgnoreCase);
    }

    [Fact]
    public void FilesAreTheValuesThenTheEndMark()
    {
        string[] files = _Provider.NSEnumFileObjects(_Key);
        // Ordinal sorting puts Count before Greeting.
        Assert.Equal(new[] { _Key + @"\Count", _Key + @"\Greeting", "" }, files.Take(2).OrderBy(f => f).Concat(files.Skip(2)));
    }

    [Fact]
    public void DetailsGiveTheHeaderAndEachColumnOfAnItem()
    {
        Assert.Equal(new[] { "Name", "Type", "Data", "FullPath" }, Details("", false));
        Assert.Equal(new[] { "Greeting", "String", "hello", _Key + @"\Greeting" }, Details(_Key + @"\Greeting", false));
        // DWord data comes back as decimal text, so 42 gives "42".
        Assert.Equal(new[] { "Count", "DWord", "42", _Key + @"\Count" }, Details(_Key + @"\Count", false));
        // The name is taken as written in the given path ("alpha", not the stored "Alpha"), and a
        // folder has empty Type and Data.
        Assert.Equal(new[] { "alpha", "", "", _Key + @"\alpha" }, Details(_Key + @"\alpha", true));
    }

    [Fact]
    public void AKeyThatDoesNotExistGivesOnlyTheEndMark()
    {
        // A missing key gives no exception, only the end mark.
        Assert.Equal(new[] { "" }, _Provider.NSEnumFolderObjects(_Key + @"\Missing"));
        Assert.Equal(new[] { "" }, _Provider.NSEnumFileObjects(_Key + @"\Missing"));
    }

    [Fact]
    public void AValueThatDoesNotExistGivesError()
    {
        // Column 2 (Data) of a missing value gives the text "Error".
        Assert.Equal("Error", _Provider.NSGetDetailsOf(_Key + @"\Missing", 2, _Key, false));
    }

    string[] Details(string child, bool isFolder)
    {
        // Reads columns 0 to 3 for one item under the test key.
        return Enumerable.Range(0, 4).Select(i => _Provider.NSGetDetailsOf(child, i, _Key, isFolder)).ToArray();
    }
}
