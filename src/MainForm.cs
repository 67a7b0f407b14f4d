/*
 * A Windows Forms window for reading, searching and copying Bible passages by testament, book,
 * translation, chapter and verse, with update checks. The five picker boxes cascade: a user change
 * in one refills the boxes below it, and _filling, set through Guarded, keeps programmatic refills
 * from setting off those handlers again. GoTo points every box at a place, and ShowPassage renders
 * the current selection, records it in the _shown fields and copies it into Settings. Stepping,
 * comparing and copying read the _shown fields, not the boxes. Restore runs on Load, StartupAsync
 * runs on Shown, and Settings are saved on closing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TalkBible;

/// <summary>Reading, searching and copying Bible passages.</summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Source of translations, books, passages, parsed references and search results; every lookup
    /// passes a translation code.
    /// </summary>
    private readonly Bible _bible;
    /// <summary>
    /// Loaded in the constructor. ShowPassage and RunSearch write into it, and it is saved on
    /// closing, after the first-run update question, after a skipped version, and before exiting
    /// for an installer.
    /// </summary>
    private readonly Settings _settings;

    /// <summary>
    /// Each picker box is a drop-down list, so only listed items can be chosen; the Fill methods
    /// rebuild their contents.
    /// </summary>
    private readonly ComboBox _testament = Combo("Testament"), _book = Combo("Book"), _translation = Combo("Translation"),
        _chapter = Combo("Chapter"), _verse = Combo("Verse");
    private readonly Button _show = new() { Text = "&Show", AutoSize = true };

    private readonly Label _passageLabel = new() { Text = "&Passage", AutoSize = true };
    /// <summary>
    /// Read-only but still focusable, so the text can be arrowed through and selected, though not
    /// edited.
    /// </summary>
    private readonly TextBox _passage = new()
    {
        Multiline = true,
        ReadOnly = true,
        WordWrap = true,
        ScrollBars = ScrollBars.Vertical,
        BackColor = SystemColors.Window,
        Dock = DockStyle.Fill,
        AccessibleName = "Passage",
    };
    private readonly Button _copy = new() { Text = "C&opy passage", AutoSize = true };

    private readonly TextBox _query = new() { Width = 360, AccessibleName = "Search for" };
    private readonly ComboBox _scope = Combo("Search in");
    private readonly Button _search = new() { Text = "S&earch", AutoSize = true };
    private readonly Label _resultsLabel = new() { Text = "Res&ults", AutoSize = true };
    private readonly ListBox _results = new()
    {
        Dock = DockStyle.Fill,
        HorizontalScrollbar = true,
        AccessibleName = "Results",
        IntegralHeight = false,
    };

    /// <summary>
    /// SetStatus writes here, and can also speak the same text.
    /// </summary>
    private readonly Label _status = new() { AutoSize = true, Margin = new Padding(3, 6, 3, 3) };

    /// <summary>
    /// True while Guarded runs an action; every SelectedIndexChanged handler checks it, so filling
    /// a box from code does not cascade into further refills.
    /// </summary>
    private bool _filling;

    public MainForm(Bible bible)
    {
        _bible = bible;
        _settings = Settings.Load();

        Text = "TalkBible";
        // Message box font family at 10 points, falling back to the generic sans-serif family when
        // no message box font is available.
        Font = new Font(SystemFonts.MessageBoxFont?.FontFamily ?? FontFamily.GenericSansSerif, 10f);
        ClientSize = new Size(980, 720);
        MinimumSize = new Size(640, 480);
        StartPosition = FormStartPosition.CenterScreen;
        // With KeyPreview, the form sees key events before the focused control does.
        KeyPreview = true;

        _translation.Width = 420;
        _scope.Width = 220;
        // The passage box uses the same family at a larger 12 points.
        _passage.Font = new Font(Font.FontFamily, 12f);

        BuildMenu();
        BuildLayout();
        Wire();
    }

    /// <summary>
    /// Drop-down-list combo box, 200 pixels wide, with an accessible name; the constructor widens
    /// the translation and scope boxes afterwards.
    /// </summary>
    private static ComboBox Combo(string name) => new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Width = 200,
        AccessibleName = name,
    };

    private void Wire()
    {
        // A new testament refills books with nothing to keep, so the first book is chosen. It then
        // refills chapters at 1, which also resets verses to "Whole chapter". Nothing is displayed
        // until Show or Enter.
        _testament.SelectedIndexChanged += (_, _) =>
        {
            if (!_filling)
            {
                FillBooks(null);
                FillChapters(1);
            }
        };
        // A book change resets the chapter to 1, and a chapter change resets the verse to "Whole
        // chapter".
        _book.SelectedIndexChanged += (_, _) => { if (!_filling) FillChapters(1); };
        _chapter.SelectedIndexChanged += (_, _) => { if (!_filling) FillVerses(0); };
        _translation.SelectedIndexChanged += (_, _) => { if (!_filling) TranslationChanged(); };
        _show.Click += (_, _) => ShowSelected();
        _copy.Click += (_, _) => CopyPassage();
        _search.Click += (_, _) => RunSearch();
        // Ctrl+C in the results copies the selected verse as "text (reference, code)". The code
        // comes from the translation the search ran in, not the one now in the box.
        // SuppressKeyPress keeps the key from reaching the list.
        _results.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.C && e.Control && _results.SelectedItem is ResultItem item)
            {
                CopyText($"{item.Verse.Text} ({item.Verse.Reference}, {_shownTrForResults?.Code})", "Verse copied.");
                e.SuppressKeyPress = true;
            }
        };
        _results.DoubleClick += (_, _) => OpenResult();
        // Restore fills the boxes before the window appears. StartupAsync waits until the window
        // is shown, because it may open message boxes owned by it.
        Load += (_, _) => Restore();
        Shown += async (_, _) => await StartupAsync();
        FormClosing += (_, _) => _settings.Save();
    }

    private void BuildMenu()
    {
        var strip = new MenuStrip();

        var file = new ToolStripMenuItem("&File");
        // Menu shortcut keys work from anywhere in the form, not just when the menu is open.
        file.DropDownItems.Add(Item("E&xit", Keys.Alt | Keys.F4, Close));

        var edit = new ToolStripMenuItem("&Edit");
        edit.DropDownItems.Add(Item("&Copy passage", Keys.Control | Keys.Shift | Keys.C, CopyPassage));

        var go = new ToolStripMenuItem("&Go");
        go.DropDownItems.AddRange(new ToolStripItem[]
        {
            Item("&Next chapter", Keys.Control | Keys.PageDown, () => { StepChapter(1); }),
            Item("&Previous chapter", Keys.Control | Keys.PageUp, () => { StepChapter(-1); }),
            Item("Next &verse", Keys.Control | Keys.Shift | Keys.PageDown, () => { StepVerse(1); }),
            Item("Previous v&erse", Keys.Control | Keys.Shift | Keys.PageUp, () => { StepVerse(-1); }),
            Item("This verse in every &translation", Keys.Control | Keys.T, ShowCompare),
            new ToolStripSeparator(),
            Item("Choose a &book and chapter", Keys.Control | Keys.G, () => _testament.Focus()),
            Item("&Search", Keys.Control | Keys.F, () => { _query.Focus(); _query.SelectAll(); }),
            Item("Search &results", Keys.Control | Keys.R, () => _results.Focus()),
            Item("P&assage", Keys.Control | Keys.P, () => _passage.Focus()),
        });

        var help = new ToolStripMenuItem("&Help");
        help.DropDownItems.AddRange(new ToolStripItem[]
        {
            Item("&Keyboard keys", Keys.F1, ShowKeys),
            Item("About these &translations", Keys.None, ShowTranslations),
            Item("Check for &updates...", Keys.None, () => _ = CheckForUpdatesAsync()),
            Item("&About TalkBible", Keys.None, () => MessageBox.Show(this,
                $"TalkBible {Updater.CurrentDisplay}\r\n" +
                "Read and search the Bible with a screen reader.\r\n" +
                "Copyright 2026 Sam Writer.\r\n" +
                "https://author.example/talkbible/",
                "About TalkBible")),
        });

        strip.Items.AddRange(new ToolStripItem[] { file, edit, go, help });
        MainMenuStrip = strip;
        Controls.Add(strip);
    }

    /// <summary>
    /// Builds a menu item that runs act on click; keyText, when given, replaces the displayed
    /// shortcut text.
    /// </summary>
    internal static ToolStripMenuItem Item(string text, Keys keys, Action act, string? keyText = null)
    {
        var item = new ToolStripMenuItem(text) { ShortcutKeys = keys };
        if (keyText != null) item.ShortcutKeyDisplayString = keyText;
        item.Click += (_, _) => act();
        return item;
    }

    /// <summary>
    /// The outer table has five rows: the picker (auto), the passage (55%), search (auto), results
    /// (45%) and the status line (auto).
    /// </summary>
    private void BuildLayout()
    {
        var picker = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
        picker.Controls.AddRange(new Control[]
        {
            Field("&Testament", _testament),
            Field("&Book", _book),
            Field("T&ranslation", _translation),
            Field("&Chapter", _chapter),
            Field("&Verse", _verse),
            _show,
        });
        // A 24-pixel top margin lowers the button toward the level of the boxes, which sit below
        // their labels inside each Field panel.
        _show.Margin = new Padding(3, 24, 3, 3);

        var passagePanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3,
        };
        passagePanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        passagePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        passagePanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        passagePanel.Controls.Add(_passageLabel, 0, 0);
        passagePanel.Controls.Add(_passage, 0, 1);
        passagePanel.Controls.Add(_copy, 0, 2);

        var search = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
        search.Controls.AddRange(new Control[]
        {
            Field("Search &for (words, or a place like John 3:16)", _query),
            Field("Search &in", _scope),
            _search,
        });
        _search.Margin = new Padding(3, 24, 3, 3);

        var resultsPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2,
        };
        resultsPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        resultsPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        resultsPanel.Controls.Add(_resultsLabel, 0, 0);
        resultsPanel.Controls.Add(_results, 0, 1);

        var outer = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(8),
        };
        outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        outer.RowStyles.Add(new RowStyle(SizeType.Percent, 55f));
        outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        outer.RowStyles.Add(new RowStyle(SizeType.Percent, 45f));
        outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        outer.Controls.Add(picker, 0, 0);
        outer.Controls.Add(passagePanel, 0, 1);
        outer.Controls.Add(search, 0, 2);
        outer.Controls.Add(resultsPanel, 0, 3);
        outer.Controls.Add(_status, 0, 4);
        Controls.Add(outer);
        // Bringing the fill-docked table to the front makes it dock last, so it takes the space
        // left below the menu strip instead of covering it.
        outer.BringToFront();

        // Tab order: choose a passage, search, then results.
        int i = 0;
        // Each number orders a control only within its own parent; the four panel numbers after
        // the loop order the groups against each other.
        foreach (var c in new Control[]
        {
            _testament, _book, _translation, _chapter, _verse, _show,
            _passage, _copy,
            _query, _scope, _search,
            _results,
        })
            c.TabIndex = i++;
        picker.TabIndex = 0;
        passagePanel.TabIndex = 1;
        search.TabIndex = 2;
        resultsPanel.TabIndex = 3;
    }

    private static Control Field(string label, Control box)
    {
        // A panel per field keeps the label next to its box when the window is narrowed and the
        // fields wrap onto a second line.
        var panel = new FlowLayoutPanel
        {
            AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Margin = new Padding(3, 3, 12, 3),
        };
        // The label is added before its box, so it sits above the box, and its & access key moves
        // focus on to the box that follows it.
        panel.Controls.Add(new Label { Text = label, AutoSize = true });
        panel.Controls.Add(box);
        return panel;
    }

    // ---------- the passage boxes ----------

    private Translation CurrentTr => (Translation)_translation.SelectedItem!;
    private Book CurrentBook => (Book)_book.SelectedItem!;
    /// <summary>
    /// Chapter items are 1 to N, so index 0 is chapter 1.
    /// </summary>
    private int CurrentChapter => _chapter.SelectedIndex + 1;
    /// <summary>
    /// Because item 0 is taken, an index equals its verse number, for example index 16 is verse 16.
    /// No selection (-1) also becomes 0, meaning the whole chapter.
    /// </summary>
    private int CurrentVerse => Math.Max(0, _verse.SelectedIndex); // "Whole chapter" is item 0

    /// <summary>Fills a combo box and selects the item chosen by the delegate.</summary>
    private static void Fill<T>(ComboBox box, IEnumerable<T> items, Func<T, bool>? pick = null)
    {
        // BeginUpdate and EndUpdate hold back redrawing while the list is rebuilt.
        box.BeginUpdate();
        box.Items.Clear();
        int select = 0, index = 0;
        foreach (var item in items)
        {
            box.Items.Add(item!);
            // The last item that matches wins. With no match, or no pick delegate, select stays 0
            // and the first item is chosen.
            if (pick != null && pick(item)) select = index;
            index++;
        }
        // Setting SelectedIndex raises SelectedIndexChanged, which is why callers wrap Fill in
        // Guarded. An empty item list leaves no selection.
        if (box.Items.Count > 0) box.SelectedIndex = select;
        box.EndUpdate();
    }

    /// <summary>Runs an action with the selection-changed handlers switched off.</summary>
    private void Guarded(Action action)
    {
        // The previous value is restored, not false, so nested Guarded calls, such as
        // FillTestaments inside GoTo, don't turn the handlers back on too early.
        bool was = _filling;
        _filling = true;
        try { action(); }
        finally { _filling = was; }
    }

    /// <summary>
    /// Lists only the testaments that the current translation has books in, in enum order. It
    /// selects the one named like keep, or the first if that testament is missing.
    /// </summary>
    private void FillTestaments(Testament keep)
    {
        Guarded(() =>
            Fill(_testament, _bible.Books(CurrentTr.Code).Select(b => b.Testament).Distinct().OrderBy(t => t).Select(Bible.Name),
                name => name == Bible.Name(keep)));
    }

    /// <summary>
    /// Maps the displayed name back to a Testament by comparing it with fixed strings. Anything
    /// else, including null when nothing is selected, counts as Old.
    /// </summary>
    private Testament CurrentTestament => _testament.SelectedItem as string switch
    {
        "New Testament" => Testament.New,
        "Apocrypha" => Testament.Apocrypha,
        _ => Testament.Old,
    };

    /// <summary>
    /// Lists the current testament's books in this translation. A null or missing keep selects the
    /// first book.
    /// </summary>
    private void FillBooks(string? keep)
    {
        Guarded(() =>
            Fill(_book, _bible.Books(CurrentTr.Code).Where(b => b.Testament == CurrentTestament), b => b.Name == keep));
    }

    /// <summary>
    /// Always resets the verse box to "Whole chapter" afterwards; GoTo fills verses again to pick a
    /// specific one.
    /// </summary>
    private void FillChapters(int keep)
    {
        Guarded(() =>
            Fill(_chapter, Enumerable.Range(1, CurrentBook.Chapters), c => c == keep));
        FillVerses(0);
    }

    /// <summary>
    /// Item 0 is "Whole chapter", followed by "1" up to the chapter's verse count. A keep of 0
    /// matches no item, so index 0 stays selected; a keep of 16 matches "16" at index 16.
    /// </summary>
    private void FillVerses(int keep)
    {
        Guarded(() =>
            Fill(_verse, new[] { "Whole chapter" }.Concat(Enumerable.Range(1, CurrentBook.Verses(CurrentChapter)).Select(v => v.ToString())),
                v => v == keep.ToString()));
    }

    /// <summary>Points all the boxes at a passage, in a translation and place that both exist.</summary>
    private void GoTo(Translation tr, string bookName, int chapter, int verse)
    {
        // Set under Guarded, so TranslationChanged does not run again from inside GoTo.
        Guarded(() => _translation.SelectedItem = tr);

        // A book name this translation lacks falls back to the translation's first book.
        var book = _bible.FindBook(tr.Code, bookName) ?? _bible.Books(tr.Code)[0];
        // The order matters: FillBooks reads CurrentTestament, FillChapters reads CurrentBook, and
        // FillVerses reads CurrentChapter, so each box must be filled before the one after it.
        FillTestaments(book.Testament);
        FillBooks(book.Name);
        // Clamped into range; for example, chapter 60 in a 50-chapter book becomes 50, and 0
        // becomes 1.
        FillChapters(Math.Clamp(chapter, 1, book.Chapters));
        // Checked against the chapter just selected, so it uses the clamped chapter. A verse
        // beyond its count becomes 0, the whole chapter.
        FillVerses(verse <= book.Verses(CurrentChapter) ? verse : 0);
        // The scope list depends on the translation's books, so it is rebuilt on every GoTo.
        FillScope();
    }

    /// <summary>A translation without the book in view falls back to its first book; otherwise
    /// the place in view is kept.</summary>
    private void TranslationChanged()
    {
        // By the time this runs, the translation box already shows the new translation, but the
        // book box still holds the earlier one's book, which gives the place to keep.
        string bookName = CurrentBook?.Name ?? "Genesis";
        int chapter = CurrentChapter, verse = CurrentVerse;
        bool sameBook = _bible.FindBook(CurrentTr.Code, bookName) != null;
        // GoTo only sets the boxes. The passage box keeps the earlier text until Show, Enter or a
        // step displays the new place.
        GoTo(CurrentTr, bookName, sameBook ? chapter : 1, sameBook ? verse : 0);
        if (!sameBook)
            SetStatus($"{bookName} is not in the {CurrentTr.Title}. The Book box now shows {CurrentBook.Name}.", speak: true);
    }

    /// <summary>Rebuilds the Search in box for the current translation, keeping the choice if it still exists.</summary>
    private void FillScope()
    {
        // Keeps the current choice. On the first fill nothing is selected yet, so the saved
        // SearchIn is used instead.
        string keep = _scope.SelectedItem as string ?? _settings.SearchIn;
        var books = _bible.Books(CurrentTr.Code);
        var items = new List<string> { "The whole Bible" };
        // The items are "The whole Bible", then the testament names, then every book name.
        // RunSearch relies on index 0 being the whole Bible.
        items.AddRange(books.Select(b => b.Testament).Distinct().OrderBy(t => t).Select(Bible.Name));
        items.AddRange(books.Select(b => b.Name));
        Fill(_scope, items, s => s == keep);
    }

    private void Restore()
    {
        // A saved translation code that no longer matches falls back to the first translation.
        var tr = _bible.FindTranslation(_settings.Translation) ?? _bible.Translations[0];
        Guarded(() => Fill(_translation, _bible.Translations, t => t == tr));

        GoTo(tr, _settings.Book, _settings.Chapter, _settings.Verse);
        // focus is false, so StartupAsync decides where focus starts.
        ShowSelected(focus: false);
    }

    /// <summary>Puts the box selections in the Passage box, the Copy button, the title and the status bar.</summary>
    private void ShowSelected(bool focus = true) => ShowPassage(CurrentTr, CurrentBook, CurrentChapter, CurrentVerse, focus);

    private void ShowPassage(Translation tr, Book book, int chapter, int verse, bool focus = true)
    {
        var passage = _bible.Passage(tr.Code, book, chapter, verse);
        // For example "John 3:16" for a single verse, or "John 3" for a whole chapter.
        string location = $"{book.Name} {chapter}{(verse > 0 ? ":" + verse : "")}";
        string heading = $"{location}, {tr.Title}";
        // A single verse shows only its text, or nothing if the verse is not found. A whole
        // chapter shows one "number text" line per verse.
        string body = verse > 0
            ? passage.FirstOrDefault()?.Text ?? ""
            : string.Join("\r\n", passage.Select(v => $"{v.Number} {v.Text}"));

        _passage.Text = heading + "\r\n" + body;
        // A verse copies as "text (John 3:16, code)". A chapter copies the whole box, heading
        // included.
        _copyText = verse > 0 ? $"{body} ({location}, {tr.Code})" : _passage.Text;

        _passage.AccessibleName = heading;
        _passageLabel.Text = "&Passage: " + heading;
        _copy.Text = verse > 0 ? "C&opy this verse" : "C&opy this chapter";
        Text = heading + " - TalkBible";

        // Later steps, compares and copies start from these fields, which keep the place displayed
        // even after the boxes are changed without pressing Show.
        _shownTr = tr; _shownBook = book; _shownChapter = chapter; _shownVerse = verse; _shownCompare = false;
        _settings.Translation = tr.Code;
        _settings.Book = book.Name;
        _settings.Chapter = chapter;
        _settings.Verse = verse;

        // Clears any earlier status; the status line then describes only what happens next.
        SetStatus("");
        if (focus)
        {
            _passage.Focus();
            // Puts the caret at the start, so reading begins at the heading.
            _passage.Select(0, 0);
        }
    }

    private void ShowCompare()
    {
        // Nothing has been displayed yet, so there is no verse to compare.
        if (_shownBook == null) return;
        // From a whole-chapter view, verse 1 is compared.
        int verse = _shownVerse > 0 ? _shownVerse : 1;
        string location = $"{_shownBook.Name} {_shownChapter}:{verse}";
        var lines = new List<string> { $"{location} in every translation" };
        foreach (var tr in _bible.Translations)
        {
            // Translations without the book or the verse are left out, so the status count is the
            // number of translations that have it.
            var book = _bible.FindBook(tr.Code, _shownBook.Name);
            var v = book == null ? null : _bible.Passage(tr.Code, book, _shownChapter, verse).FirstOrDefault();
            if (v != null) lines.Add($"{tr.Title} ({tr.Code}): {v.Text}");
        }

        _passage.Text = string.Join("\r\n", lines);
        _copyText = _passage.Text;
        _passage.AccessibleName = lines[0];
        _passageLabel.Text = "&Passage: " + lines[0];
        _copy.Text = "C&opy all of these";
        // From here on the display counts as a single verse, so stepping continues from it.
        // _shownCompare changes the copy message. The boxes and Settings are left as they were.
        _shownVerse = verse;
        _shownCompare = true;
        Text = lines[0] + " - TalkBible";
        SetStatus($"{lines.Count - 1} translations have {location}.");
        _passage.Focus();
        _passage.Select(0, 0);
    }

    // ---------- moving around ----------

    private void StepChapter(int delta)
    {
        if (_shownBook == null) return;
        var books = _bible.Books(_shownTr!.Code);
        var book = _shownBook;
        int chapter = _shownChapter + delta;
        // Going past either end of the book moves to the next or previous book in the
        // translation's list. Forward lands on chapter 1, and back lands on that book's last
        // chapter.
        if (chapter < 1 || chapter > book.Chapters)
        {
            int i = books.FindIndex(b => b.Num == book.Num) + delta;
            // There is no further book in that direction, so the user is told and nothing moves.
            if (i < 0 || i >= books.Count)
            {
                SetStatus(delta > 0 ? "This is the last chapter." : "This is the first chapter.", speak: true);
                return;
            }
            book = books[i];
            chapter = delta > 0 ? 1 : book.Chapters;
        }
        // Verse 0 shows the whole chapter; ShowSelected then renders it from the boxes that GoTo
        // set.
        GoTo(_shownTr, book.Name, chapter, 0);
        ShowSelected();
    }

    private void StepVerse(int delta)
    {
        if (_shownBook == null) return;
        // From a single verse, delta is added; for example 5 + 1 gives 6. From a whole chapter,
        // next gives 0 + 1 = verse 1, and previous gives 1 - 1 = 0, which reports the first verse.
        int verse = (_shownVerse > 0 ? _shownVerse : (delta > 0 ? 0 : 1)) + delta;
        if (verse < 1 || verse > _shownBook.Verses(_shownChapter))
        {
            SetStatus(delta > 0 ? "This is the last verse of the chapter." : "This is the first verse of the chapter.", speak: true);
            return;
        }
        GoTo(_shownTr!, _shownBook.Name, _shownChapter, verse);
        ShowSelected();
    }

    // ---------- copying ----------

    private string _copyText = "";

    private void CopyPassage()
    {
        // Empty until something has been displayed.
        if (_copyText.Length == 0) return;
        CopyText(_copyText, _shownCompare ? "Copied every translation." :
            _shownVerse > 0 ? "Verse copied. You can paste it now." : "Chapter copied. You can paste it now.");
    }

    /// <summary>Puts text on the clipboard and says so. The text stays there when TalkBible closes.</summary>
    private void CopyText(string text, string said)
    {
        try
        {
            // Clipboard.SetText throws when the clipboard can't be opened; the failure is logged
            // and reported instead of escaping.
            Clipboard.SetText(text);
            SetStatus(said, speak: true);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "CopyText");
            SetStatus("Couldn't copy. Try again.", speak: true);
        }
    }

    // ---------- searching ----------

    private void RunSearch()
    {
        string query = _query.Text.Trim();
        if (query.Length == 0)
        {
            SetStatus("Type some words to search for.", speak: true);
            _query.Focus();
            return;
        }

        var tr = CurrentTr;

        // A place such as "John 3:16" goes straight to the passage.
        if (_bible.ParseReference(tr.Code, query) is { } place)
        {
            GoTo(tr, place.Book.Name, place.Chapter, place.Verse);
            ShowSelected();
            return;
        }

        // Index 0 ("The whole Bible") or no selection gives an empty scope. Otherwise the scope is
        // the testament or book name as displayed.
        string scope = _scope.SelectedIndex <= 0 ? "" : (string)_scope.SelectedItem!;
        _settings.SearchIn = _scope.SelectedItem as string ?? "";

        SearchResult result;
        // The search runs on the UI thread. The finally block restores the cursor even if Search
        // throws.
        Cursor = Cursors.WaitCursor;
        try { result = _bible.Search(tr.Code, query, scope); }
        finally { Cursor = Cursors.Default; }

        // Remembered, so opening or copying a result uses the translation that was searched, even
        // if the box changes later.
        _shownTrForResults = tr;
        _results.BeginUpdate();
        _results.Items.Clear();
        foreach (var v in result.Verses) _results.Items.Add(new ResultItem(v));
        _results.EndUpdate();

        int count = result.Verses.Count;
        // N0 adds group separators for the current culture; for example 1234 displays as "1,234"
        // in English cultures.
        string results = count == 1 ? "1 verse found" : $"{count:N0} verses found";
        // Testament names get "the" in front, so the text reads "in the New Testament", while a
        // book name stands alone.
        string where = scope == "" ? "the whole Bible" : scope.EndsWith("Testament") || scope == "Apocrypha" ? "the " + scope : scope;

        // An all-words match for a single word needs no explanation, so it falls through to the
        // empty default.
        string how = result.Kind switch
        {
            MatchKind.Phrase => "These have your words together, in that order.",
            MatchKind.AllWords when result.WordCount > 1 => "No verse has your exact words together, so these have all of your words.",
            MatchKind.SomeWords => "No verse has all of your words, so these have some of them, closest matches first.",
            _ => "",
        };
        // A correction with no Right word means the word was dropped from the search rather than
        // replaced.
        string changes = string.Join(" ", result.Corrections.Select(c => c.Right == null
            ? $"\"{c.Wrong}\" is not in this translation, so it was left out."
            : $"\"{c.Wrong}\" is not in this translation, so I searched for \"{c.Right}\" instead."));

        _resultsLabel.Text = $"Res&ults: {results} for \"{query}\"";
        _results.AccessibleName = "Results, " + results + " for " + query;

        // Trim removes the trailing spaces left when how and changes are empty.
        string status = $"{results} for \"{query}\" in {where}, {tr.Title}. {how} {changes}".Trim();
        SetStatus(status);

        // With no results, the message is spoken and focus goes back to the query. Otherwise the
        // first result is selected and focused.
        if (count == 0)
        {
            ScreenReader.Speak(this, "Nothing was found. " + changes + " Try fewer words, a different spelling, or a different translation.", true);
            _query.Focus();
        }
        else
        {
            _results.SelectedIndex = 0;
            _results.Focus();
            string announce = (how + " " + changes).Trim();
            if (announce.Length > 0) ScreenReader.Speak(this, announce, false);
        }
    }

    private void OpenResult()
    {
        // Returns quietly when nothing is selected or no search has run.
        if (_results.SelectedItem is not ResultItem item || _shownTrForResults == null) return;
        GoTo(_shownTrForResults, item.Verse.Book.Name, item.Verse.Chapter, item.Verse.Number);
        ShowSelected();
    }

    // ---------- keys ----------

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Enter in any box on the picker shows the passage, so Tab then Enter works all the way.
        if (keyData == Keys.Enter)
        {
            var f = ActiveControl;
            // While a list is dropped down, Enter is passed on so it closes the list with the
            // highlighted choice.
            if (f is ComboBox c && c.DroppedDown) return base.ProcessCmdKey(ref msg, keyData);
            // Enter clicks whichever button has focus, the same as Space.
            if (f is Button b) { b.PerformClick(); return true; }
            if (f == _query || f == _scope) { RunSearch(); return true; }
            if (f == _results) { OpenResult(); return true; }
            if (f == _testament || f == _book || f == _translation || f == _chapter || f == _verse)
            {
                ShowSelected();
                return true;
            }
        }

        if (keyData == Keys.Escape)
        {
            // Escape from the results goes back to the search box; from the passage or the Copy
            // button it goes to the Testament box.
            if (ActiveControl == _passage || ActiveControl == _results || ActiveControl == _copy)
            {
                (ActiveControl == _results ? (Control)_query : _testament).Focus();
                return true;
            }
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    // ---------- help and status ----------

    private void SetStatus(string text, bool speak = false)
    {
        _status.Text = text;
        // Empty text is never spoken, so clearing the status stays silent.
        if (speak && text.Length > 0) ScreenReader.Speak(this, text, true);
    }

    /// <summary>
    /// The key list is plain text, so it must be kept in step by hand with the menu shortcuts and
    /// ProcessCmdKey.
    /// </summary>
    private void ShowKeys() => TextWindow.Show(this, "Keyboard keys", @"Choosing a passage
Tab moves through: Testament, Book, Translation, Chapter, Verse, then the Show button.
Arrow up and down in each box to choose. Press Enter in any box, or Tab to Show and press Enter or Space.
The passage then appears in the Passage box. Arrow through it line by line.

Keys
Ctrl+G: go to the Testament box to choose a passage.
Ctrl+P: go to the Passage box.
Ctrl+Page Down / Ctrl+Page Up: next or previous chapter.
Ctrl+Shift+Page Down / Ctrl+Shift+Page Up: next or previous verse.
Ctrl+T: the verse in every translation.
Ctrl+Shift+C: copy the passage, ready to paste. You can also select text in the Passage box with Shift and the arrow keys and press Ctrl+C.
Ctrl+F: go to the search box.
Ctrl+R: go to the search results.
Escape: from the passage, back to the Testament box; from the results, back to the search box.
F1: this list.

Searching
Type any words you remember, even if you are not sure of the spelling, and press Enter.
TalkBible first looks for your words together, then for verses with all of them, then for verses with some of them.
You can also type a place, such as John 3:16 or Psalm 23, and press Enter to go straight there.
The Search in box searches the whole Bible, one testament or one book.
In the results, arrow through the verses. Enter opens a verse. Ctrl+C copies it.");

    /// <summary>
    /// Lists each translation's title, code, year and license, one per line, between the fixed
    /// paragraphs.
    /// </summary>
    private void ShowTranslations() => TextWindow.Show(this, "About these translations",
        "Every translation in TalkBible is in the public domain or free to share.\r\n\r\n" + string.Join("\r\n",
        _bible.Translations.Select(t => $"{t.Title} ({t.Code}), {t.Year}. {t.License}.")) +
        "\r\n\r\nNewer translations such as the New King James Version, New International Version, English Standard Version and New Living Translation belong to their publishers and can't be given away, so they are not included.\r\n\r\nBible text from the scrollmapper Bible databases (github.com/scrollmapper/bible_databases) and eBible.org.");

    // ---------- startup and updates ----------

    private async Task StartupAsync()
    {
        _testament.Focus();
        Updater.CleanUp();

        // The update question is asked only once. The answer is saved at once, not only on
        // closing.
        if (!_settings.AskedAboutUpdates)
        {
            var answer = MessageBox.Show(this,
                "Should TalkBible check for new versions when it starts?\r\n\r\n" +
                "If you choose Yes, TalkBible asks author.example whether there is a new version. " +
                "Only TalkBible's version number is sent. TalkBible always asks before installing anything.",
                "TalkBible", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            _settings.CheckForUpdates = answer == DialogResult.Yes;
            _settings.AskedAboutUpdates = true;
            _settings.Save();
            _testament.Focus();
        }

        if (!_settings.CheckForUpdates) return;

        // The same flag guards CheckForUpdatesAsync, so a check from the menu cannot overlap this
        // one.
        _checkingForUpdates = true;
        UpdateInfo? info;
        // A failed quiet check is logged and otherwise ignored.
        try { info = await Updater.CheckAsync(); }
        catch (Exception ex) { Log.Error(ex, "StartupAsync"); return; } // Checking quietly does not matter.
        finally { _checkingForUpdates = false; }

        // The window may have closed while the check was awaited.
        if (info == null || IsDisposed) return;
        // A version the user chose to skip is not offered again at startup; the comparison goes
        // through Updater.Parse.
        if (Updater.Parse(info.Version) == Updater.Parse(_settings.SkippedVersion)) return;

        // When a dialog owned by this window is open, or another window is active, the news goes
        // only to the status line instead of a dialog.
        if (OwnedForms.Length > 0 || !ReferenceEquals(Form.ActiveForm, this))
            SetStatus($"TalkBible {info.DisplayVersion} is available. To install it, choose Help, Check for updates.");
        else
            OfferUpdate(info, offerSkip: true);
    }

    /// <summary>
    /// Update-check flag, the passage in view, and the translation of the last search; these are
    /// read by the handlers above.
    /// </summary>
    private bool _checkingForUpdates;
    private Translation? _shownTr;
    private Book? _shownBook;
    private int _shownChapter, _shownVerse;
    private bool _shownCompare;
    private Translation? _shownTrForResults;

    private async Task CheckForUpdatesAsync()
    {
        // A second request while a check is running is spoken and dropped.
        if (_checkingForUpdates)
        {
            ScreenReader.Speak(this, "Already checking for updates.", true);
            return;
        }
        _checkingForUpdates = true;
        SetStatus("Checking for updates...", speak: true);

        UpdateInfo? info;
        try { info = await Updater.CheckAsync(); }
        catch (Exception ex)
        {
            Log.Error(ex, "CheckForUpdatesAsync");
            SetStatus("");
            MessageBox.Show(this, "Couldn't check for updates:\r\n" + UpdateErrors.Friendly(ex),
                "TalkBible", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        finally { _checkingForUpdates = false; }

        // A null result is treated as meaning no newer version.
        if (info == null)
        {
            SetStatus($"TalkBible {Updater.CurrentDisplay} is up to date.");
            MessageBox.Show(this, $"You have the newest version of TalkBible, {Updater.CurrentDisplay}.",
                "TalkBible", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // From the menu, the skip choice is not offered.
        OfferUpdate(info, offerSkip: false);
    }

    private void OfferUpdate(UpdateInfo info, bool offerSkip)
    {
        // Later does nothing, Skip records the version, and any other choice downloads and runs
        // the installer.
        var choice = UpdateAvailableDialog.Ask(this, info, offerSkip);
        if (choice == UpdateChoice.Later) { SetStatus(""); return; }
        if (choice == UpdateChoice.Skip)
        {
            // Saved at once; StartupAsync compares against this value.
            _settings.SkippedVersion = info.Version;
            _settings.Save();
            SetStatus($"Skipped TalkBible {info.DisplayVersion}. You can still install it from Help, Check for updates.", speak: true);
            return;
        }

        // A null file means the download did not finish, and it is reported as cancelled.
        string? file = UpdateDownloadDialog.Download(this, info);
        if (file == null) { SetStatus("Update cancelled.", speak: true); return; }

        try { Updater.RunInstaller(file); }
        catch (Exception ex)
        {
            Log.Error(ex, "OfferUpdate");
            MessageBox.Show(this, "The update couldn't start:\r\n" + ex.Message,
                "TalkBible", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Settings are saved explicitly before Application.Exit ends the program.
        _settings.Save();
        Application.Exit(); // The installer is already running, so closing avoids a locked file.
    }

    /// <summary>
    /// List box entry for one search hit; the list displays its ToString, "Reference: text".
    /// </summary>
    private sealed class ResultItem(Verse verse)
    {
        public Verse Verse { get; } = verse;
        public override string ToString() => Verse.Reference + ": " + Verse.Text;
    }
}
