using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
namespace Solvelin.Ace.Excel
{
    /// <summary>
    /// File names, and the rules for the expressions that the convertors look for.
    /// </summary>
    public static class Sys
    {
        // A topic or an item: 'quoted text', or a run of letters, digits, '_' and '.'.
        const string Part = @"('[^']*'|[\w.]+)";

        /// <summary> M2K|topic!item, the application name in any case. </summary>
        static readonly Regex M2kDde = new Regex(@"\bM2K\|" + Part + "!" + Part, RegexOptions.IgnoreCase);

        /// <summary> [n]!item, as .xlsx stores a DDE reference to the n-th external reference. </summary>
        static readonly Regex ExternalDde = new Regex(@"\[(\d+)\]!" + Part);

        /// <summary> An RTD call whose server name starts with Trade1. </summary>
        static readonly Regex Trade1Rtd = new Regex(@"\bRTD\s*\(\s*""Trade1", RegexOptions.IgnoreCase);

        /// <summary>
        /// dir\Book.xlsx with postfix -ToAce gives dir\Book-ToAce.xlsx.
        /// </summary>
        public static string GetNewFileName(string file, string postfix)
        {
            return Path.Combine(Path.GetDirectoryName(file),
                Path.GetFileNameWithoutExtension(file) + postfix + Path.GetExtension(file));
        }

        /// <summary>
        /// The formula with each M2K DDE expression replaced by RTD("Ace.Rtd",,"topic","item").
        /// ddeTopics holds the topic of each external reference number that is a DDE link to M2K,
        /// for the [n]!item form; it may be null.
        /// </summary>
        public static string ToAce(string formula, IDictionary<int, string> ddeTopics)
        {
            formula = M2kDde.Replace(formula, m => AceRtd(m.Groups[1].Value, m.Groups[2].Value));
            return ExternalDde.Replace(formula, m =>
            {
                string topic = null;
                if (ddeTopics != null && ddeTopics.TryGetValue(int.Parse(m.Groups[1].Value), out topic))
                    return AceRtd(topic, m.Groups[2].Value);
                return m.Value;
            });
        }

        public static bool IsM2kDde(string formula, IDictionary<int, string> ddeTopics)
        {
            return ToAce(formula, ddeTopics) != formula;
        }

        public static bool IsTrade1Rtd(string formula)
        {
            return Trade1Rtd.IsMatch(formula);
        }

        /// <summary>
        /// True when a DDE link's application is M2K.
        /// </summary>
        public static bool IsM2k(string ddeService)
        {
            return string.Equals(ddeService, "M2K", StringComparison.OrdinalIgnoreCase);
        }

        static string AceRtd(string topic, string item)
        {
            return $"RTD(\"Ace.Rtd\",,\"{topic.Trim('\'')}\",\"{item.Trim('\'')}\")";
        }
    }
}
