/*
 * Checks the reference parser and the search of Bible, both directly and through a window's search
 * box. A shared Bible over the shipped file serves the tests that only read. Tests that need more
 * rows get a temporary copy with SQL run on it from Adding, so the shipped file never changes. The
 * expectations lean on that file's contents: Naomi in Ruth, singleness only in the WEB Wisdom, and
 * Ruth with only chapter 1.
 */
using Microsoft.Data.Sqlite;
using static TalkBible.Harness;

namespace TalkBible;

/// <summary>Searching and going to a typed place, and the rules of Bible they rest on.</summary>
public class SearchTests
{
    /// <summary>
    /// One instance serves the whole class; the tests only read from it.
    /// </summary>
    static readonly Bible Bible = new(Bible.DefaultPath);

    [Fact]
    public void SearchFindsWordsReportsCorrectionsAndAsksForWords() => WithForm(form =>
    {
        // An empty query runs no search and only asks for words.
        Search(form, "");
        Assert.Equal("Type some words to search for.", Status(form));

        // The misspelt word is replaced, and the status names both spellings and the scope.
        Search(form, "the lihgt", "Old Testament");
        Assert.Equal("3 verses found for \"the lihgt\" in the Old Testament, King James Version. " +
            "These have your words together, in that order. " +
            "\"lihgt\" is not in this translation, so I searched for \"light\" instead.", Status(form));
        // A list box's Text is its selected item, so this checks that the first hit is selected
        // and shows its reference, a colon and the verse.
        Assert.Equal("Genesis 1:4: And God saw the light, that it was good: and God divided the light from the darkness.", Named<ListBox>(form, "Results, 3 verses found for the lihgt").Text);
    });

    [Fact]
    public void ATypedPlaceGoesToThePassage() => WithForm(form =>
    {
        Search(form, "Ruth 1:16");
        Assert.Equal("Ruth 1:16, King James Version - TalkBible", form.Text);
        // The space between book and chapter is optional.
        Search(form, "Gen1:1");
        Assert.Equal("Genesis 1:1, King James Version - TalkBible", form.Text);
        Search(form, "1 John 1");
        Assert.Equal("1 John 1, King James Version - TalkBible", form.Text);
    });

    [Fact]
    public void OpeningAResultShowsItInTheTranslationSearched() => WithForm(form =>
    {
        Choose(form, "Translation", "World English Bible (WEB)");
        Search(form, "singleness");
        Choose(form, "Translation", "King James Version (KJV)");
        // Enter opens the selected result, and the title shows it keeps WEB although KJV is now
        // chosen.
        form.ActiveControl = Named<ListBox>(form, "Results, 1 verse found for singleness");
        Press(form, Keys.Enter);
        Assert.Equal("Wisdom 1:1, World English Bible - TalkBible", form.Text);
    });

    [Fact]
    public void ReferencesTakeAliasesNumeralsAndOrdinalsAndRejectWhatIsOutOfRange()
    {
        // Full titles, Roman numerals, a dot before the verse and ordinals with short names are
        // all accepted.
        Assert.Equal(("Wisdom", 1, 2), Place("WEB", "Wisdom of Solomon 1:2"));
        Assert.Equal(("3 John", 1, 2), Place("KJV", "III John 1.2"));
        Assert.Equal(("1 John", 1, 0), Place("KJV", "1st Jo 1"));
        // A verse past the chapter's end gives verse 0, the whole chapter, as no verse does.
        Assert.Equal(("Ruth", 1, 0), Place("KJV", "Ruth 1:99"));
        // Ruth 2 and KJV Wisdom are not in the file and "Ru" is not taken, so each gives null.
        Assert.Null(Bible.ParseReference("KJV", "Ruth 2"));
        Assert.Null(Bible.ParseReference("KJV", "Ru 1"));
        Assert.Null(Bible.ParseReference("KJV", "Wisdom 1"));
        // A books row and a chapters row added to a copy make Isaiah 1:18 parse there.
        using var withIsaiah = Adding("insert into books values ('KJV', 23, 'Isaiah'); insert into chapters values ('KJV', 23, 1, 31);");
        Assert.Equal(("Isaiah", 1, 18), Place("KJV", "Isaiah 1:18", withIsaiah));
    }

    static (string, int, int)? Place(string tr, string text, Bible bible = null) =>
        (bible ?? Bible).ParseReference(tr, text) is { } p ? (p.Book.Name, p.Chapter, p.Verse) : null;

    [Fact]
    public void SpellingIsCorrectedWithinTheDistanceLimitsAndTiesGoToTheCommonerWord()
    {
        // Two words are close enough to be corrected and two are too far from any word, so they
        // stay null, and only two words count.
        var r = Bible.Search("KJV", "lihgt lxgt eath xq", "");
        Assert.Equal([("lihgt", "light"), ("lxgt", null), ("eath", "earth"), ("xq", null)], r.Corrections);
        Assert.Equal(2, r.WordCount);
        Assert.Empty(Bible.Search("KJV", "xq", "").Verses);
    }

    [Fact]
    public void SearchTriesThePhraseThenAllWordsThenSomeWithinTheScope()
    {
        // The phrase tier takes "the beginning"; "beginning word" is not a phrase but both words
        // are in 1 John 1:1; "heaven naomi" in Ruth matches only some words.
        var phrase = Bible.Search("KJV", "the beginning", "");
        Assert.Equal((MatchKind.Phrase, "Genesis 1:1"), (phrase.Kind, phrase.Verses[0].Reference));
        var all = Bible.Search("KJV", "beginning word", "");
        Assert.Equal((MatchKind.AllWords, "1 John 1:1"), (all.Kind, Assert.Single(all.Verses).Reference));
        var some = Bible.Search("KJV", "heaven naomi", "Ruth");
        Assert.Equal(MatchKind.SomeWords, some.Kind);
        Assert.All(some.Verses, v => Assert.Equal("Ruth", v.Book.Name));
        Assert.All(Bible.Search("KJV", "light", "New Testament").Verses, v => Assert.Equal(Testament.New, v.Book.Testament));
        // KJV has no Apocrypha books here, so that scope gives no match at all.
        Assert.Equal(MatchKind.None, Bible.Search("KJV", "light", "Apocrypha").Kind);
    }

    [Fact]
    public void TheDeuterocanonIsOldTestamentOnlyInTheCatholicTranslations()
    {
        // In DRC, 1 John stays New, Wisdom becomes Old and Prayer of Manasseh stays Apocrypha.
        using var bible = Adding("insert into translations values ('DRC', 'Douay-Rheims', '1899', 'Public domain', 3);" +
            "insert into books values ('DRC', 67, 'Wisdom'), ('DRC', 68, 'Prayer of Manasseh'), ('DRC', 62, '1 John');");
        // The order follows the book numbers 62, 67 and 68, not the insert order.
        Assert.Equal([Testament.New, Testament.Old, Testament.Apocrypha], bible.Books("DRC").Select(b => b.Testament));
        // Wisdom in WEB stays Apocrypha, so a book's testament depends on the translation.
        Assert.Equal(Testament.Apocrypha, bible.FindBook("WEB", "Wisdom").Testament);
    }

    /// <summary>A copy of the program's Bible with sql run on it.</summary>
    static Bible Adding(string sql)
    {
        var copy = Path.GetTempFileName();
        File.Copy(Bible.DefaultPath, copy, true);
        // The using block closes the connection before the Bible opens the copy.
        using (var db = new SqliteConnection("Data Source=" + copy))
        {
            db.Open();
            using var add = db.CreateCommand();
            add.CommandText = sql;
            add.ExecuteNonQuery();
        }
        return new Bible(copy);
    }
}
