/*
 * Narrows an Xtream category and channel listing down to football and sports channels. Apply keeps
 * a channel when its normalized name holds no excluded term and either its category name holds a
 * football term or the name itself holds a football term or broadcaster. KeepPreferredMarket then
 * drops regional variants outside the accepted markets, and SelectQuality collapses the variants
 * of one channel into one. Every text test runs on Normalize output, so matching ignores case and
 * accents. Categories come back only when a kept channel still points at them.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace BelriNix.Player.Windows.Iptv;

/// <summary>Filtro estrito para futebol/transmissoras esportivas.</summary>
public static class FootballChannelFilter
{
    /// <summary>
    /// Matched with string.Contains on normalized text, not as whole words; only this list
    /// qualifies a category, while channel names may also match FootballBroadcasters.
    /// </summary>
    private static readonly string[] FootballTerms =
    [
        "futebol", "football", "soccer", "premiere", "champions",
        "libertadores", "brasileirao", "copa", "uefa", "fifa", "campeonato",
        "serie a", "serie b", "gol tv"
    ];

    // Emissoras que, por si so, indicam transmissao esportiva/futebol.
    private static readonly string[] FootballBroadcasters =
    [
        "globo", "sbt", "band", "record", "rede tv", "sportv", "premiere", "pfc",
        "espn", "tnt sports", "dazn", "cazetv", "caze tv", "canal goat",
        "ge tv", "nosso futebol", "onefootball", "paramount+", "paramount plus",
        "amazon prime", "prime video", "max sports", "fox sports", "bein sports",
        "sky sports", "eleven sports", "sport tv", "canal 11",
        "rtp", "tvi", "rai sport", "l equipe", "tyc sports", "directv sports"
    ];

    // Exclusao total: categorias e canais que nao sao futebol.
    private static readonly string[] Excluded =
    [
        "adult", "xxx", "filme", "movie", "cinema", "series", "novela", "temporada",
        "episode", "24 horas", "nba", "nfl", "basquete", "basketball",
        "tenis", "tennis", "volei", "volleyball", "formula 1", "formula1", "f1 tv",
        "motogp", "nascar", "ufc", "mma", "boxe", "boxing", "hockey", "beisebol",
        "baseball", "golf", "globonews", "bandnews", "record news", "sbt news"
    ];

    public static (IReadOnlyList<XtreamCategory>, IReadOnlyList<XtreamChannel>) Apply(
        IEnumerable<XtreamCategory> categories,
        IEnumerable<XtreamChannel> channels,
        string quality = "Qualidade máxima")
    {
        var allCategories = categories.ToList();
        // Ids are compared ordinally, so a channel's CategoryId must match exactly, including
        // case.
        var footballCategoryIds = allCategories
            .Where(c => IsFootballCategory(c.CategoryName))
            .Select(c => c.CategoryId)
            .ToHashSet(StringComparer.Ordinal);

        // Exclusion wins over both positive tests, and market filtering runs before quality
        // grouping, so a dropped regional feed is never chosen as a channel's best variant.
        // Example: "SporTV FHD" in a category named "Futebol" passes, while "SporTV Filme" is
        // dropped by the "filme" exclusion.
        var filteredChannels = SelectQuality(
            KeepPreferredMarket(channels
                .Where(c => !IsExcluded(c.Name)
                    && (footballCategoryIds.Contains(c.CategoryId) || IsFootballOrSports(c.Name)))
                .ToList()),
            quality);

        // Only categories still referenced by a kept channel survive, in their original order.
        var usedIds = filteredChannels.Select(c => c.CategoryId).ToHashSet(StringComparer.Ordinal);

        var filteredCategories = allCategories
            .Where(c => usedIds.Contains(c.CategoryId))
            .ToList();

        return (filteredCategories, filteredChannels);
    }

    public static IReadOnlyList<XtreamChannel> SelectQuality(IEnumerable<XtreamChannel> channels, string quality)
    {
        if (quality == "Todas as opções")
        {
            return channels.ToList();
        }

        if (quality == "Qualidade máxima")
        {
            return KeepBestQuality(channels);
        }

        // For any other quality label, "Econômico" and the live TV tab's "HD" aim at HD (200) and
        // everything else aims at FHD (300). Within each channel, a variant with a known quality comes first. Next come
        // variants at or below the target, highest first, then the lowest variant above it.
        // Example: with target 300, scores 405, 305 and 200 pick the 305 variant.
        var target = quality is "Econômico" or "HD" ? 200 : 300;
        // Dividing by 100 and multiplying back drops the +5 frame-rate bonus when comparing with
        // the target, so 305 counts as the 300 tier. Example: with target 200, scores 305 and 200
        // pick the 200 variant because 305's tier lies above the target. Groups keep the order in
        // which each identity first appears.
        return channels
            .GroupBy(c => ChannelIdentity(c.Name), StringComparer.Ordinal)
            .Select(group => group
                .OrderBy(c => QualityScore(c.Name) == 0 ? 1 : 0)
                .ThenBy(c => QualityScore(c.Name) / 100 * 100 > target ? 1 : 0)
                .ThenBy(c => QualityScore(c.Name) / 100 * 100 <= target ? -QualityScore(c.Name) : QualityScore(c.Name))
                .First())
            .ToList();
    }

    /// <summary>
    /// Keeps the highest-scoring variant per identity, the earliest one on a tie, and returns the
    /// winners in input order. Example: "ESPN HD" and "ESPN FHD" both reduce to identity "espn",
    /// and 300 beats 200, so the FHD entry is kept.
    /// </summary>
    public static IReadOnlyList<XtreamChannel> KeepBestQuality(IEnumerable<XtreamChannel> channels)
    {
        return channels
            .Select((channel, index) => new { Channel = channel, Index = index, Key = ChannelIdentity(channel.Name), Score = QualityScore(channel.Name) })
            .GroupBy(item => item.Key, StringComparer.Ordinal)
            .Select(group => group.OrderByDescending(item => item.Score).ThenBy(item => item.Index).First())
            .OrderBy(item => item.Index)
            .Select(item => item.Channel)
            .ToList();
    }

    /// <summary>
    /// Drops each channel whose MarketRank is 0 and keeps the rest in input order; the size of a
    /// non-zero rank does not change which survive.
    /// </summary>
    public static IReadOnlyList<XtreamChannel> KeepPreferredMarket(IEnumerable<XtreamChannel> channels)
    {
        return channels
            .Select((channel, index) => new
            {
                Channel = channel,
                Index = index,
                Key = ChannelIdentityWithoutMarket(channel.Name),
                MarketRank = MarketRank(channel.Name)
            })
            .Where(item => item.MarketRank > 0)
            .OrderBy(item => item.Index)
            .Select(item => item.Channel)
            .ToList();
    }

    /// <summary>
    /// Example: "Globo RJ" gives 200, "Globo SP" and "Globo Minas" give 0, "ESPN SP" gives 200 and
    /// "Premiere" gives 100.
    /// </summary>
    private static int MarketRank(string name)
    {
        var normalized = Normalize(name);
        var market = DetectMarket(normalized);
        if (market == "GO")
        {
            return 300;
        }

        if (market is null)
        {
            return 100;
        }

        return HeadquartersMarket(normalized) == market ? 200 : 0;
    }

    /// <summary>
    /// Returns "RJ" for the first brand group and "SP" for the second, tested in that order, or
    /// null when neither matches.
    /// </summary>
    private static string? HeadquartersMarket(string value)
    {
        if (Regex.IsMatch(value, @"\b(globo|sportv|premiere|pfc|caze\s*tv|canal\s*goat|ge\s*tv)\b"))
        {
            return "RJ";
        }

        if (Regex.IsMatch(value, @"\b(sbt|band|record|espn|tnt\s*sports|dazn|paramount|amazon\s*prime|prime\s*video)\b"))
        {
            return "SP";
        }

        return null;
    }

    /// <summary>
    /// Expects normalized text and returns the first match in a fixed order: GO, RJ, SP, then any
    /// other listed state code or regional brand as OTHER, else null. A name holding both "rj" and
    /// "sp" therefore yields RJ.
    /// </summary>
    private static string? DetectMarket(string value)
    {
        if (Regex.IsMatch(value, @"\b(go|goias|goiania|anapolis|serra\s*dourada)\b"))
        {
            return "GO";
        }

        if (Regex.IsMatch(value, @"\b(rj|rio\s*de\s*janeiro)\b"))
        {
            return "RJ";
        }

        if (Regex.IsMatch(value, @"\b(sp|sao\s*paulo)\b"))
        {
            return "SP";
        }

        if (Regex.Match(value, @"\b(ac|al|ap|am|ba|ce|df|es|ma|mt|ms|mg|pa|pb|pr|pe|pi|rn|rs|ro|rr|sc|se|to)\b").Success)
        {
            return "OTHER";
        }

        var otherMarketBrand = Regex.IsMatch(
            value,
            @"\b(amazonica|boa\s*vista|macapa|manaus|porto\s*velho|rio\s*branco|brasilia|cabugi|natal|minas|nordeste|florianopolis|rbs|porto\s*alegre|rpc|curitiba|palmas|bahia|aratu|cabo\s*branco|centro\s*america|tv\s*clube|gazeta\s*alagoas|gazeta\s*espirito|liberal|mirante|morena|sergipe|verdes\s*mares|eptv|intertv|nsc|rede\s*massa|ceara|pernambuco|piaui|arapuan|campinas|parana|recife|belem|bauru|campos\s*dos\s*goytacazes|fortaleza|guaiba|ribeirao\s*preto|rio\s*preto|santos|vitoria|chapeco|joinville|criciuma|londrina|maringa|foz\s*do\s*iguacu|ponta\s*grossa|uberlandia|uberaba|juiz\s*de\s*fora|palmas)\b");

        return otherMarketBrand ? "OTHER" : null;
    }

    /// <summary>
    /// "full hd" is tested before plain "hd", so "ESPN Full HD 60fps" scores 300 + 5 = 305.
    /// </summary>
    private static int QualityScore(string name)
    {
        var normalized = Normalize(name);
        var score = Regex.IsMatch(normalized, @"\b(4k|2160p?|uhd)\b") ? 400
            : Regex.IsMatch(normalized, @"\b(fhd|full\s*hd|1080[pi]?)\b") ? 300
            : Regex.IsMatch(normalized, @"\b(hd|720[pi]?)\b") ? 200
            : Regex.IsMatch(normalized, @"\b(sd|480[pi]?)\b") ? 100
            : 0;

        if (Regex.IsMatch(normalized, @"\b(50|60)\s*fps\b"))
        {
            score += 5;
        }

        return score;
    }

    private static string ChannelIdentity(string name)
    {
        var normalized = Normalize(name);
        // Normalize leaves superscript digits in place, so they are blanked here.
        normalized = Regex.Replace(normalized, @"[¹²³⁴⁵⁶⁷⁸⁹⁰]+", " ");
        normalized = Regex.Replace(
            normalized,
            @"\b(beta|backup|reserva|alternativ[oa]|opcao|option|link|server|servidor)\s*\d*\b",
            " ");
        var market = DetectMarket(normalized);

        // The four open networks reduce to network plus market, or NATIONAL without one, so "Globo
        // RJ HD" and "Globo RJ Backup FHD" share "globo RJ"; Globoplay and Band Sports fall
        // through to the generic path.
        if (normalized.Contains("globo", StringComparison.Ordinal) && !normalized.Contains("globoplay", StringComparison.Ordinal))
        {
            return $"globo {market ?? "NATIONAL"}";
        }

        if (Regex.IsMatch(normalized, @"\bsbt\b"))
        {
            return $"sbt {market ?? "NATIONAL"}";
        }

        if (Regex.IsMatch(normalized, @"\bband\b") && !Regex.IsMatch(normalized, @"\bband\s*sports\b"))
        {
            return $"band {market ?? "NATIONAL"}";
        }

        if (Regex.IsMatch(normalized, @"\brecord\b"))
        {
            return $"record {market ?? "NATIONAL"}";
        }

        // A leading country prefix is stripped, along with quality and codec tags and a trailing
        // number that follows such a tag. This makes "BR: ESPN 2 FHD" and "ESPN 2 HD" share one
        // identity.
        normalized = Regex.Replace(normalized, @"^\s*(br|brasil|brazil)\s*[:|\-]\s*", "");
        // Example: "premiere hd 1" loses the trailing 1 here and its tag on the next line, leaving
        // "premiere".
        normalized = Regex.Replace(normalized, @"(?<=\b(4k|2160p?|uhd|fhd|full\s*hd|1080[pi]?|hd|720[pi]?|sd|480[pi]?|hevc|h\.?265|fps))\s+\d+$", " ");
        normalized = Regex.Replace(normalized, @"\b(4k|2160p?|uhd|fhd|full\s*hd|1080[pi]?|hd|720[pi]?|sd|480[pi]?|hevc|h\.?265|50\s*fps|60\s*fps)\b", " ");
        normalized = Regex.Replace(normalized, @"[\[\](){}|:_\-]+", " ");
        return Regex.Replace(normalized, @"\s+", " ").Trim();
    }

    private static string ChannelIdentityWithoutMarket(string name)
    {
        var normalized = ChannelIdentity(name);
        normalized = Regex.Replace(
            normalized,
            @"\b(go|goias|goiania|rj|rio\s*de\s*janeiro|sp|sao\s*paulo|ac|al|ap|am|ba|ce|df|es|ma|mt|ms|mg|pa|pb|pr|pe|pi|rn|rs|ro|rr|sc|se|to)\b",
            " ");
        return Regex.Replace(normalized, @"\s+", " ").Trim();
    }

    /// <summary>
    /// Used for channel names: unlike categories, a broadcaster alone is enough, so "SBT HD"
    /// qualifies.
    /// </summary>
    public static bool IsFootballOrSports(string value)
    {
        var n = Normalize(value);
        return !IsExcluded(n)
            && (FootballTerms.Any(n.Contains) || FootballBroadcasters.Any(n.Contains));
    }

    private static bool IsFootballCategory(string value)
    {
        // Categoria isolada só conta se for específica de futebol (evita pegar
        // qualquer categoria que contenha "sport" mas nao seja de futebol).
        var n = Normalize(value);
        return !IsExcluded(n) && FootballTerms.Any(n.Contains);
    }

    private static bool IsExcluded(string value)
    {
        var n = Normalize(value);
        return Excluded.Any(n.Contains);
    }

    /// <summary>
    /// Decomposes to FormD, drops combining marks and lowercases, then recomposes; "São Paulo"
    /// becomes "sao paulo" and null becomes an empty string. Superscript digits have no canonical
    /// decomposition, so they survive.
    /// </summary>
    private static string Normalize(string value)
    {
        var normalized = (value ?? string.Empty).Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        foreach (var character in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(char.ToLowerInvariant(character));
            }
        }

        return builder.ToString().Normalize(NormalizationForm.FormC);
    }
}
