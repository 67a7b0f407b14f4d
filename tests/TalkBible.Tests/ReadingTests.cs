/*
 * Drives the main window the way a user would, by choosing from the boxes, pressing keys and using
 * menu items, then reads back the window title, status line, passage box and clipboard. Each test
 * gets a new window from WithForm, except the first, which starts the whole program by reflection.
 * Dialogs are answered by a callback and their texts are gathered in a list. The expected texts
 * rely on the Bible file shipped with the program, whose King James chapters run from Genesis 1 to
 * Ruth 1 to 1 John 1.
 */
using System.Reflection;
using static TalkBible.Harness;

namespace TalkBible;

/// <summary>The jobs of reading, stepping, comparing and copying, driven through MainForm.</summary>
public class ReadingTests
{
    [Fact]
    public void StartOpensGenesisOneAndAMissingBibleStops()
    {
        // Main is not public, so it is found by reflection; Invoke returns only when its message
        // loop ends, which is why the timer below closes every window.
        var main = typeof(MainForm).Assembly.GetType("TalkBible.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        string title = null;
        OnUi(() =>
        {
            NewHome(Quiet);
            // This timer ticks on the UI thread inside Main's loop and closes every open form,
            // newest first, so a dialog goes before the window under it.
            using var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (_, _) =>
            {
                foreach (var f in Application.OpenForms.Cast<Form>().Reverse().ToArray())
                {
                    // ??= keeps only the first text it meets, which is the main window's title
                    // when nothing else has opened.
                    title ??= f.Text;
                    f.Close();
                }
            };
            timer.Start();
            main.Invoke(null, null);
        });
        Assert.Equal("Genesis 1, King James Version - TalkBible", title);

        var seen = new List<string>();
        // Moving the Bible file aside makes the start fail; finally puts it back even if the start
        // throws, so later tests still find it.
        File.Move(Bible.DefaultPath, Bible.DefaultPath + ".away");
        try { OnUi(() => Answering(() => main.Invoke(null, null), f => f.Close(), seen)); }
        finally { File.Move(Bible.DefaultPath + ".away", Bible.DefaultPath); }
        // Exactly one message must appear, and the callback closes it so Main can return.
        Assert.Contains("TalkBible couldn't open its Bible text", Assert.Single(seen));
    }

    [Fact]
    public void ShowPutsTheChosenPassageInThePassageBox() => WithForm(form =>
    {
        Choose(form, "Book", "Ruth");
        Choose(form, "Verse", "16");
        Click(form, "Show");
        // The passage is the heading, a CRLF and then the verse, and the window title repeats the
        // heading.
        Assert.StartsWith("Ruth 1:16, King James Version\r\nAnd Ruth said, Intreat me not", Passage(form));
        Assert.Equal("Ruth 1:16, King James Version - TalkBible", form.Text);
        // The button is found by "Copy this verse" although its Text carries the ampersand for the
        // O access key.
        Assert.Equal("C&opy this verse", Named<Button>(form, "Copy this verse").Text);

        Choose(form, "Verse", "Whole chapter");
        // With focus on the Verse box, Enter shows the passage as Show does.
        form.ActiveControl = Named<ComboBox>(form, "Verse");
        Press(form, Keys.Enter);
        Assert.StartsWith("Ruth 1, King James Version\r\n1 Now it came to pass", Passage(form));
        Assert.Equal("C&opy this chapter", Named<Button>(form, "Copy this chapter").Text);
    });

    [Fact]
    public void ChangingTranslationKeepsThePlaceOrFallsBackToTheFirstBook() => WithForm(form =>
    {
        Choose(form, "Book", "Ruth");
        Choose(form, "Verse", "16");
        // Ruth 1:16 exists in both translations, so the change keeps book and verse.
        Choose(form, "Translation", "World English Bible (WEB)");
        Assert.Equal("Ruth", Named<ComboBox>(form, "Book").Text);
        Assert.Equal("16", Named<ComboBox>(form, "Verse").Text);

        // Under WEB the Apocrypha choice lands on Wisdom, which KJV lacks, so switching back falls
        // to Genesis and says why.
        Choose(form, "Testament", "Apocrypha");
        Choose(form, "Translation", "King James Version (KJV)");
        Assert.Equal("Wisdom is not in the King James Version. The Book box now shows Genesis.", Status(form));
        Assert.Equal("Genesis", Named<ComboBox>(form, "Book").Text);
    });

    [Fact]
    public void ChapterStepsCrossBooksAndStopAtTheEnds() => WithForm(form =>
    {
        Press(form, Keys.Control | Keys.PageUp);
        Assert.Equal("This is the first chapter.", Status(form));
        // Chapter steps cross book ends: after Genesis 1 comes Ruth 1.
        Press(form, Keys.Control | Keys.PageDown);
        Assert.Equal("Ruth 1, King James Version - TalkBible", form.Text);
        // Two steps from Ruth 1 reach the last chapter, so the third only reports it, and one step
        // back gives 1 John 1.
        for (int i = 0; i < 3; i++) Menu(form, "Next chapter");
        Assert.Equal("This is the last chapter.", Status(form));
        Menu(form, "Previous chapter");
        Assert.Equal("1 John 1, King James Version - TalkBible", form.Text);
    });

    [Fact]
    public void VerseStepsStayInTheChapter()
    {
        WithForm(form =>
        {
            // A new window shows all of Genesis 1; a verse back from there reports the first
            // verse, and a verse forward goes to 1:1.
            Press(form, Keys.Control | Keys.Shift | Keys.PageUp);
            Assert.Equal("This is the first verse of the chapter.", Status(form));
            Press(form, Keys.Control | Keys.Shift | Keys.PageDown);
            Assert.Equal("Genesis 1:1, King James Version - TalkBible", form.Text);
        });
        // This window starts at Genesis 1:31, the chapter's last verse, with the update question
        // already answered.
        WithForm(form =>
        {
            Menu(form, "Next verse");
            Assert.Equal("This is the last verse of the chapter.", Status(form));
            Menu(form, "Previous verse");
            Assert.Equal("Genesis 1:30, King James Version - TalkBible", form.Text);
        }, new Settings { AskedAboutUpdates = true, CheckForUpdates = false, Verse = 31 });
    }

    [Fact]
    public void CompareShowsTheVerseInEveryTranslationThatHasIt() => WithForm(form =>
    {
        // Ctrl+T gives one line for each translation that has the verse, led by its full name and
        // abbreviation.
        Press(form, Keys.Control | Keys.T);
        Assert.Equal("Genesis 1:1 in every translation\r\n" +
            "King James Version (KJV): In the beginning God created the heaven and the earth.\r\n" +
            "World English Bible (WEB): In the beginning, God created the heavens and the earth.", Passage(form));
        Assert.Equal("2 translations have Genesis 1:1.", Status(form));
    });

    [Fact]
    public void CopyPutsThePassageOnTheClipboard() => WithForm(form =>
    {
        Click(form, "Copy this chapter");
        Assert.Equal(Passage(form), Clipboard.GetText());
        Assert.Equal("Chapter copied. You can paste it now.", Status(form));

        // One verse step from the whole chapter lands on 1:1, so the copy holds that verse
        // followed by its reference and abbreviation.
        Press(form, Keys.Control | Keys.Shift | Keys.PageDown);
        Press(form, Keys.Control | Keys.Shift | Keys.C);
        Assert.Equal("In the beginning God created the heaven and the earth. (Genesis 1:1, KJV)", Clipboard.GetText());
        Assert.Equal("Verse copied. You can paste it now.", Status(form));

        Press(form, Keys.Control | Keys.T);
        Menu(form, "Copy passage");
        Assert.Equal("Copied every translation.", Status(form));

        Search(form, "Naomi");
        var results = Named<ListBox>(form, "Results, 8 verses found for Naomi");
        // OnKeyDown is protected, so reflection feeds Ctrl+C straight to the results list, which
        // copies Ruth 1:2 in the same form as a copied verse.
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(results, [new KeyEventArgs(Keys.Control | Keys.C)]);
        Assert.StartsWith("And the name of the man was Elimelech", Clipboard.GetText());
        Assert.EndsWith("(Ruth 1:2, KJV)", Clipboard.GetText());
    });

    /// <summary>
    /// Runs open on a new window, closes every dialog and returns the one dialog's recorded text,
    /// which starts with its title and a colon; Assert.Single fails on none or several.
    /// </summary>
    static string HelpWindow(Action<MainForm> open)
    {
        var seen = new List<string>();
        WithForm(open, answer: f => f.Close(), seen: seen);
        return Assert.Single(seen);
    }

    [Fact]
    public void F1ShowsTheKeyboardKeys() =>
        Assert.StartsWith("Keyboard keys - TalkBible: Choosing a passage", HelpWindow(form => Press(form, Keys.F1)));

    [Fact]
    public void AboutTheseTranslationsListsEachWithYearAndLicence() =>
        Assert.Contains("King James Version (KJV), 1769. Public domain.\r\nWorld English Bible (WEB), 2015. Public domain.",
            HelpWindow(form => Menu(form, "About these translations")));

    [Fact]
    public void AboutTalkBibleShowsTheRunningVersion() =>
        Assert.StartsWith($"About TalkBible: TalkBible {Updater.CurrentDisplay}\r\n", HelpWindow(form => Menu(form, "About TalkBible")));

    [Fact]
    public void TheNextStartReopensTheLastPassage() => WithForm(form =>
    {
        // Closing the window stores the passage, and the next window opens there.
        Search(form, "Ruth 1:16");
        form.Close();
        Open(again => Assert.Equal("Ruth 1:16, King James Version - TalkBible", again.Text));
    });

    [Fact]
    public void EnterAndEscapeMoveAsTheKeysTextSays() => WithForm(form =>
    {
        // The passage box is found by the heading of the current passage.
        Press(form, Keys.Control | Keys.P);
        Assert.Equal(Named<TextBox>(form, "Genesis 1, King James Version"), form.ActiveControl);
        Press(form, Keys.Escape);
        Assert.Equal(Named<ComboBox>(form, "Testament"), form.ActiveControl);
        Press(form, Keys.Control | Keys.F);
        Named<TextBox>(form, "Search for").Text = "Naomi";
        // Enter in the search box runs the search and moves focus to the results; Escape goes back
        // to the search box.
        Press(form, Keys.Enter);
        Assert.Equal(Named<ListBox>(form, "Results, 8 verses found for Naomi"), form.ActiveControl);
        Press(form, Keys.Escape);
        Assert.Equal(Named<TextBox>(form, "Search for"), form.ActiveControl);
        // Ctrl+R returns to the results, and Enter opens the first one.
        Press(form, Keys.Control | Keys.R);
        Press(form, Keys.Enter);
        Assert.Equal("Ruth 1:2, King James Version - TalkBible", form.Text);
    });
}
