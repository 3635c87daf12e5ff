/*
 * Compiles a gitignore-style pattern once, in the constructor, into an anchored case-insensitive
 * regex, then tests '/'-separated relative paths against it; a pattern without '/' is tested
 * against only the last segment, and Any combines several patterns into one predicate.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace MuLauncher.Core;

/// <summary>
/// Minimal gitignore-style matcher for exclude lists and preserve paths.
/// '*' and '?' stay inside a path segment, '**' crosses segments. A pattern
/// without '/' matches a file name at any depth, like .gitignore does.
/// </summary>
public sealed class Glob
{
    public string Pattern { get; }

    public static readonly IReadOnlyList<string> DefaultExcludes =
    [
        ".DS_Store", "._*", "__MACOSX", "Thumbs.db", "desktop.ini"
    ];

    private readonly Regex _regex;
    private readonly bool _nameOnly;

    public Glob(string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern))
        {
            throw new ArgumentException("Empty pattern.", nameof(pattern));
        }
        Pattern = pattern;
        // This is checked before the slashes are trimmed, so "logs/" is not name-only and matches
        // only the full path "logs".
        _nameOnly = !pattern.Contains('/');
        _regex = new Regex("^" + ToRegex(pattern.Trim('/')) + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// For a name-only pattern, "a/b/._x" is cut to "._x", which "._*" matches; with no '/' the
    /// index is -1 and the whole path is used.
    /// </summary>
    public bool IsMatch(string relativePath)
        => _nameOnly ? _regex.IsMatch(relativePath[(relativePath.LastIndexOf('/') + 1)..]) : _regex.IsMatch(relativePath);

    public static Func<string, bool> Any(IEnumerable<string> patterns)
    {
        var globs = patterns.Select(p => new Glob(p)).ToList();
        // Patterns are compiled eagerly, so a blank one throws here, and an empty list gives a
        // predicate that is always false.
        return path => globs.Any(g => g.IsMatch(path));
    }

    private static string ToRegex(string pattern)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < pattern.Length; i++)
        {
            char c = pattern[i];
            if (c == '*' && i + 1 < pattern.Length && pattern[i + 1] == '*')
            {
                i++;
                // "**/" also matches zero segments .gitignore-style; a trailing "**" swallows the rest
                if (i + 1 < pattern.Length && pattern[i + 1] == '/')
                {
                    i++;
                    sb.Append("(?:.*/)?");
                }
                else
                {
                    sb.Append(".*");
                }
            }
            else if (c == '*')
            {
                sb.Append("[^/]*");
            }
            else if (c == '?')
            {
                sb.Append("[^/]");
            }
            else
            {
                // Escaped so that '.' in ".DS_Store" matches only a literal dot.
                sb.Append(Regex.Escape(c.ToString()));
            }
        }
        return sb.ToString();
    }
}
