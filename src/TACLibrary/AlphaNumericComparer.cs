/*
 * Orders strings so that runs of digits compare by numeric value and other runs compare as text,
 * with the caller choosing where null or empty strings go. Each string is cut into alternating
 * runs of digit and non-digit characters, and the runs are compared pair by pair until one pair
 * differs. For example, "file9" and "file10" both start with the run "file", then compare 9 with
 * 10 as numbers, so "file9" sorts first.
 */
using System.Collections.Generic;
using System.Linq;

namespace TACLibrary
{
    public class AlphaNumericComparer : IComparer<string>
    {
        /// <summary>
        /// Returned when only s1 is null or empty; a negative value puts empty strings first, a
        /// positive one puts them last.
        /// </summary>
        private readonly int _emptyX;
        /// <summary>
        /// Returned when only s2 is null or empty, so it usually has the opposite sign of _emptyX.
        /// </summary>
        private readonly int _emptyY;

        public AlphaNumericComparer(int emptyX, int emptyY)
        {
            _emptyX = emptyX;
            _emptyY = emptyY;
        }

        public int Compare(string s1, string s2)
        {
            if (string.IsNullOrEmpty(s1))
            {
                if (string.IsNullOrEmpty(s2))
                    return 0;
                else
                    return _emptyX;
            }
            else
            {
                if (string.IsNullOrEmpty(s2))
                    return _emptyY;

                if (s1 == s2)
                    return 0;

                // If either string has no digits at all, the whole strings are compared with the
                // culture-aware string CompareTo.
                if (!s1.Any(c => char.IsDigit(c)))
                    return s1.CompareTo(s2);

                if (!s2.Any(c => char.IsDigit(c)))
                    return s1.CompareTo(s2);

                int len1 = s1.Length;
                int len2 = s2.Length;

                int count1 = 0;
                int count2 = 0;

                while (count1 < len1 && count2 < len2)
                {
                    char c1 = s1[count1];
                    char c2 = s2[count2];

                    char[] hunk1 = new char[len1];
                    int c1i = 0;

                    char[] hunk2 = new char[len2];
                    int c2i = 0;

                    // Collects one run of characters that are all digits or all non-digits,
                    // matching the kind of the run's first character.
                    do
                    {
                        hunk1[c1i++] = c1;
                        count1++;

                        if (count1 >= len1)
                            break;

                        c1 = s1[count1];
                    } while (char.IsDigit(c1) == char.IsDigit(hunk1[0]));

                    do
                    {
                        hunk2[c2i++] = c2;
                        count2++;

                        if (count2 >= len2)
                            break;

                        c2 = s2[count2];
                    } while (char.IsDigit(c2) == char.IsDigit(hunk2[0]));

                    string s11 = new string(hunk1);
                    string s21 = new string(hunk2);

                    int result;
                    // Eighteen digits always fit in a long, so two digit runs of that length or
                    // less are compared by value; longer runs and mixed kinds fall back to text
                    // comparison.
                    if (c1i <= 18 && c2i <= 18 && char.IsDigit(hunk1[0]) && char.IsDigit(hunk2[0])
                        && long.TryParse(s11, out long v1) && long.TryParse(s21, out long v2))
                        result = v1.CompareTo(v2);
                    else
                        result = s11.CompareTo(s21);

                    if (result != 0)
                        return result;
                }

                // All compared runs were equal, so the shorter string sorts first; for example,
                // "a1" comes before "a1b".
                return len1 - len2;
            }
        }


    }
}
