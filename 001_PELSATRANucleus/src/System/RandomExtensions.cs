/*
 * Random helpers that build pronounceable names from alternating consonant and vowel pieces, a
 * date between a fixed start and three months past today, and mixed-case alphanumeric strings.
 */
namespace System;

public static class RandomExtensions
{
    private const string lowerChars = "abcdefghijklmnopqrstuvwxyz";
    private const string numbers = "0123456789";
    private const string upperChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";

    public static string GenerateName(this Random Random, int length)
    {
        string[] consonants = { "b", "c", "d", "f", "g", "h", "j", "k", "l", "m", "l", "n", "p", "q", "r", "s", "sh", "zh", "t", "v", "w", "x" };
        string[] vowels = { "a", "e", "i", "o", "u", "ae", "y" };

        string Name = "";
        Name += consonants[Random.Next(consonants.Length)].ToUpper();
        Name += vowels[Random.Next(vowels.Length)];
        // b counts pieces, not characters, so "sh", "zh" or "ae" can push the name past length.
        // Pieces are added in pairs, so length 5 runs b through 2, 4 and 6 and gives six pieces. A
        // length of 2 or less gives just the first two pieces.
        uint b = 2;
        //b tells how many times a new letter has been added. It's 2 right now because the first two letters are already in the name.

        while (b < length)
        {
            Name += consonants[Random.Next(consonants.Length)];
            b++;
            Name += vowels[Random.Next(vowels.Length)];
            b++;
        }

        return Name;
    }

    public static DateTime RandomDate(this Random Random)
    {
        DateTime start = new DateTime(2022, 1, 1);
        // Next(range) excludes range, so the last possible result is the day before today plus
        // three months.
        int range = (DateTime.Today.AddMonths(3) - start).Days;
        return start.AddDays(Random.Next(range));
    }

    public static string RandomString(this Random Random, int length)
    {
        // Each of the length positions picks independently from the 62 letters and digits.
        return new string(Enumerable.Repeat(lowerChars + upperChars + numbers, length)
            .Select(s => s[Random.Next(s.Length)]).ToArray());
    }
}
