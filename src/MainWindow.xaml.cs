using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Concurrent;
using PrileRo.Services;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using Microsoft.Win32;

namespace PrileRo
{
    /// <summary>
    /// Maps a category name to a label with a flag emoji in front, using substring tests on a
    /// normalised copy of the name.
    /// </summary>
    internal static class CategoryFlags
    {
        private static string Normalize(string value)
        {
            // FormD splits accented letters into a base letter plus combining marks, so dropping
            // the NonSpacingMark characters strips the accents. For example, "Algérie" becomes
            // "ALGERIE", so one test covers both spellings.
            var formD = value.Normalize(System.Text.NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder();
            foreach (var ch in formD)
            {
                var cat = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch);
                if (cat != System.Globalization.UnicodeCategory.NonSpacingMark) sb.Append(char.ToUpperInvariant(ch));
            }
            // Recomposing to FormC keeps any character that has no decomposition in its usual
            // single form.
            return sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
        }
        internal static string Label(string name)
        {
            // Matching runs on an accent-free upper-case copy, but the label is built from the
            // untouched name. A null name throws here; an empty name matches nothing and comes
            // back empty.
            var n = Normalize(name);
            string flag = "";
            // The first match wins, because every later test is skipped once flag is set. Order
            // therefore matters. "UNITED ARAB EMIRATES" reaches EMIRATES before ARAB, and
            // "UKRAINE" reaches UKRAINE before the bare "UK" at the end.
            if (string.IsNullOrEmpty(flag) && n.Contains("UNITED KINGDOM")) flag="🇬🇧";
            // Both "SPORTS DAILY" and "SPORT DAILY" are listed, since neither string contains the
            // other.
            if (string.IsNullOrEmpty(flag) && n.Contains("SPORTS DAILY")) flag="🌍";
            if (string.IsNullOrEmpty(flag) && n.Contains("MEDIA GROUPE")) flag="🇶🇦";
            if (string.IsNullOrEmpty(flag) && n.Contains("SPORT DAILY")) flag="🌍";
            if (string.IsNullOrEmpty(flag) && n.Contains("SPORTS MENA")) flag="🇶🇦";
            if (string.IsNullOrEmpty(flag) && n.Contains("DEUTSCHLAND")) flag="🇩🇪";
            if (string.IsNullOrEmpty(flag) && n.Contains("AFGHANISTAN")) flag="🇦🇫";
            if (string.IsNullOrEmpty(flag) && n.Contains("EUROSPORT")) flag="🇫🇷";
            if (string.IsNullOrEmpty(flag) && n.Contains("PALESTINE")) flag="🇵🇸";
            if (string.IsNullOrEmpty(flag) && n.Contains("KURDISTAN")) flag="🌍";
            if (string.IsNullOrEmpty(flag) && n.Contains("EMIRATES")) flag="🇦🇪";
            if (string.IsNullOrEmpty(flag) && n.Contains("PORTUGAL")) flag="🇵🇹";
            if (string.IsNullOrEmpty(flag) && n.Contains("PAKISTAN")) flag="🇵🇰";
            if (string.IsNullOrEmpty(flag) && n.Contains("CAMEROON")) flag="🇨🇲";
            if (string.IsNullOrEmpty(flag) && n.Contains("MOROCCO")) flag="🇲🇦";
            if (string.IsNullOrEmpty(flag) && n.Contains("TUNISIA")) flag="🇹🇳";
            // French spellings sit next to English ones so that category names in either language
            // get the same flag.
            if (string.IsNullOrEmpty(flag) && n.Contains("TUNISIE")) flag="🇹🇳";
            if (string.IsNullOrEmpty(flag) && n.Contains("ALGERIA")) flag="🇩🇿";
            if (string.IsNullOrEmpty(flag) && n.Contains("ALGERIE")) flag="🇩🇿";
            if (string.IsNullOrEmpty(flag) && n.Contains("LEBANON")) flag="🇱🇧";
            if (string.IsNullOrEmpty(flag) && n.Contains("GERMANY")) flag="🇩🇪";
            if (string.IsNullOrEmpty(flag) && n.Contains("UKRAINE")) flag="🇺🇦";
            if (string.IsNullOrEmpty(flag) && n.Contains("AUSTRIA")) flag="🇦🇹";
            if (string.IsNullOrEmpty(flag) && n.Contains("ROMANIA")) flag="🇷🇴";
            if (string.IsNullOrEmpty(flag) && n.Contains("BELGIUM")) flag="🇧🇪";
            if (string.IsNullOrEmpty(flag) && n.Contains("SENEGAL")) flag="🇸🇳";
            if (string.IsNullOrEmpty(flag) && n.Contains("SUISSE")) flag="🇨🇭";
            if (string.IsNullOrEmpty(flag) && n.Contains("FRANCE")) flag="🇫🇷";
            if (string.IsNullOrEmpty(flag) && n.Contains("DISNEY")) flag="🇫🇷";
            if (string.IsNullOrEmpty(flag) && n.Contains("ROTANA")) flag="🇸🇦";
            if (string.IsNullOrEmpty(flag) && n.Contains("KUWAIT")) flag="🇰🇼";
            if (string.IsNullOrEmpty(flag) && n.Contains("JORDAN")) flag="🇯🇴";
            if (string.IsNullOrEmpty(flag) && n.Contains("CANADA")) flag="🇨🇦";
            if (string.IsNullOrEmpty(flag) && n.Contains("ITALIA")) flag="🇮🇹";
            if (string.IsNullOrEmpty(flag) && n.Contains("POLAND")) flag="🇵🇱";
            if (string.IsNullOrEmpty(flag) && n.Contains("RUSSIA")) flag="🇷🇺";
            if (string.IsNullOrEmpty(flag) && n.Contains("GREECE")) flag="🇬🇷";
            if (string.IsNullOrEmpty(flag) && n.Contains("COTE D")) flag="🇨🇮";
            if (string.IsNullOrEmpty(flag) && n.Contains("AFRICA")) flag="🌍";
            if (string.IsNullOrEmpty(flag) && n.Contains("MAROC")) flag="🇲🇦";
            if (string.IsNullOrEmpty(flag) && n.Contains("SWISS")) flag="🇨🇭";
            if (string.IsNullOrEmpty(flag) && n.Contains("CANAL")) flag="🇫🇷";
            if (string.IsNullOrEmpty(flag) && n.Contains("ISLAM")) flag="🇸🇦";
            if (string.IsNullOrEmpty(flag) && n.Contains("DUBAI")) flag="🇦🇪";
            if (string.IsNullOrEmpty(flag) && n.Contains("YEMEN")) flag="🇾🇪";
            if (string.IsNullOrEmpty(flag) && n.Contains("QATAR")) flag="🇶🇦";
            if (string.IsNullOrEmpty(flag) && n.Contains("SYRIA")) flag="🇸🇾";
            if (string.IsNullOrEmpty(flag) && n.Contains("EGYPT")) flag="🇪🇬";
            if (string.IsNullOrEmpty(flag) && n.Contains("SPAIN")) flag="🇪🇸";
            if (string.IsNullOrEmpty(flag) && n.Contains("INDIA")) flag="🇮🇳";
            if (string.IsNullOrEmpty(flag) && n.Contains("SUDAN")) flag="🇸🇩";
            if (string.IsNullOrEmpty(flag) && n.Contains("LIBYA")) flag="🇱🇾";
            if (string.IsNullOrEmpty(flag) && n.Contains("DAZN")) flag="🇫🇷";
            if (string.IsNullOrEmpty(flag) && n.Contains("ARAB")) flag="🇸🇦";
            if (string.IsNullOrEmpty(flag) && n.Contains("OMAN")) flag="🇴🇲";
            if (string.IsNullOrEmpty(flag) && n.Contains("IRAQ")) flag="🇮🇶";
            if (string.IsNullOrEmpty(flag) && n.Contains("IRAN")) flag="🇮🇷";
            if (string.IsNullOrEmpty(flag) && n.Contains("MALI")) flag="🇲🇱";
            if (string.IsNullOrEmpty(flag) && n.Contains("RMC")) flag="🇫🇷";
            if (string.IsNullOrEmpty(flag) && n.Contains("NBA")) flag="🇫🇷";
            if (string.IsNullOrEmpty(flag) && n.Contains("MBC")) flag="🇸🇦";
            // The short codes come last, so that they only apply when no longer country name has
            // already matched.
            if (string.IsNullOrEmpty(flag) && n.Contains("USA")) flag="🇺🇸";
            if (string.IsNullOrEmpty(flag) && n.Contains("UK")) flag="🇬🇧";
            // Names with no match are returned unchanged. Otherwise the flag is put in front with
            // two spaces between it and the name.
            return string.IsNullOrEmpty(flag) ? name : flag + "  " + name;
        }
    }
}
