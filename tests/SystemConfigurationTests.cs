/*
 * Drives the System Configuration form as a user would. Controls are found by type and caption in
 * the live control tree, given text or a selection, and pressed with PerformClick. Every dialog a
 * click opens is answered by WithDialogs, which also records what each one said. The tests then
 * check both those messages and the profile file that ProfileStore reads back.
 */
using System.Reflection;
using System.Windows.Forms;
using ObbeVan.Controls;
using ObbeVan.Models;
using ObbeVan.Services;
using Xunit;

namespace ObbeVan.Tests;

// The System Configuration screen driven through its own controls, as a user clicks it; the profile file is read
// back afterwards.
public sealed class SystemConfigurationTests : IDisposable
{
    /// <summary>
    /// The save and delete buttons carry these characters as their text, so Click finds those
    /// buttons by them.
    /// </summary>
    private const string SaveIcon = "\uE74E";
    private const string DeleteIcon = "\uE74D";

    /// <summary>
    /// Kept so that Dispose can close whichever form the test opened.
    /// </summary>
    private SystemConfigurationForm? _form;

    // Each test starts without a profile file, or with what it stores itself.
    public SystemConfigurationTests() => File.Delete(ProfileStore.FilePath);

    // Closing (not only disposing) lets the form unhook itself from Session and WebFilterList.
    public void Dispose() => _form?.Close();

    [Fact]
    public void SavesANewProfileWithAWebsiteFromTheUrlDialog()
    {
        var form = Open();
        NameBox(form).Text = "Werk";
        // The first dialog is the URL form: its label is recorded, then an address is typed and
        // its Add button pressed. The save afterwards shows one message, which is answered with
        // OK.
        var said = WithDialogs(() => Click(form, "Blocklist", "+ Add"),
            dialog => { Find<UnderlineTextBox>(dialog).Text = "https://www.Reddit.com/r/all"; Click(dialog, null, "Add"); });
        WithDialogs(() => Click(form, null, SaveIcon), Answer(DialogResult.OK));

        Assert.Equal(["Vul het webadres in dat je wilt blokkeren, bijvoorbeeld facebook.com."], said);
        var stored = ProfileStore.Load();
        Assert.Equal("Werk", stored.Selected);
        Assert.Equal(["www.reddit.com"], stored.Profiles.Single(p => p.Name == "Werk").Urls);
        // After the save, the profile picker selects the new profile.
        Assert.Equal("Werk", Find<ComboBox>(form).SelectedItem);
    }

    [Fact]
    public void UrlDialogRefusesATypoAndADuplicate()
    {
        Store(new ProfileSettings { Name = "Werk", Urls = ["facebook.com"] });
        var form = Open();
        void Type(Form dialog, string url) { Find<UnderlineTextBox>(dialog).Text = url; Click(dialog, null, "Add"); }

        // Steps go one per dialog in order. Each refusal raises a message box, answered with OK;
        // the URL dialog is then on top again. It counts as new because handled only remembers the
        // last dialog, so it gets the next step. said alternates label and message, which puts the
        // two refusals at indexes 1 and 3.
        var said = WithDialogs(() => Click(form, "Blocklist", "+ Add"),
            dialog => Type(dialog, "facebok"), Answer(DialogResult.OK),
            dialog => Type(dialog, "WWW.facebook.com/home"), Answer(DialogResult.OK),
            dialog => dialog.DialogResult = DialogResult.Cancel);

        Assert.Equal("Vul een webadres in, bijvoorbeeld facebook.com.", said[1]);
        Assert.Equal("Dit webadres staat al in de lijst.", said[3]);
        Assert.Equal(["facebook.com"], All(form).OfType<ListBox>().First().Items.Cast<string>());
    }

    [Fact]
    public void ImportNormalizesHostsSkipsRelativeProgramsAndCountsDuplicates()
    {
        Store(new ProfileSettings { Name = "Werk", Urls = ["youtube.com"] });
        // The import file sits beside the profile file, in a folder the tests already write to.
        var file = Path.Combine(Path.GetDirectoryName(ProfileStore.FilePath)!, "lijst.csv");
        // Three lines: a quoted URL, a host with a path and a bare host split by a comma and a
        // semicolon; a relative and an absolute program split by a tab; and a word that is
        // neither.
        File.WriteAllText(file, "\"https://www.YouTube.com/watch?v=1\", Reddit.com/r;reddit.com\nspel.exe\t/opt/spel/spel.exe\nniks\n");
        var form = Open();

        var said = WithDialogs(() => Click(form, "Blocklist", "Import from a file (.csv or .txt)"),
            picker =>
            {
                // The file picker is a form too: its editable combo box takes the path, and its
                // Open button confirms it. Any & mnemonic is stripped from the caption before
                // matching.
                All(picker).OfType<ComboBox>().First(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                All(picker).OfType<Button>().First(button => button.Text.Replace("&", "") == "Open").PerformClick();
            },
            Answer(DialogResult.OK));

        // The first list box holds websites and the second holds programs.
        var lists = All(form).OfType<ListBox>().ToList();
        Assert.Equal(["youtube.com", "reddit.com"], lists[0].Items.Cast<string>());
        Assert.Equal(["/opt/spel/spel.exe"], lists[1].Items.Cast<string>());
        // said[0] is what the file picker showed, so the import summary is the second entry.
        Assert.StartsWith("1 website(s) en 1 programma('s) toegevoegd.\r\n1 stond(en) al in de lijst.\r\n2 regel(s) overgeslagen", said[1]);
    }

    [Fact]
    public void RefusedScheduleChangesNeitherMemoryNorDisk()
    {
        Store(new ProfileSettings { Name = "Werk" });
        // The raw file text is kept to prove that the refused save writes nothing.
        var before = File.ReadAllText(ProfileStore.FilePath);
        var form = Open();
        Page(form, "Schedules");
        // Weekly with no day ticked is the case the save must refuse.
        Find<RadioButton>(form, "Weekly").Checked = true;
        NameBox(form).Text = "Week";

        var said = WithDialogs(() => Click(form, null, SaveIcon), Answer(DialogResult.OK));

        Assert.Equal(["Kies bij Weekly minstens één dag waarop het tijdblok loopt."], said);
        // The picker still lists only the stored profile and the new-profile entry, so nothing was
        // added in memory either.
        Assert.Equal(["Werk", "Profile aanmaken"], Find<ComboBox>(form).Items.Cast<string>());
        Assert.Equal(before, File.ReadAllText(ProfileStore.FilePath));
    }

    [Fact]
    public void AddsARuleAndRefusesOneWithTheSameSiteOnBothSides()
    {
        var form = Open();
        var page = Page(form, "Rules");
        // Each side of a rule has a kind box and a value box, block side first.
        var kinds = All(page).OfType<ComboBox>().ToList();
        var values = All(page).OfType<TextBox>().ToList();
        void Fill(string block, string when)
        {
            kinds[0].SelectedItem = kinds[1].SelectedItem = SegmentRule.Url;
            values[0].Text = block;
            values[1].Text = when;
        }

        Fill("reddit.com", "youtube.com");
        Click(form, "Rules", "+ Add Rule");
        // The second rule names reddit.com on both sides, once as a full URL, so the check must
        // treat both as the same site.
        Fill("reddit.com", "https://www.reddit.com/");
        var said = WithDialogs(() => Click(form, "Rules", "+ Add Rule"), Answer(DialogResult.OK));
        values[0].Text = values[1].Text = string.Empty;
        NameBox(form).Text = "Regels";
        WithDialogs(() => Click(form, null, SaveIcon), Answer(DialogResult.OK));

        Assert.StartsWith("Iets kan niet worden geblokkeerd zolang het zelf actief is.", said.Single());
        Assert.Equal(["Block reddit.com when youtube.com is open"], Find<RuleListView>(page).Items.Cast<ListViewItem>().Select(item => item.Text));
        var rule = ProfileStore.Load().Profiles.Single(p => p.Name == "Regels").Segments.Single();
        // Rule kinds are stored by their names.
        Assert.Equal(("reddit.com", "Url", "youtube.com", "Url"), (rule.Block, rule.BlockType, rule.When, rule.WhenType));
    }

    [Fact]
    public void DeletesTheSelectedProfileAfterConfirmationButNotTheNewProfileEntry()
    {
        // Thuis, shown once Werk is gone, is stored without an app list.
        Store(new ProfileSettings { Name = "Thuis", Apps = null! }, new ProfileSettings { Name = "Werk", Urls = ["reddit.com"] });
        var form = Open();
        var profiles = Find<ComboBox>(form);

        profiles.SelectedItem = "Profile aanmaken";
        // The new-profile entry cannot be deleted; a message box says so instead of asking.
        var refused = WithDialogs(() => Click(form, null, DeleteIcon), Answer(DialogResult.OK));
        profiles.SelectedItem = "Werk";
        // Answering the confirmation with Yes deletes Werk, and the form falls back to the
        // remaining profile.
        var asked = WithDialogs(() => Click(form, null, DeleteIcon), Answer(DialogResult.Yes));

        Assert.Equal(["Kies in de lijst het profiel dat je wilt verwijderen."], refused);
        Assert.Equal(["Wil je profiel 'Werk' verwijderen?"], asked);
        var stored = ProfileStore.Load();
        Assert.Equal("Thuis", stored.Selected);
        Assert.Equal(["Thuis"], stored.Profiles.Select(p => p.Name));
        Assert.Equal(["Thuis", "Profile aanmaken"], profiles.Items.Cast<string>());
        Assert.Equal("Thuis", profiles.SelectedItem);
        // Thuis shows an empty website list, and its null app list does not stop the form from
        // loading it.
        Assert.Empty(All(form).OfType<ListBox>().First().Items);
    }

    // --- helpers ---

    private static void Store(params ProfileSettings[] profiles) =>
        ProfileStore.Save(new ProfileFile { Selected = profiles[^1].Name, Profiles = [.. profiles] });

    /// <summary>
    /// Show, not ShowDialog, so the call returns and the test can go on clicking; the form is
    /// remembered for Dispose.
    /// </summary>
    private SystemConfigurationForm Open()
    {
        _form = new SystemConfigurationForm();
        _form.Show();
        return _form;
    }

    /// <summary>
    /// Depth-first walk with each control listed before its children. The tree is read again on
    /// every call, so controls created by a click are found.
    /// </summary>
    private static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(control => All(control).Prepend(control));

    /// <summary>
    /// Takes the first match in walk order, and throws when nothing matches, which fails the test.
    /// </summary>
    private static T Find<T>(Control root, string? text = null) where T : Control =>
        All(root).OfType<T>().First(control => text is null || control.Text == text);

    // The box for a new profile's name is the screen's first plain text box.
    private static TextBox NameBox(Form form) => All(form).OfType<TextBox>().First();

    private static TabPage Page(Form form, string title)
    {
        var page = Find<TabPage>(form, title);
        ((TabControl)page.Parent!).SelectedTab = page;
        return page;
    }

    /// <summary>
    /// A null page searches the whole form; otherwise that tab is selected first, as a user would
    /// do.
    /// </summary>
    private static void Click(Form form, string? page, string button) =>
        Find<Button>(page is null ? form : Page(form, page), button).PerformClick();

    /// <summary>
    /// Setting DialogResult on a modal form closes it, just as a button with that result would.
    /// </summary>
    private static Action<Form> Answer(DialogResult result) => box => box.DialogResult = result;

    // Runs act while a timer hands each dialog that comes on top, in turn, to the next step; returns what each of
    // those dialogs said (a message box its message, which Mono's keeps in msgbox_text; a form its first label).
    private static List<string> WithDialogs(Action act, params Action<Form>[] steps)
    {
        var said = new List<string>();
        var next = new Queue<Action<Form>>(steps);
        Form? handled = null;
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // The last open modal form is taken to be the one on top.
            var top = Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Modal);
            // Skipping the form just handled gives each dialog one step; once the steps run out,
            // later dialogs are left open.
            if (top is null || top == handled || next.Count == 0) return;
            handled = top;
            // The text comes from the message box's private field, otherwise from the first label,
            // otherwise from the title.
            said.Add(top.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(top) as string
                     ?? All(top).OfType<Label>().FirstOrDefault()?.Text ?? top.Text);
            var step = next.Dequeue();
            // The step is posted to the dialog's message loop, so the tick returns before the step
            // closes the dialog.
            top.BeginInvoke(() => step(top));
        };
        timer.Start();
        // act blocks while each modal dialog runs its own loop, and the timer keeps ticking inside
        // that loop; this is how steps reach dialogs opened by act.
        act();
        return said;
    }
}
