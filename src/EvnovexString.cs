/*
 * Guesses a string's format from its trimmed text, without parsing it: JSON by its outer brackets,
 * XML by its angle brackets plus a closing tag, and PHP serialize output by its type prefixes.
 */
using System;
using System.Dynamic;
using System.Numerics;

namespace GardeTix
{
    public class EvnovexString
    {
        public static bool is_json(string str)
        {
            string t = str.Trim();
            if (string.IsNullOrEmpty(t)) return false;
            // Only the first and last characters are joined and compared, so "[1,2]" yields "[]"
            // and passes while the inside is never checked.
            string tt = EvnovexPhp.substr(t, 0, 1) + EvnovexPhp.substr(t, -1); ;
            return (tt == @"{}" || tt == @"[]");
        }

        public static bool is_xml(string str)
        {
            string t = str.Trim();
            if (string.IsNullOrEmpty(t)) return false;
            string tt = EvnovexPhp.substr(t, 0, 1) + EvnovexPhp.substr(t, -1);
            // Besides the outer <...>, a "</" or "/>" must appear, so "<a>" alone is rejected but
            // "<a/>" passes.
            return (tt == @"<>" && EvnovexPhp.preg_match("/<\\/|\\/>/", t));
        }

        public static bool is_ser(string str)
        {
            string t = str.Trim();
            if (string.IsNullOrEmpty(t)) return false;
            if (t == @"i:0;" || t == @"N;" || EvnovexPhp.substr(t, 0, 15) == @"O:8:""stdClass"":") return true;
            if (EvnovexPhp.preg_match("/^a:\\d+:\\{.*\\}$/s", t)) return true;
            if (EvnovexPhp.preg_match("/^(i:|s:|d:|i:)\\d+.*;$/s", t)) return true;
            if (EvnovexPhp.preg_match("/^b:\\d+;$/", t)) return true;
            return false;
        }
    }
}
