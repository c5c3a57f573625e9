/*
 * Converts pouch data to and from a "version|counts|payload" string, where counts holds one stack
 * size per slot. Encode always writes v3, and Decode also accepts v2, which must list exactly four
 * counts.
 */
using System;
using System.Linq;

namespace SafePouch;

internal static class PouchSave
{
    internal static string Encode(int[] counts, string payload)
    {
        Validate(counts); return "v3|" + string.Join(",", counts) + "|" + payload;
    }
    internal static (int[] Counts, string Payload) Decode(string data)
    {
        var parts = data.Split('|'); if (parts.Length != 3 || (parts[0] != "v2" && parts[0] != "v3")) throw new FormatException("Unknown pouch save format.");
        int[] counts = parts[1].Split(',').Select(int.Parse).ToArray(); if (parts[0] == "v2" && counts.Length != 4) throw new FormatException("Invalid legacy slot count."); Validate(counts); return (counts, parts[2]);
    }
    private static void Validate(int[] counts)
    {
        // Accepts 1–28 counts, each from 0 to 99999; zero marks an empty slot.
        if (counts.Length is < 1 or > 28 || counts.Any(c => c is < 0 or > 99999)) throw new FormatException("Invalid pouch stack counts.");
    }
}
