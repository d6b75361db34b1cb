/*
 * Returns text after the first given character, else the whole string; After("Passport1.4 a=b", '
 * ') gives "a=b".
 */
using System;

public static class StringHelpers
{
    public static string After(string src, char c)
    {
        int i = src.IndexOf(c);
        if (i >= 0) return src.Substring(i + 1);
        return src;
    }
}
