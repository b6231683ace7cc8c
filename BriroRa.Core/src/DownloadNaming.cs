/*
 * Builds the target path of a download below a root folder and cleans every name taken from
 * catalog text with Safe. Movies go into one flat folder, and episodes are nested by show and
 * season, with folder names in the current language.
 */
namespace BriroRa.Core;

public sealed class DownloadSpaceException() : IOException("Not enough free space.");

public static class DownloadNaming
{
    private static readonly char[] Invalid = [.. Path.GetInvalidFileNameChars(), ':', '*', '?', '"', '<', '>', '|'];

    public static string Safe(string name)
    {
        var value = new string(name.Select(c => Invalid.Contains(c) ? ' ' : c).ToArray());
        // Collapses runs of spaces and drops trailing dots, so "a:b.." becomes "a b"; an empty
        // result falls back to "Download".
        value = string.Join(' ', value.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim().TrimEnd('.');
        return value.Length == 0 ? "Download"
            : value.Length <= 120 ? value
            : value[..120].TrimEnd();
    }

    public static string PathFor(string root, CatalogItem item, Episode? episode)
    {
        var extension = "." + Safe((episode?.Extension ?? item.Extension) is { Length: > 0 } e ? e : "mkv").ToLowerInvariant();
        var name = Safe(item.CleanName);
        if (episode is null)
        {
            // The year is appended only when it has four characters and is not already in the
            // name, e.g. "Inception (2010)".
            var year = item.Year.Length == 4 && !name.Contains(item.Year, StringComparison.Ordinal) ? $" ({item.Year})" : "";
            return Path.Combine(root, Localization.T("Filme", "Movies"), name + year + extension);
        }

        var code = $"S{episode.Season:00}E{episode.Number:00}";
        var title = Safe(episode.Title);
        // Gives "Lost - S01E02 - Pilot", but leaves the title out when it repeats the show name or
        // already contains the code.
        var fileName = title.Length > 0 && !title.Equals(name, StringComparison.OrdinalIgnoreCase)
            && !title.Contains(code, StringComparison.OrdinalIgnoreCase)
            ? $"{name} - {code} - {title}"
            : $"{name} - {code}";
        return Path.Combine(root, Localization.T("Serien", "Series"), name, Localization.T("Staffel ", "Season ") + episode.Season.ToString("00"), Safe(fileName) + extension);
    }
}
