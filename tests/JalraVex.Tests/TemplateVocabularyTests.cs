/*
 * Tests MetadataTemplate.Apply on in-memory assets, and the template manager writing a stored
 * template to the selected files. It also covers the CVKC text parser and VocabularyPack lookups,
 * VocabPolicy's keyword expansions, VocabularyStore writing a term into a file, and the template
 * name prompt. Tests that write files read them back into a fresh MediaAsset through
 * MetadataService.ReadMetadataAsync, so they check what reached disk. The window tests use
 * AppState.Shared and clear its assets and selection first.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using JalraVex.Models;
using JalraVex.Services;
using JalraVex.Services.Vocabulary;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using JalraVex.AppCore;
using JalraVex.Views.Templates;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Xunit;

namespace JalraVex.Tests;

/// <summary>Template apply (placeholders, {empty}, keyword modes) and the controlled vocabulary
/// (text import, search, policies, apply to a file).</summary>
public class TemplateVocabularyTests
{
    /// <summary>
    /// Builds a new asset on each call, so one test's changes never reach another.
    /// </summary>
    private static MediaAsset Photo() => new()
    {
        Filename = "IMG_0042.jpg", IptcCaption = "old caption", IptcCity = "Bergen",
        IptcCredit = "Old credit", IptcKeywords = "boat, sea", IptcHierarchicalSubject = "Places|Bergen",
    };

    [Fact]
    public void Apply_ResolvesPlaceholders_ClearsOnEmpty_SkipsUnset_AppendsKeywords()
    {
        // Trace: {city} is Bergen and {filename} is IMG_0042.jpg without its extension, giving
        // "Bergen: IMG_0042". {empty} clears Caption, and the unset Credit keeps "Old credit".
        // Append adds only the new "harbour" to "boat, sea", and the hierarchy joins with "; ".
        var t = new MetadataTemplate
        {
            Headline = "{city}: {filename}", Caption = "{empty}", Source = "Agency",
            Keywords = "sea, harbour", HierarchicalSubject = "Events|Regatta", Mode = TemplateKeywordMode.Append,
        };
        var a = Photo();
        t.Apply(a);
        Assert.Equal("Bergen: IMG_0042", a.IptcHeadline);
        Assert.Equal("", a.IptcCaption);
        Assert.Equal("Old credit", a.IptcCredit);
        Assert.Equal("Agency", a.IptcSource);
        Assert.Equal("boat, sea, harbour", a.IptcKeywords);
        Assert.Equal("Places|Bergen; Events|Regatta", a.IptcHierarchicalSubject);
        // Applying a template marks the asset as needing a metadata write.
        Assert.True(a.IsMetadataDirty);
    }

    [Fact]
    public void Apply_Replace_And_EmptyKeywordsClear_CopyGetsNewId()
    {
        var a = Photo();
        // Replace drops the old keywords, and {empty} clears the hierarchy as well.
        new MetadataTemplate { Keywords = "harbour", HierarchicalSubject = "{empty}", Mode = TemplateKeywordMode.Replace }.Apply(a);
        Assert.Equal("harbour", a.IptcKeywords);
        Assert.Equal("", a.IptcHierarchicalSubject);

        var b = Photo();
        // {empty} clears keywords even in Append mode.
        new MetadataTemplate { Keywords = "{empty}", Mode = TemplateKeywordMode.Append }.Apply(b);
        Assert.Equal("", b.IptcKeywords);

        // FromAsset copies the asset's fields; Copy keeps them but gets a new Id, and Headline
        // stays null because Photo sets none.
        var t = MetadataTemplate.FromAsset(Photo(), "Mine");
        var copy = t.Copy();
        Assert.NotEqual(t.Id, copy.Id);
        Assert.Equal("Bergen", copy.City);
        Assert.Null(copy.Headline);
    }

    [AvaloniaFact]
    public async Task Manager_AppliesSavedTemplate_ToTheSelectedFiles()
    {
        var source = Photo();
        // The placeholder is stored as is in the template and resolved for each target file when
        // applied.
        source.IptcCaption = "Shot {filename}";
        var tpl = MetadataTemplate.FromAsset(source, "Harbour");
        TemplateStorage.Save(tpl);
        var state = AppState.Shared;
        state.DisplayMode = DisplayMode.Grid;   // the manager is used over the grid
        state.ClearSelection();
        state.Assets.Clear();
        var photos = new[] { MetadataTests.NewJpeg("one"), MetadataTests.NewJpeg("two") };
        // Selecting with additive keeps both photos selected, so Apply should report 2.
        foreach (var p in photos) { state.Assets.Add(p); state.Select(p, additive: true); }

        var owner = new Window();
        owner.Show();
        TemplateManagerWindow.Open(owner);
        var mgr = owner.OwnedWindows.OfType<TemplateManagerWindow>().Single();
        var list = mgr.GetLogicalDescendants().OfType<ListBox>().Single();
        list.SelectedItem = list.Items.OfType<MetadataTemplate>().Single(t => t.Id == tpl.Id);
        // The button is found by its text and clicked by raising ClickEvent directly.
        var apply = mgr.GetLogicalDescendants().OfType<Button>().Single(b => (b.Content as string) == "Apply to Selection");
        apply.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        var status = mgr.GetLogicalDescendants().OfType<TextBlock>().ToList();
        // Until waits because the apply finishes asynchronously before the status text appears.
        await MetadataTests.Until(() => status.Any(t => t.Text == "Applied to 2 photo(s)"));
        Assert.Contains(status, t => t.Text == "Applied to 2 photo(s)");
        mgr.Close();
        state.Assets.Clear();

        foreach (var p in photos)
        {
            // A fresh asset holding only the path reads back what was actually written.
            var r = new MediaAsset { FilePath = p.FilePath, Filename = p.Filename, FileExtension = "jpg" };
            await MetadataService.ReadMetadataAsync(r);
            Assert.Equal("Shot " + System.IO.Path.GetFileNameWithoutExtension(p.Filename), r.IptcCaption);
            Assert.Equal("Bergen", r.IptcCity);
            Assert.Equal("boat, sea", r.IptcKeywords);
        }
    }

    /// <summary>
    /// Tab depth sets nesting, braces mark a synonym of the term above, and square brackets mark an
    /// intermediate term. That gives 8 terms: Places, Europe, Norway, Bergen, Bjørgvin, Topics,
    /// Sailing and Yachting.
    /// </summary>
    private const string Cvkc =
        "Places\n\tEurope\n\t\tNorway\n\t\t\tBergen\n\t\t\t\t{Bjørgvin}\n[Topics]\n\tSailing\n\t\t{Yachting}\n";

    /// <summary>
    /// A BOM is put in front to check that the parser skips it.
    /// </summary>
    private static VocabularyPack Pack() => CvkcTextParser.Parse(Encoding.UTF8.GetBytes("\uFEFF" + Cvkc), "test");

    [Fact]
    public void Parser_BuildsNesting_Synonyms_Intermediates()
    {
        var p = Pack();
        Assert.Equal(8, p.Terms.Count);
        // The lowercase query still finds Bergen.
        var bergen = p.FindTerms("bergen").Single();
        Assert.Equal("Places › Europe › Norway › Bergen", p.Breadcrumb(bergen));
        Assert.Equal(new[] { "Bjørgvin" }, p.SynonymsOf(bergen.Id));
        var topics = p.Roots.Single(r => r.Term == "Topics");
        Assert.Equal(VocabFlag.Intermediate, topics.Flag);
        Assert.False(topics.IsWritable);
        // A synonym is found by search and resolves to its preferred term.
        var hit = p.Search("yacht").Single();
        Assert.Equal("Sailing", p.Resolve(hit).Term);
        // A pack survives its JSON form.
        Assert.Equal(p.Breadcrumb(bergen), VocabularyPack.FromJson(p.ToJson()).Breadcrumb(bergen));
    }

    [Fact]
    public void Policy_Modes()
    {
        var p = Pack();
        // Bjørgvin is a synonym, so Term mode writes its preferred term, Bergen. Path adds the
        // ancestors, and PathSynEnd appends synonyms after the path.
        var bergen = p.FindTerms("Bjørgvin").Single();
        Assert.Equal(new[] { "Bergen" }, VocabPolicy.Apply(p, bergen, VocabPolicyMode.Term).Keywords);
        Assert.Equal(new[] { "Places", "Europe", "Norway", "Bergen" }, VocabPolicy.Apply(p, bergen, VocabPolicyMode.Path).Keywords);
        Assert.Equal(new[] { "Places", "Europe", "Norway", "Bergen", "Bjørgvin" }, VocabPolicy.Apply(p, bergen, VocabPolicyMode.PathSynEnd).Keywords);
        var along = VocabPolicy.Apply(p, p.FindTerms("Sailing").Single(), VocabPolicyMode.PathSynAlong);
        // The keywords include the synonym but the hierarchy does not, while the intermediate
        // Topics appears in both.
        Assert.Equal(new[] { "Topics", "Sailing", "Yachting" }, along.Keywords);
        Assert.Equal("Topics|Sailing", along.HierarchicalSubject);
        // A wire name that is not known throws instead of falling back to a default.
        Assert.Throws<ArgumentException>(() => VocabPolicy.FromWire("paths"));
    }

    [Fact]
    public async Task Store_AppliesTermToPhotoFile()
    {
        var a = MetadataTests.NewJpeg("vocab");
        var store = VocabularyStore.Shared;
        store.Load(Pack());
        // Path mode gives four keywords, Places through Bergen, which the status reports as "Added
        // 4".
        store.PolicyMode = VocabPolicyMode.Path;
        var status = await store.ApplyToAssetAsync(store.Pack!.FindTerms("Bergen").Single(), a);
        Assert.StartsWith("Added 4", status);

        var r = new MediaAsset { FilePath = a.FilePath, Filename = a.Filename, FileExtension = "jpg" };
        await MetadataService.ReadMetadataAsync(r);
        // Keywords are stored comma-separated and the hierarchy pipe-separated.
        Assert.Equal("Places, Europe, Norway, Bergen", r.IptcKeywords);
        Assert.Equal("Places|Europe|Norway|Bergen", r.IptcHierarchicalSubject);
    }
    [AvaloniaFact]
    public void NamePrompt_RefusesBlankName_ReturnsTrimmedName()
    {
        var owner = new Window();
        owner.Show();
        // The dialog appears only after the dispatcher runs queued jobs.
        var task = JalraVex.Views.Templates.TemplateNamePrompt.AskAsync(owner, "Save as Template", "msg");
        Dispatcher.UIThread.RunJobs();
        var dlg = owner.OwnedWindows.Single();
        var panel = (StackPanel)dlg.Content!;
        var box = panel.Children.OfType<TextBox>().Single();
        // Found by layout: the last child of the content panel holds the buttons, and Save is the
        // last of them.
        var save = ((StackPanel)panel.Children.Last()).Children.OfType<Button>().Last();
        box.Text = "   ";
        Dispatcher.UIThread.RunJobs();
        Assert.False(save.IsEnabled);
        box.Text = " Regatta ";
        Dispatcher.UIThread.RunJobs();
        Assert.True(save.IsEnabled);
        save.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        // The task finishes once the click has been handled, and the name comes back trimmed.
        Assert.Equal("Regatta", task.Result);
    }
}
