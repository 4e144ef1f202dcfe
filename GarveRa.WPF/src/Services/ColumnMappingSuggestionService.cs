using Telrenor.SharePointImport.Models;

namespace GarveRa.WPF.Services;

/// <summary>
/// Suggests Excel header → SharePoint column mappings by name similarity.
/// Heuristic: exact match, normalized match, containment match, then bounded fuzzy match.
/// </summary>
internal static class ColumnMappingSuggestionService
{
    /// <summary>Minimum score (0–1000 scale) for a suggested mapping to be applied.</summary>
    private const int MinimumMatchScore = 380;

    /// <summary>
    /// Builds suggested Excel header → list column mappings for the supplied headers using
    /// <see cref="SharePointImportColumnMapping.GetGraphFieldKey"/> as the target key.
    /// Greedy best-match: each Excel header and each list column are used at most once.
    /// </summary>
    /// <param name="listColumns">SharePoint list columns available to the import.</param>
    /// <param name="excelHeaders">Excel sheet headers still unassigned.</param>
    /// <returns>Suggested mappings keyed by Excel header with values equal to graph field keys.</returns>
    public static Dictionary<string, string> BuildSuggestions(
        IReadOnlyList<ColumnInfo> listColumns,
        IReadOnlyList<string> excelHeaders)
    {
        var suggestions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Empty input on either side returns an empty dictionary, never null.
        if (listColumns.Count == 0 || excelHeaders.Count == 0)
        {
            return suggestions;
        }

        var mappableColumns = listColumns
            .Where(SharePointImportColumnMapping.IsMappableColumn)
            .ToList();

        var candidates = new List<(string Header, string ColumnKey, int Score)>();
        foreach (var header in excelHeaders)
        {
            if (string.IsNullOrWhiteSpace(header))
            {
                continue;
            }

            foreach (var column in mappableColumns)
            {
                var columnKey = SharePointImportColumnMapping.GetGraphFieldKey(column);
                var score = ScoreHeaderAgainstColumn(header, column);
                if (score > 0)
                {
                    // The header is trimmed here, so suggestion keys and duplicate checks use the
                    // trimmed text and "Title " and "Title" count as one header.
                    candidates.Add((header.Trim(), columnKey, score));
                }
            }
        }

        // Best scores first.
        candidates.Sort((a, b) => b.Score.CompareTo(a.Score));

        var assignedHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var assignedColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var candidate in candidates)
        {
            if (candidate.Score < MinimumMatchScore)
            {
                // The list is sorted by score, so the first score under 380 ends the loop; all the
                // rest are lower.
                break;
            }

            // Greedy one-to-one: once a header or column has its best pair it is skipped, so a
            // lower-scoring pair can lose even when it is that column's only good match.
            if (assignedHeaders.Contains(candidate.Header) || assignedColumns.Contains(candidate.ColumnKey))
            {
                continue;
            }

            suggestions[candidate.Header] = candidate.ColumnKey;
            assignedHeaders.Add(candidate.Header);
            assignedColumns.Add(candidate.ColumnKey);
        }

        return suggestions;
    }

    /// <summary>
    /// Scores an Excel header against a single SharePoint column using exact, normalized,
    /// containment and bounded-fuzzy strategies. Returns 0 when no reasonable match exists.
    /// </summary>
    /// <param name="excelHeader">Excel header text.</param>
    /// <param name="column">Candidate list column with name/display name metadata.</param>
    /// <returns>Similarity score in 0..1000 (0 means no match).</returns>
    private static int ScoreHeaderAgainstColumn(string excelHeader, ColumnInfo column)
    {
        var header = excelHeader.Trim();
        if (header.Length == 0)
        {
            return 0;
        }

        // 1. Exact match against internal name or display name.
        if (string.Equals(header, column.Name, StringComparison.OrdinalIgnoreCase))
        {
            // Scores step down by how strong the evidence is: exact name 1000, exact display 960,
            // normalized 920/880, containment 720/680, fuzzy at most 420.
            return 1000;
        }

        if (string.Equals(header, column.DisplayName, StringComparison.OrdinalIgnoreCase))
        {
            return 960;
        }

        var normalizedHeader = NormalizeLabel(header);
        var normalizedName = NormalizeLabel(column.Name);
        var normalizedDisplay = NormalizeLabel(column.DisplayName);

        if (normalizedHeader.Length == 0)
        {
            return 0;
        }

        // 2. Normalized equality (case/whitespace/punctuation insensitive).
        if (normalizedName.Length > 0 && normalizedHeader == normalizedName)
        {
            return 920;
        }

        if (normalizedDisplay.Length > 0 && normalizedHeader == normalizedDisplay)
        {
            return 880;
        }

        // 3. Normalized containment (one side contains the other).
        if (normalizedName.Length > 0
            && (normalizedName.Contains(normalizedHeader, StringComparison.Ordinal)
                || normalizedHeader.Contains(normalizedName, StringComparison.Ordinal)))
        {
            // Containment matches even very short headers; "id" against "paidamount" scores 720
            // and clears the threshold.
            return 720;
        }

        if (normalizedDisplay.Length > 0
            && (normalizedDisplay.Contains(normalizedHeader, StringComparison.Ordinal)
                || normalizedHeader.Contains(normalizedDisplay, StringComparison.Ordinal)))
        {
            return 680;
        }

        // 4. Bounded fuzzy fallback uses a Levenshtein-based distance ratio against the longer
        // of the normalized display name and internal name.
        var target = normalizedDisplay.Length >= normalizedName.Length ? normalizedDisplay : normalizedName;
        // The fuzzy target is the longer normalized label; on equal length the display name wins.
        if (target.Length == 0)
        {
            return 0;
        }

        var distance = LevenshteinDistance(normalizedHeader, target);
        var maxLen = Math.Max(normalizedHeader.Length, target.Length);
        var similarity = 1.0 - (double)distance / maxLen;

        // Only offer fuzzy matches that are clearly close, otherwise leave the column unmapped.
        if (similarity >= 0.82)
        {
            // Fuzzy scores run from 344 (similarity 0.82) to 420, so with a threshold of 380 a
            // fuzzy match is applied only at similarity about 0.905 or higher. Example: "custmer"
            // against "customer" gives distance 1, maxLen 8, similarity 0.875 and score 367, which
            // is then dropped.
            return (int)(420 * similarity);
        }

        return 0;
    }

    /// <summary>
    /// Lowercases the label and removes everything but letters and digits so two
    /// labels like <c>"Site Po"</c> and <c>"sitepo"</c> compare equal.
    /// </summary>
    /// <param name="value">Label (header or column name).</param>
    /// <returns>Normalized lowercase letters/digits only.</returns>
    private static string NormalizeLabel(string value)
    {
        var lowered = value.ToLowerInvariant();
        var builder = new char[lowered.Length];
        var length = 0;
        for (var i = 0; i < lowered.Length; i++)
        {
            var ch = lowered[i];
            // char.IsLetterOrDigit keeps non-Latin letters and digits, so accented or CJK labels
            // still compare; a label made only of punctuation becomes empty.
            if (char.IsLetterOrDigit(ch))
            {
                builder[length++] = ch;
            }
        }

        return new string(builder, 0, length);
    }

    /// <summary>
    /// Classic Levenshtein distance using a full matrix — O(n*m) in lengths, but the strings here
    /// are short (column names + Excel headers).
    /// </summary>
    private static int LevenshteinDistance(string a, string b)
    {
        var n = a.Length;
        var m = b.Length;
        if (n == 0)
        {
            return m;
        }

        if (m == 0)
        {
            return n;
        }

        // The matrix holds (n+1)×(m+1) ints; callers pass short labels, so no row-reduced version
        // is used.
        var matrix = new int[n + 1, m + 1];
        for (var i = 0; i <= n; i++)
        {
            matrix[i, 0] = i;
        }

        for (var j = 0; j <= m; j++)
        {
            matrix[0, j] = j;
        }

        for (var i = 1; i <= n; i++)
        {
            for (var j = 1; j <= m; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                matrix[i, j] = Math.Min(
                    Math.Min(matrix[i - 1, j] + 1, matrix[i, j - 1] + 1),
                    matrix[i - 1, j - 1] + cost);
            }
        }

        return matrix[n, m];
    }
}
