/*
 * Turns a country code into phrases a job listing might use to say that country is eligible,
 * alongside helpers that normalize a search mode and a country code. BuildLocationTerms merges
 * fixed worldwide phrases, the user's own country name, names from .NET RegionInfo, a hand-written
 * alias table and region labels from the static code sets at the end. It then returns the phrases
 * longest first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Bratafen.HireRemote.Services
{
    public static class CountryLocationService
    {
        /// <summary>
        /// Splits a space-separated code list into a case-insensitive set, so 'gb' and 'GB' both
        /// match.
        /// </summary>
        private static HashSet<string> Set(string codes)
            => new(codes.Split(' ', StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// After trimming and lowercasing, anything other than 'us' or 'home' becomes 'worldwide',
        /// including null or empty input; for example, ' Home ' gives 'home'.
        /// </summary>
        public static string NormalizeMode(string? mode)
            => (mode ?? "").Trim().ToLowerInvariant() switch
            {
                "us" => "us",
                "home" => "home",
                _ => "worldwide"
            };

        /// <summary>
        /// Returns an uppercase two-letter code, or an empty string otherwise; ' de ' gives 'DE',
        /// while 'DEU' or 'D1' gives ''.
        /// </summary>
        public static string NormalizeCountryCode(string? code)
        {
            var c = (code ?? "").Trim().ToUpperInvariant();
            return c.Length == 2 && c.All(char.IsLetter) ? c : "";
        }

        public static IReadOnlyList<string> BuildLocationTerms(string? code, string? userCountryName)
        {
            var normalized = NormalizeCountryCode(code);
            // The set ignores case, so a phrase added from several sources appears once. An
            // example is EMEA for a code that is in both Europe and the Middle East.
            var terms = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "worldwide", "anywhere in the world", "anywhere worldwide", "work from anywhere",
                "global remote", "globally remote", "all countries"
            };

            if (!string.IsNullOrWhiteSpace(userCountryName)) terms.Add(userCountryName.Trim());
            // Without a valid code, the list is returned without the three-character filter that
            // the final return applies.
            if (string.IsNullOrWhiteSpace(normalized))
                return terms.OrderByDescending(x => x.Length).ToArray();

            try
            {
                // RegionInfo throws for codes the runtime does not recognize. The catch lets the
                // aliases and region labels still be added.
                var region = new RegionInfo(normalized);
                if (!string.IsNullOrWhiteSpace(region.EnglishName)) terms.Add(region.EnglishName);
                if (!string.IsNullOrWhiteSpace(region.DisplayName)) terms.Add(region.DisplayName);
                // This is the ISO three-letter code, such as 'GBR' for GB.
                if (!string.IsNullOrWhiteSpace(region.ThreeLetterISORegionName)) terms.Add(region.ThreeLetterISORegionName);
            }
            catch { }

            foreach (var alias in Aliases(normalized)) terms.Add(alias);

            // Broad regional interpretations.
            if (Europe.Contains(normalized)) { terms.Add("Europe"); terms.Add("EMEA"); }
            // The EU-only phrasings apply to EU members alone, not to Britain, Norway or Switzerland.
            if (EuropeanUnion.Contains(normalized)) { terms.Add("European Union"); terms.Add("EU only"); }
            // Some codes are in more than one set: CY and EG both get the Middle East labels, and
            // MX gets both LATAM and North America.
            if (MiddleEast.Contains(normalized)) { terms.Add("Middle East"); terms.Add("EMEA"); }
            if (Africa.Contains(normalized)) { terms.Add("Africa"); terms.Add("EMEA"); }
            if (AsiaPacific.Contains(normalized)) { terms.Add("APAC"); terms.Add("Asia Pacific"); terms.Add("Asia-Pacific"); }
            if (LatinAmerica.Contains(normalized)) { terms.Add("LATAM"); terms.Add("Latin America"); }
            if (NorthAmerica.Contains(normalized)) { terms.Add("North America"); }

            // Terms under three characters are dropped, so 'UK' goes while 'U.K.' and 'USA' stay.
            // Sorting longest first puts 'United States of America' ahead of 'United States',
            // which it contains.
            return terms.Where(x => x.Length >= 3).OrderByDescending(x => x.Length).ToArray();
        }

        /// <summary>
        /// Supplies common names that RegionInfo may not produce; codes not in this table add
        /// nothing.
        /// </summary>
        private static IEnumerable<string> Aliases(string code) => code switch
        {
            "US" => new[] { "United States", "United States of America", "USA", "U.S.A.", "US only", "United States only" },
            "GB" => new[] { "United Kingdom", "Great Britain", "Britain", "UK", "U.K." },
            "KR" => new[] { "South Korea", "Republic of Korea" },
            "KP" => new[] { "North Korea" },
            "CZ" => new[] { "Czechia", "Czech Republic" },
            "CI" => new[] { "Cote d'Ivoire", "Côte d’Ivoire", "Ivory Coast" },
            "CV" => new[] { "Cabo Verde", "Cape Verde" },
            "BO" => new[] { "Bolivia" },
            "BN" => new[] { "Brunei", "Brunei Darussalam" },
            "LA" => new[] { "Laos", "Lao PDR" },
            "MD" => new[] { "Moldova", "Republic of Moldova" },
            "RU" => new[] { "Russia", "Russian Federation" },
            "SY" => new[] { "Syria", "Syrian Arab Republic" },
            "TZ" => new[] { "Tanzania", "United Republic of Tanzania" },
            "VE" => new[] { "Venezuela" },
            "VN" => new[] { "Vietnam", "Viet Nam" },
            "IR" => new[] { "Iran", "Islamic Republic of Iran" },
            "TW" => new[] { "Taiwan" },
            "AE" => new[] { "United Arab Emirates", "UAE" },
            _ => Array.Empty<string>()
        };

        private static readonly HashSet<string> Europe = Set("AL AD AT BY BE BA BG HR CY CZ DK EE FI FR DE GR HU IS IE IT XK LV LI LT LU MT MD MC ME NL MK NO PL PT RO RU SM RS SK SI ES SE CH UA GB VA");
        private static readonly HashSet<string> EuropeanUnion = Set("AT BE BG HR CY CZ DK EE FI FR DE GR HU IE IT LV LT LU MT NL PL PT RO SK SI ES SE");
        private static readonly HashSet<string> MiddleEast = Set("BH CY EG IR IQ IL JO KW LB OM PS QA SA SY TR AE YE");
        private static readonly HashSet<string> Africa = Set("DZ AO BJ BW BF BI CV CM CF TD KM CD CG CI DJ EG GQ ER SZ ET GA GM GH GN GW KE LS LR LY MG MW ML MR MU MA MZ NA NE NG RW ST SN SC SL SO ZA SS SD TZ TG TN UG ZM ZW");
        private static readonly HashSet<string> AsiaPacific = Set("AF AU BD BT BN KH CN FJ HK IN ID JP KI KP KR LA MO MY MV MH FM MN MM NR NP NZ PK PW PG PH WS SG SB LK TW TH TL TO TV VU VN");
        private static readonly HashSet<string> LatinAmerica = Set("AR BO BR CL CO CR CU DO EC SV GT HT HN MX NI PA PY PE PR UY VE BZ GY SR GF GP MQ CW AW BQ");
        private static readonly HashSet<string> NorthAmerica = Set("US CA MX");
    }
}
