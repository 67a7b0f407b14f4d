/*
 * Reads a read-only SQLite library of translations, books, chapter lengths, verses, a word list
 * and per-translation full-text tables, and answers three kinds of request: listing a
 * translation's books, turning typed text into a book, chapter and verse and fetching that
 * passage, and searching verse text. Books builds and caches each translation's book list, and
 * reference parsing, FindBook and Search all work from it. Search corrects each word against the
 * word list, turns a scope into book numbers, then tries looser and looser full-text queries until
 * one finds verses. Every query goes through Query, which binds its arguments as $1, $2 and so on,
 * in order.
 */
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace TalkBible;

public sealed class Bible : IDisposable
{
    public static string DefaultPath => Path.Combine(AppContext.BaseDirectory, "Data", "bible.db");

    readonly SqliteConnection _db;

    /// <summary>Translations present in the library, in the library's order.</summary>
    public List<Translation> Translations { get; } = [];

    /// <summary>
    /// Book lists keyed by translation code, filled by Books on first request; nothing here removes
    /// an entry.
    /// </summary>
    readonly Dictionary<string, List<Book>> _books = [];

    public Bible(string path)
    {
        // Checked first so that a missing file gives a FileNotFoundException that names the path.
        if (!File.Exists(path))
            throw new FileNotFoundException("The Bible text is missing: " + path);
        // Opened read-only, so nothing is written to the library through this connection.
        _db = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
        }.ToString());
        _db.Open();
        // Every column is read as a string, year included, and the translations keep the order of
        // the sort column.
        using var q = Query("select code, title, year, license from translations order by sort");
        while (q.Read())
            Translations.Add(new Translation(q.GetString(0), q.GetString(1), q.GetString(2), q.GetString(3)));
    }

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Arguments bind by position: the first is $1, the second $2. The caller owns the returned
    /// reader and must dispose it.
    /// </summary>
    SqliteDataReader Query(string sql, params object[] args)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        for (int a = 0; a < args.Length; a++)
            cmd.Parameters.AddWithValue("$" + (a + 1), args[a]);
        return cmd.ExecuteReader();
    }

    public Translation FindTranslation(string code) =>
        Translations.FirstOrDefault(t => t.Code == code);

    static readonly HashSet<string> NewTestament = ["Matthew", "Mark", "Luke", "John",
        "Acts", "Romans", "1 Corinthians", "2 Corinthians", "Galatians", "Ephesians",
        "Philippians", "Colossians", "1 Thessalonians", "2 Thessalonians", "1 Timothy",
        "2 Timothy", "Titus", "Philemon", "Hebrews", "James", "1 Peter", "2 Peter",
        "1 John", "2 John", "3 John", "Jude", "Revelation"];

    // The deuterocanonical books: Old Testament in the Catholic translations,
    // Apocrypha in the others.
    static readonly HashSet<string> Deuterocanon = ["Tobit", "Judith", "Wisdom",
        "Sirach", "Baruch", "1 Maccabees", "2 Maccabees", "Additions to Esther",
        "Prayer of Azariah", "Susanna", "Bel and the Dragon"];

    // The books that are Apocrypha in every translation.
    static readonly HashSet<string> Appendix = ["Prayer of Manasseh", "1 Esdras",
        "2 Esdras", "Psalm 151", "Laodiceans"];

    static readonly HashSet<string> Catholic = ["DRC", "CPDV"];

    public static string Name(Testament t) => t switch
    {
        Testament.Old => "Old Testament",
        Testament.New => "New Testament",
        _ => "Apocrypha",
    };

    /// <summary>A book's testament depends on the translation: the deuterocanonical
    /// books are Old Testament in the Catholic translations and Apocrypha in the others.</summary>
    static Testament TestamentOf(string tr, string book)
    {
        // Checks run in this order, and any unlisted name falls through to Old. For example,
        // "Tobit" is Old in "DRC" but Apocrypha in any code outside Catholic.
        if (NewTestament.Contains(book)) return Testament.New;
        if (Appendix.Contains(book)) return Testament.Apocrypha;
        if (Deuterocanon.Contains(book))
            return Catholic.Contains(tr) ? Testament.Old : Testament.Apocrypha;
        return Testament.Old;
    }

    /// <summary>The books of a translation, in canonical order, with the chapter
    /// lengths the reader needs to stop at the last chapter of a book.</summary>
    public List<Book> Books(string tr)
    {
        if (_books.TryGetValue(tr, out var cached)) return cached;
        // Maps a book number to its verse counts per chapter, in chapter order, so index 0 holds
        // chapter 1.
        var verses = new Dictionary<int, List<int>>();
        using (var q = Query("select book, verses from chapters where tr = $1 order by book, chapter", tr))
            while (q.Read())
            {
                if (!verses.TryGetValue(q.GetInt32(0), out var list))
                    verses[q.GetInt32(0)] = list = [];
                list.Add(q.GetInt32(1));
            }
        var books = new List<Book>();
        using (var q = Query("select num, name from books where tr = $1 order by num", tr))
            while (q.Read())
            {
                var name = q.GetString(1);
                // A book with no chapter rows gets an empty array of verse counts.
                books.Add(new Book(q.GetInt32(0), name, TestamentOf(tr, name),
                    verses.TryGetValue(q.GetInt32(0), out var v) ? v.ToArray() : []));
            }
        return _books[tr] = books;
    }

    /// <summary>
    /// Matches the full book name exactly, ignoring case.
    /// </summary>
    public Book FindBook(string tr, string name) =>
        Books(tr).FirstOrDefault(b => b.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    // ---- references ----------------------------------------------------------

    static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["psalm"] = "Psalms", ["ps"] = "Psalms",
        ["song of songs"] = "Song of Solomon", ["songs"] = "Song of Solomon", ["canticles"] = "Song of Solomon",
        ["revelations"] = "Revelation", ["ecclesiasticus"] = "Sirach", ["wisdom of solomon"] = "Wisdom",
        ["jn"] = "John", ["mt"] = "Matthew", ["mk"] = "Mark", ["lk"] = "Luke",
    };

    /// <summary>
    /// Groups: optional 1-3 or i-iii prefix with an optional ordinal suffix, the book name, the
    /// chapter, and an optional verse after ':' or '.'. "1 Pet 3:18" gives "1", "Pet", 3, 18. A
    /// numeral i-iii must end its word, so "Isaiah" keeps its "I".
    /// </summary>
    static readonly Regex RefPattern = new(
        @"^\s*((?:[123]|i{1,3}\b)(?:st|nd|rd)?\s*)?([a-z][a-z .]*?)\.?\s*(\d+)(?:\s*[:.]\s*(\d+))?\s*$",
        RegexOptions.IgnoreCase);

    /// <summary>Parses references like "Psalms 23", "1 Pet 3:18", "Gen1:1" or just "John 3".</summary>
    public (Book Book, int Chapter, int Verse)? ParseReference(string tr, string text)
    {
        // For example, "Gen1:1" gives no prefix, "Gen", chapter 1 and verse 1.
        var m = RefPattern.Match(text);
        if (!m.Success) return null;
        var prefix = m.Groups[1].Value.Trim().ToLowerInvariant();
        // Roman and ordinal prefixes become digits, so "II Kings" and "2nd Kings" both start with
        // "2".
        prefix = prefix is "i" or "1st" ? "1" : prefix is "ii" or "2nd" ? "2" : prefix is "iii" or "3rd" ? "3" : prefix;
        // Runs of spaces collapse to one, so "song  of songs" still finds its alias.
        var name = Regex.Replace(m.Groups[2].Value.Trim(), @"\s+", " ");
        if (Aliases.TryGetValue(name, out var alias)) name = alias;
        // Prefix and name are joined without spaces: "1 Pet" becomes "1pet", which is compared
        // with "1peter" for "1 Peter".
        var want = (prefix + name).Replace(" ", "").ToLowerInvariant();
        // A single character is too short to name a book.
        if (want.Length < 2) return null;
        foreach (var book in Books(tr))
        {
            var have = book.Name.Replace(" ", "").ToLowerInvariant();
            // A book matches on the exact joined name, or on a prefix of at least three
            // characters; the first match in the translation's book order wins.
            if (have != want && !(want.Length >= 3 && have.StartsWith(want, StringComparison.Ordinal))) continue;
            int ch = int.Parse(m.Groups[3].Value);
            // A chapter out of range returns null at once; other books are not tried.
            if (ch < 1 || ch > book.Chapters) return null;
            int vs = m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : 0;
            // A missing verse is 0, and so is a verse past the chapter's count; either way the
            // caller gets the whole chapter.
            return (book, ch, vs <= book.Verses(ch) ? vs : 0);
        }
        return null;
    }

    /// <summary>
    /// Verse 0 returns the whole chapter in verse order; a positive verse returns that one verse,
    /// or an empty list when it is absent.
    /// </summary>
    public List<Verse> Passage(string tr, Book book, int chapter, int verse = 0)
    {
        var list = new List<Verse>();
        using var q = verse > 0
            ? Query("select verse, text from verses where tr = $1 and book = $2 and chapter = $3 and verse = $4", tr, book.Num, chapter, verse)
            : Query("select verse, text from verses where tr = $1 and book = $2 and chapter = $3 order by verse", tr, book.Num, chapter);
        while (q.Read()) list.Add(new Verse(book, chapter, q.GetInt32(0), q.GetString(1)));
        return list;
    }

    // ---- search --------------------------------------------------------------

    static readonly Regex WordPattern = new(@"[\p{L}\p{N}]+(?:'\p{L}+)?");

    /// <summary>The word itself when the library has it; otherwise the nearest library
    /// word with the same first letter, within one or two edits, the more frequent
    /// winning a tie.</summary>
    string Correct(string tr, string word)
    {
        using (var known = Query("select 1 from words where tr = $1 and word = $2", tr, word))
            if (known.Read()) return word;
        // An unknown word shorter than three letters is not corrected; the null tells Search to
        // drop it.
        if (word.Length < 3) return null;
        // Words of three or four letters allow one edit; longer words allow two.
        int maxDist = word.Length <= 4 ? 1 : 2;
        string best = null;
        int bestDist = 99, bestCount = 0;
        var head = word[..1];
        using var q = Query("select word, cnt from words where tr = $1 and word >= $2 and word < $3", tr, head, head + "\uffff");
        while (q.Read())
        {
            var cand = q.GetString(0);
            // A length gap larger than the allowed edits cannot be within range, so Distance is
            // skipped for it.
            if (Math.Abs(cand.Length - word.Length) > maxDist) continue;
            int d = Distance(word, cand);
            int n = q.GetInt32(1);
            // A candidate wins only when it is closer, or equally close and more frequent; on a
            // full tie the earlier one stays. For example, "jesis" allows two edits, and "jesus"
            // at distance 1 beats any candidate at distance 2.
            if (d > maxDist || !(d < bestDist || (d == bestDist && n > bestCount)))
                continue;
            best = cand; bestDist = d; bestCount = n;
        }
        return best;
    }

    /// <summary>
    /// Edit distance with two rolling rows; after each row they swap, so prev holds the last
    /// finished row. For example, "kitten" and "sitting" give 3.
    /// </summary>
    static int Distance(string a, string b)
    {
        var prev = new int[b.Length + 1];
        var cur = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) prev[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            cur[0] = i;
            for (int j = 1; j <= b.Length; j++)
                cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            (prev, cur) = (cur, prev);
        }
        return prev[b.Length];
    }

    /// <summary>Searches for up to twelve distinct words, each corrected when the
    /// library lacks it; trying first the exact phrase, then the verses with every
    /// word, then with any of them.</summary>
    public SearchResult Search(string tr, string text, string scope)
    {
        var words = new List<string>();
        var corrected = new List<(string Wrong, string Right)>();
        // Text is lowercased and split into words, duplicates are removed, and only the first
        // twelve words are kept.
        foreach (var w in WordPattern.Matches(text.ToLowerInvariant()).Cast<Match>().Select(m => m.Value).Distinct().Take(12))
        {
            var fixedWord = Correct(tr, w);
            // A dropped word is recorded as a correction to null.
            if (fixedWord != w) corrected.Add((w, fixedWord));
            if (fixedWord != null) words.Add(fixedWord);
        }
        if (words.Count == 0)
            return new SearchResult { Corrections = corrected };

        var books = Books(tr);
        // An empty scope means every book, and a testament name means that testament's books. Any
        // other scope is a book name; if no book has that name the result is null, and the search
        // is not narrowed.
        int[] only = scope switch
        {
            "" => null,
            "Old Testament" => books.Where(b => b.Testament == Testament.Old).Select(b => b.Num).ToArray(),
            "New Testament" => books.Where(b => b.Testament == Testament.New).Select(b => b.Num).ToArray(),
            "Apocrypha" => books.Where(b => b.Testament == Testament.Apocrypha).Select(b => b.Num).ToArray(),
            _ => FindBook(tr, scope) is { } one ? [one.Num] : null,
        };
        var byNum = books.ToDictionary(b => b.Num);
        // The full-text table name comes from the stored translation code rather than the user's
        // text.
        var table = "fts_" + FindTranslation(tr).Code;
        // Quote marks are stripped and each word is quoted, so the full-text query reads every
        // word as a literal term.
        var terms = words.Select(w => "\"" + w.Replace("\"", "") + "\"").ToList();
        var kinds = new List<(MatchKind, string)>();
        // The phrase and any-word queries are built only for two or more words; a single word gets
        // only the all-words query.
        if (words.Count > 1) kinds.Add((MatchKind.Phrase, "\"" + string.Join(" ", words) + "\""));
        kinds.Add((MatchKind.AllWords, string.Join(" AND ", terms)));
        if (words.Count > 1) kinds.Add((MatchKind.SomeWords, string.Join(" OR ", terms)));
        foreach (var (kind, query) in kinds)
        {
            // DefaultIfEmpty keeps the list non-empty, so an empty scope still gives valid SQL.
            var where = $"{table} match $1" + (only == null ? "" : " and v.book in (" + string.Join(",", only.DefaultIfEmpty(0)) + ")");
            // Phrase and all-word matches come back in reading order;
            // matches of only some of the words, best match first.
            var order = kind == MatchKind.SomeWords ? $"bm25({table}), v.id" : "v.id";
            var found = new List<Verse>();
            using var q = Query($"select v.book, v.chapter, v.verse, v.text from {table} join verses v on v.id = {table}.rowid where {where} order by {order}", query);
            while (q.Read())
                if (byNum.TryGetValue(q.GetInt32(0), out var b))
                    found.Add(new Verse(b, q.GetInt32(1), q.GetInt32(2), q.GetString(3)));
            // The first kind that finds any verse is returned, and looser kinds are not tried.
            if (found.Count > 0)
                return new SearchResult { Kind = kind, Verses = found, WordCount = words.Count, Corrections = corrected };
        }
        // Nothing matched, so Kind and Verses keep their defaults.
        return new SearchResult { WordCount = words.Count, Corrections = corrected };
    }
}
