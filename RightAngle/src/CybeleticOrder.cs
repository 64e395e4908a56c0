using System.Collections.Generic;

namespace RightAngle;

    /// <summary>
    /// Cybeletic comparer. This is case insensitive ordinal, and where numbers are sorted as expected rather than b2 < b13 < b3
    /// </summary>
    public class CybeleticOrder : IComparer<string>
  {
  public static CybeleticOrder It => sIt;
  static readonly CybeleticOrder sIt = new ();

  public int Compare(string a, string b)
    {
    int i = 0;
    int j = 0;
    int n = a.Length;
    int m = b.Length;

    while (true)
      {
      // When one string runs out first, it sorts first. If both run out together, they count as
      // equal.
      if (i >= n)
        {
        if (j < m)
          return -1;
        else   //  a < b
          return 0;
        }

      if (j >= m)
        {
        if (i < n)
          return 1;
        else   //  a > b
          return 0;
        }

      char p = char.ToUpper (a[i]); // ordinal case insensitive compare
      char q = char.ToUpper (b[j]);

      bool hypt1A = char.IsAsciiDigit (p);
      bool hypt1B = char.IsAsciiDigit (q);

      // At a position where one string has a digit and the other does not, the digit sorts first.
      if (hypt1A != hypt1B)
        {
        // We're at a transition from digit to character

        if (hypt1A)  //  First string is digit, second is not.
          return -1;

        return 1;
        }


      if (hypt1A) // i.e. hypt1A == hypt1B == true.
        {
        // do full numeric compare (handle simple cases, e.g. "3" != "4321")
        long numA = GetNumber(a, ref i);
        // The numbers are read as long, so "007" equals "7" and the comparison moves on. Runs
        // longer than 18 digits may overflow.
        long numB = GetNumber(b, ref j);

          if (numA != numB)
            {
            if (numA < numB)
              return -1;
            return 1;
            }
        }
      else // Full non-numeric compare
        {
        if (p != q)
          {
          if (p < q)
            return -1;
          return 1;
          }

        i++;
        j++;
        }
      }
    // not reached
    }

  // Internal helper for Compare, above
  // Reads the digits starting at i and advances i past them
  private static long GetNumber(string s, ref int i)
    {
    long result = 0;

    while (i < s.Length)
      {
      // Only ASCII 0–9 are read here, as Compare takes only those for digits.
      int c = s[i] - '0';
      if ((c < 0) || (c > 9))
        break;

      result = result * 10 + c;
      i++;
      }

    return result;
    }
  }
