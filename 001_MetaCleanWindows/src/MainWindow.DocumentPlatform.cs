/*
 * Builds the WPF views for the document cleaning workspace: a summary of the details removed from
 * a saved copy, and a selection panel of check boxes grouped into collapsible sections. The open
 * or closed state of each section is stored in _documentGroupExpansion. Its key is the report's
 * source hash, or "defaults:" plus the format, followed by the group name, so the state survives
 * each Render. Check boxes and section expanders are also recorded in _documentFieldAnchors and
 * _documentGroupExpanders. RevealDocumentGroup uses those records to open a section and scroll to
 * it once the redraw has finished. Shared helpers map a field to its display group and sort order,
 * split camel-case labels into words, and sort warnings into informational ones and others.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;

namespace MetaClean.Windows;

public partial class MainWindow
{
    #region Redesigned document workspace

    /// <summary>
    /// Shows only fields from the Before inspection whose ids appear in RemovedIds. Fields are
    /// grouped into cards, and a nested Grid switches between one and two columns as the width
    /// changes.
    /// </summary>
    private FrameworkElement DocumentRemovedDetails(DocumentCleanResult result)
    {
        // Embedded ids win over their category. Unknown categories go to "Other metadata". This
        // mapping is not the same as DocumentFieldGroup: for example, "content" becomes "Document
        // content" here.
        string Category(DocumentField field)=>
            field.Id.StartsWith("embedded.",StringComparison.Ordinal)?"Embedded photos":
            field.Category switch{"privacy"=>"Personal details","technical"=>"Dates & software",
                "descriptive"=>"Document details","credentials" or "ai"=>"AI & Content Credentials",
                "content"=>"Document content",_=>"Other metadata"};
        // An ordinal set makes each id lookup case-sensitive and collapses duplicate removed ids.
        var removed=result.RemovedIds.ToHashSet(StringComparer.Ordinal);
        // Rows keep their Before order, and the pill counts only these rows. A removed id that has
        // no Before field is not shown.
        var rows=result.Before.Fields.Where(f=>removed.Contains(f.Id)).ToArray();
        var panel=Stack(12,HorizontalAlignment.Stretch);
        panel.Children.Add(SectionHeader("What was removed","Every removal was checked in the saved copy.",Pill(DocumentCount(rows.Length,"detail","details"),Tone.Success)));
        var groups=new List<FrameworkElement>();
        // OrderBy is stable, so the other groups keep the order in which they first appear and the
        // photos card moves to the end.
        foreach(var group in rows.GroupBy(Category).OrderBy(g=>g.Key=="Embedded photos"?1:0))
        {
            var stack=Stack(10,HorizontalAlignment.Stretch);
            var heading=Text(group.Key,16,FontWeights.SemiBold,null,false);heading.Margin=new Thickness(0);stack.Children.Add(heading);
            if(group.Key=="Embedded photos")
            {
                var images=new List<FrameworkElement>();
                // Embedded fields are grouped by the second dot-separated segment of the id, for
                // example "embedded.K.author" gives "K". Ids without a second segment use the
                // whole id. An ordinal sort keeps the photo order fixed.
                foreach(var image in group.GroupBy(f=>f.Id.Split('.')
                    .ElementAtOrDefault(1)??f.Id).OrderBy(g=>g.Key,StringComparer.Ordinal))
                {
                    string name;
                    // The key is read as hex-encoded UTF-8 and only its file-name part is shown.
                    // Odd-length or non-hex keys make FromHexString throw, and the catch falls
                    // back to the first field's label up to its first '·'.
                    try{name=System.IO.Path.GetFileName(Encoding.UTF8.GetString(Convert.FromHexString(image.Key)));}
                    catch{name=image.First().Label.Split('·')[0].Trim();}
                    var imageStack=Stack(8,HorizontalAlignment.Stretch);
                    var imageHeading=Text(name,15,FontWeights.Medium);imageHeading.Margin=new Thickness(0);imageStack.Children.Add(imageHeading);
                    imageStack.Children.Add(DocumentFieldList(image,name));
                    images.Add(imageStack);
                }
                var imagesStack=Stack(8,HorizontalAlignment.Stretch);foreach(var image in images)imagesStack.Children.Add(image);stack.Children.Add(imagesStack);
            }
            else stack.Children.Add(DocumentFieldList(group));
            // Top alignment stops a shorter card from stretching to the height of its row
            // neighbour.
            groups.Add(new Border{Child=stack,Background=Theme.SurfaceAlt,CornerRadius=new CornerRadius(14),
                Padding=new Thickness(18),VerticalAlignment=VerticalAlignment.Top});
        }
        var arrangement=new Grid();foreach(var group in groups)arrangement.Children.Add(group);
        // previousColumns starts at 0, so this first call always builds rows and columns, using
        // the remembered count because nothing has been measured yet.
        var previousColumns=0;ArrangeDocumentRemovedDetails();
        // Render runs only when the measured column count differs from the remembered one. The
        // next build then starts with that count, so Settle returns false and the redraw does not
        // repeat.
        arrangement.Loaded+=(_,_)=>{if(SettleDocumentRemovedDetails())Render();};
        // Resizing rearranges the grid in place. Arrange returns early while the count stays the
        // same, and it does not update _documentRemovedColumns.
        arrangement.SizeChanged+=(_,_)=>ArrangeDocumentRemovedDetails();
        panel.Children.Add(arrangement);
        return panel;

        // One column when narrow, two side by side from 640 wide. Before the first measure the
        // window's last settled count is used, so a redraw starts in the layout it ends in.
        int Columns()=>arrangement.ActualWidth>0?(arrangement.ActualWidth>=640?2:1):_documentRemovedColumns;
        void ArrangeDocumentRemovedDetails()
        {
            // The count is clamped to the number of groups, with a minimum of 1. One group in a
            // wide window gives 1 column, and zero groups also give 1.
            var columns=Math.Min(Columns(),Math.Max(1,groups.Count));
            if(columns==previousColumns)return;
            previousColumns=columns;
            arrangement.ColumnDefinitions.Clear();arrangement.RowDefinitions.Clear();
            for(var c=0;c<columns;c++)arrangement.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
            // This is ceiling division: 5 groups in 2 columns gives (5+1)/2 = 3 rows.
            for(var r=0;r<(groups.Count+columns-1)/columns;r++)arrangement.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            for(var i=0;i<groups.Count;i++)
            {
                // Cards fill row by row: i=3 with 2 columns goes to row 1, column 1.
                Grid.SetRow(groups[i],i/columns);Grid.SetColumn(groups[i],i%columns);
                // Inner edges get 6 each, making a 12 gap between columns, and every row after the
                // first gets 12 on top. With 2 columns, i=2 gets left 0, top 12, right 6.
                groups[i].Margin=new Thickness(i%columns==0?0:6,i<columns?0:12,i%columns==columns-1?0:6,0);
            }
        }
        // Reports whether the measured layout differs from the remembered one; only then is a
        // redraw worth it, and the next one already starts right.
        bool SettleDocumentRemovedDetails()
        {
            // The measured count is taken before Arrange, using the same width rule as Columns.
            var measured=arrangement.ActualWidth>0?(arrangement.ActualWidth>=640?2:1):_documentRemovedColumns;
            ArrangeDocumentRemovedDetails();
            if(measured==_documentRemovedColumns)return false;
            _documentRemovedColumns=measured;
            return true;
        }
    }

    /// <summary>The column count the removed-details layout last settled on.</summary>
    private int _documentRemovedColumns=1;

    /// <summary>
    /// Builds the preset picker, the selected count, one expander per field group, a read-only list
    /// for details that cannot be removed, and the warnings and blockers. With defaults set, keys
    /// use the format instead of the source hash, photos are listed flat, and the read-only list is
    /// skipped. Each check box change calls selection.Toggle and then refresh.
    /// </summary>
    private FrameworkElement DocumentSelectionPanel(DocumentInspection report,DocumentSelection selection,Action refresh,
        bool enabled,bool defaults=false)
    {
        var panel=Stack(9,HorizontalAlignment.Stretch);panel.Margin=new Thickness(4,0,4,0);
        var disclosures=new List<Expander>();
        // One check box per detail. Each is registered as the anchor of its detail and of its
        // group, so revealing an exposure can scroll to it.
        void DocumentFieldChoices(StackPanel target,IEnumerable<DocumentField> fields,string? photoName=null)
        {
            foreach(var field in fields)
            {
                // Inside a photo, the photo name and any leading spaces or '·' are cut from the
                // label: "a.jpg · Author" with photo "a.jpg" becomes "Author".
                var label=HumanizeDocumentLabel(photoName is not null&&field.Label.StartsWith(photoName,StringComparison.Ordinal)
                    ?field.Label[photoName.Length..].TrimStart(' ','·'):field.Label);
                // The box is disabled when the whole panel is disabled or when the field is not
                // editable.
                var box=new CheckBox{IsChecked=selection.Contains(report,field),IsEnabled=enabled&&field.Editable,
                    Margin=new Thickness(0,2,0,2),VerticalContentAlignment=VerticalAlignment.Top,
                    Content=new TextBlock{FontFamily=Theme.TextFont,FontSize=13,TextWrapping=TextWrapping.Wrap,Inlines={
                        new Run(label){FontWeight=FontWeights.SemiBold,Foreground=Theme.Ink},
                        new Run(string.IsNullOrEmpty(field.Value)?"":"  ·  "+field.Value){Foreground=Theme.InkSecondary}}}};
                // Screen readers get the plain label, because the box content is a TextBlock made
                // of two runs.
                System.Windows.Automation.AutomationProperties.SetName(box,label);
                // The box's new checked state is passed to Toggle, and refresh then redraws the
                // panel from the updated selection.
                box.Click+=(_,_)=>{selection.Toggle(report,field.Id,box.IsChecked==true);refresh();};
                // The label anchor is found by RevealDocumentGroup. The group-name anchor is
                // overwritten by each field, so the last box of the group is the one kept.
                var anchor=report.SourceSha256+":"+DocumentFieldGroup(field);
                _documentFieldAnchors[anchor+":"+field.Label]=box;
                _documentFieldAnchors[anchor+":"+DocumentFieldGroup(field)]=box;
                target.Children.Add(box);
            }
        }
        var controls=Stack(9,HorizontalAlignment.Stretch);
        var row=new WrapPanel();
        var label=Text("Choose what to remove",14,FontWeights.Medium,null,false);label.VerticalAlignment=VerticalAlignment.Center;label.Margin=new Thickness(0,0,12,0);row.Children.Add(label);
        var presets=new ComboBox{ItemsSource=DocumentChoices.Presets,SelectedItem=selection.Preset,MinWidth=190,
            MinHeight=40,IsEnabled=enabled,Style=(Style)Application.Current.FindResource("PresetComboBoxStyle")};
        presets.SelectionChanged+=(_,_)=>{
            // Picking the item equal to DocumentChoices.Modified leaves the selection unchanged
            // and skips refresh.
            if(Equals(presets.SelectedItem,DocumentChoices.Modified))return;
            var chosen=(string)presets.SelectedItem!;
            // In defaults mode, or for a name outside Presets, only the preset name is stored; the
            // fields are not re-selected.
            if(!defaults&&DocumentChoices.Presets.Contains(chosen))selection.Select(chosen,report);
            else selection.Preset=chosen;
            refresh();
        };
        row.Children.Add(presets);controls.Children.Add(row);
        controls.Children.Add(Text(DocumentPresetExplanation(selection.Preset),12,color:Muted));
        panel.Children.Add(new Border{Child=controls,Background=Theme.SurfaceAlt,BorderBrush=Theme.Border,
            BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(10),Padding=new Thickness(14)});
        // Turning the list into a set means duplicate ids are counted once in the pill.
        var selected=selection.For(report).ToHashSet();
        var header=new Grid{Margin=new Thickness(0,6,0,2)};
        header.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
        header.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        header.Children.Add(defaults
            ?Text("These choices apply only if found in a new document.",12,FontWeights.Medium,Theme.InkSecondary)
            :Pill(selected.Count==1?"1 detail selected":$"{selected.Count} details selected",selected.Count>0?Tone.Accent:Tone.Neutral));
        var disclosureLinks=Row(16);
        disclosureLinks.Children.Add(InlineLink("Expand all",()=>SetDocumentGroups(disclosures,true)));
        disclosureLinks.Children.Add(InlineLink("Collapse all",()=>SetDocumentGroups(disclosures,false)));
        Grid.SetColumn(disclosureLinks,1);header.Children.Add(disclosureLinks);
        panel.Children.Add(header);
        // Gives each photo its own nested expander, keyed by the group key plus the photo key, so
        // each photo keeps its own open state. Adding them to disclosures lets "Expand all" reach
        // them too.
        FrameworkElement ImageTree(DocumentField[] fields)=>FindingsTree(fields.GroupBy(f=>f.Id.Split('.').ElementAtOrDefault(1)??f.Id).Select(images=>
        {
            var child=Stack(7,HorizontalAlignment.Stretch);
            string name;
            try{name=Path.GetFileName(Encoding.UTF8.GetString(Convert.FromHexString(images.Key)));}
            catch{name=images.First().Label.Split('·')[0].Trim();}
            DocumentFieldChoices(child,images,name);
            var key=(defaults?"defaults:"+report.Format:report.SourceSha256)+":Embedded images:"+images.Key;
            var found=DocumentFindingsExpander(key,name,images.Count(),images.Count(f=>selection.Contains(report,f)),child,false,false,true);
            disclosures.Add(found);return (FrameworkElement)found;
        }).ToArray());
        // These two groups are left out here. Non-editable fields that are sensitive or risky to
        // content appear in the read-only list further down.
        foreach(var group in report.Fields.Where(f=>DocumentFieldGroup(f) is not ("Image appearance · preserved" or "Review in original editor"))
            .GroupBy(DocumentFieldGroup).OrderBy(g=>DocumentGroupOrder(g.Key)))
        {
            var stack=Stack(4,HorizontalAlignment.Stretch);
            if(group.Key=="Embedded images")stack.Children.Add(Text(defaults
                ?"Apply these choices to supported JPEG and PNG photos when found."
                :"Select photo details to remove. Image appearance is preserved.",12,color:Muted));
            if(group.Key=="Content changes")stack.Children.Add(Text("These choices change document content. Presets keep them off; choose each one explicitly.",
                12,color:Muted));
            var key=(defaults?"defaults:"+report.Format:report.SourceSha256)+":"+group.Key;
            bool sensitiveOpen;
            // Only the per-document view splits photos into a tree. Defaults mode lists their
            // fields directly.
            if(group.Key=="Embedded images"&&!defaults)stack.Children.Add(ImageTree(group.ToArray()));
            else DocumentFieldChoices(stack,group);
            // Personal and AI groups start open unless a saved state says otherwise.
            sensitiveOpen=group.Key is "Personal details" or "AI & Content Credentials";
            var expander=DocumentFindingsExpander(key,group.Key,group.Count(),
                group.Count(f=>selection.Contains(report,f)),stack,sensitiveOpen,defaults);
            disclosures.Add(expander);panel.Children.Add(expander);
        }
        if(!defaults)
        {
            // Non-editable technical or descriptive fields are not listed here unless they carry a
            // content risk.
            var unavailable=report.Fields.Where(f=>
                !f.Editable&&DocumentFieldGroup(f)!="Image appearance · preserved"
                &&(f.ContentRisk||f.Category is "content" or "privacy" or "ai" or "credentials")).ToArray();
            if(unavailable.Length>0)
            {
                var content=Stack(6,HorizontalAlignment.Stretch);
                content.Children.Add(Overline("Review in the original app"));
                foreach(var field in unavailable)
                {
                    var line=new TextBlock{FontFamily=Theme.TextFont,FontSize=12,Foreground=Theme.InkSecondary,
                        TextWrapping=TextWrapping.Wrap};
                    line.Inlines.Add(new Run(HumanizeDocumentLabel(field.Label)){FontWeight=FontWeights.SemiBold,Foreground=Theme.Ink});
                    // A null Reason is replaced by the generic explanation.
                    line.Inlines.Add(new Run("  ·  "+field.Value+" — "+(field.Reason??"This detail cannot be safely removed by this version.")));
                    content.Children.Add(line);
                }
                var panelRow=InsetCard(content,14);
                panelRow.Margin=new Thickness(0,8,0,0);panel.Children.Add(panelRow);
            }
        }
        if(report.Fields.Length==0)panel.Children.Add(Text("No supported document details were detected by this check.",13,color:Muted));
        // Warnings that start with this text are hidden from the list.
        foreach(var warning in report.Warnings.Where(w=>!w.StartsWith(
            "Embedded JPEG/PNG photo metadata is inspected when the bundled photo tool is available.",
            StringComparison.Ordinal)))
            panel.Children.Add(Text(warning,12,color:DocumentWarningIsInformational(warning)?Muted:Orange));
        // Each blocker is inserted at index 0, so blockers end up above everything else and in
        // reverse order.
        foreach(var blocker in report.Blockers)
            panel.Children.Insert(0,Text(blocker,12,FontWeights.Medium,Orange));
        return panel;
    }

    /// <summary>
    /// Works as a toggle: a second call with the same file and label closes that exposure. Opening
    /// a new exposure on the same file first collapses the groups of the previous one. The scroll
    /// offset is saved before Render so the redraw keeps the position.
    /// </summary>
    private void RevealDocumentGroup(DocumentItem item,string label)
    {
        var group=DocumentGroupForExposure(label);
        if(group==null)return;
        // True when this exposure is already open, which means the call should close it.
        var revealed=_documentOpenedExposure is {} opened&&opened.Item1==item.Path&&opened.Item2==label;
        // This also runs on a closing call, so the group being closed is collapsed here.
        if(_documentOpenedExposure is {} open&&open.Item1==item.Path&&DocumentGroupForExposure(open.Item2) is {} collapsed)
            foreach(var key in DocumentExpandedGroupKeys(collapsed))_documentGroupExpansion[key]=false;
        _documentOpenedExposure=revealed?null:(item.Path,label);
        if(!revealed)foreach(var key in DocumentExpandedGroupKeys(group))_documentGroupExpansion[key]=true;
        _documentScrollOffset=_documentScroll?.VerticalOffset??_documentScrollOffset;Render();
        if(revealed)return;
        var anchor=item.Report.SourceSha256+":"+group;
        // ContextIdle defers the work until the redraw has been laid out. The inner Background
        // call scrolls again after the newly expanded group has been measured.
        Dispatcher.BeginInvoke(()=>{
            if(_documentExpanders.TryGetValue("file:"+item.Path,out var file))
            {file.IsExpanded=true;file.BringIntoView();}
            if(_documentGroupExpanders.TryGetValue(anchor,out var expander))
            {
                expander.IsExpanded=true;
                Dispatcher.BeginInvoke(()=>expander.BringIntoView(),System.Windows.Threading.DispatcherPriority.Background);
            }
            // The lookup uses the exposure label, which must match field.Label exactly, with the
            // group anchor as prefix.
            if(_documentFieldAnchors.TryGetValue(anchor+":"+label,out var element))
                element.BringIntoView();
        },System.Windows.Threading.DispatcherPriority.ContextIdle);
    }


    /// <summary>
    /// Neither ContentRisk nor the "content" category makes a field sensitive here.
    /// </summary>
    private static bool DocumentFieldIsSensitive(DocumentField field)=>
        field.Category is "privacy" or "credentials" or "ai";

    /// <summary>
    /// The presets not named here, including the Modified marker, fall through to the default
    /// explanation.
    /// </summary>
    private static string DocumentPresetExplanation(string preset)=>preset switch
    {
        "AI & credentials"=>"Remove supported explicit AI-origin details and Content Credentials.",
        "Privacy"=>"Remove personal details from the document and supported photos inside it. Keep comments "
            +"and document content.",
        "All metadata"=>"Remove all detected metadata details that this version can safely clean. "
            +"Comments and document content stay unchanged.",
        _=>"Only checked details are removed. Content changes require individual choices."
    };

    /// <summary>
    /// The 34-pixel left padding indents photo expanders under their group heading.
    /// </summary>
    private static FrameworkElement FindingsTree(IReadOnlyList<FrameworkElement> rows)
    {
        var tree=Stack(6,HorizontalAlignment.Stretch);
        foreach(var row in rows)tree.Children.Add(row);
        return new Border{Child=tree,Padding=new Thickness(34,0,0,4)};
    }

    /// <summary>
    /// A saved expansion state overrides the expanded argument. Registering the expander under its
    /// key lets RevealDocumentGroup find it, and a later expander with the same key replaces it.
    /// </summary>
    private Expander DocumentFindingsExpander(string key,string title,int found,int selected,FrameworkElement content,
        bool expanded,bool available=false,bool nested=false)
    {
        var header=new WrapPanel{Orientation=Orientation.Horizontal};
        var heading=Text(title,nested?13:15,nested?FontWeights.Medium:FontWeights.SemiBold);
        heading.Margin=new Thickness(0,0,12,0);header.Children.Add(heading);
        var counts=Text(found+" "+(available?"available":"found")+" · "+selected+" selected",11,color:Muted);
        counts.Margin=new Thickness(0,2,0,0);header.Children.Add(counts);
        content.Margin=new Thickness(0,0,10,9);
        // Direct TextBlock children get a 34-pixel left margin so they line up with the check box
        // text. ToArray takes a snapshot because Children is changed inside the loop.
        if(content is StackPanel rows)foreach(var label in rows.Children.OfType<TextBlock>().ToArray())
        {
            var index=rows.Children.IndexOf(label);rows.Children.RemoveAt(index);
            label.Margin=new Thickness(34,label.Margin.Top,0,label.Margin.Bottom);
            rows.Children.Insert(index,label);
        }
        var expander=new Expander{Template=DocumentFindingsTemplate,HorizontalAlignment=HorizontalAlignment.Stretch,
            Background=Theme.SurfaceAlt,Margin=new Thickness(0),Padding=new Thickness(0),Header=header,Content=content,
            IsExpanded=_documentGroupExpansion.TryGetValue(key,out var open)?open:expanded,
            HorizontalContentAlignment=HorizontalAlignment.Stretch};
        _documentGroupExpanders[key]=expander;
        // Expanded and Collapsed are routed events, so nested photo expanders raise them through
        // this one too. Without the source check, opening a photo would mark its parent group as
        // open or closed.
        expander.Expanded+=(_,e)=>{if(ReferenceEquals(e.OriginalSource,expander))_documentGroupExpansion[key]=true;};
        expander.Collapsed+=(_,e)=>{if(ReferenceEquals(e.OriginalSource,expander))_documentGroupExpansion[key]=false;};
        return expander;
    }

    /// <summary>
    /// The first pass splits an acronym from the word after it, so "GPSLatitude" becomes "GPS
    /// Latitude". The second splits lower-case or digit followed by upper-case, so "LastModifiedBy"
    /// becomes "Last Modified By".
    /// </summary>
    private static string HumanizeDocumentLabel(string label)=>
        System.Text.RegularExpressions.Regex.Replace(System.Text.RegularExpressions.Regex.Replace(
            label,"([A-Z]+)([A-Z][a-z])","$1 $2"),"([a-z0-9])([A-Z])","$1 $2");

    /// <summary>
    /// The order of checks decides the group. Non-editability is tested first, so a non-editable
    /// embedded field goes to review. ContentRisk is tested before the embedded prefix, so a risky
    /// embedded field goes to "Content changes".
    /// </summary>
    private static string DocumentFieldGroup(DocumentField field)
    {
        if(!field.Editable&&string.Equals(field.Reason,
            "Preserved: orientation, dimensions or color settings can affect appearance",StringComparison.Ordinal))
            return "Image appearance · preserved";
        if(!field.Editable)return "Review in original editor";
        if(field.ContentRisk||field.Category=="content")return "Content changes";
        if(field.Id.StartsWith("embedded.",StringComparison.Ordinal))return "Embedded images";
        return field.Category switch
        {
            "credentials" or "ai"=>"AI & Content Credentials",
            "privacy"=>"Personal details",
            "technical"=>"Dates & software",
            "custom"=>"Other metadata",
            _=>"Document details"
        };
    }

    /// <summary>
    /// Unknown group names sort last with 8.
    /// </summary>
    private static int DocumentGroupOrder(string group)=>group switch
    {
        "Personal details"=>0,
        "Dates & software"=>1,
        "Document details"=>2,
        "AI & Content Credentials"=>3,
        "Embedded images"=>4,
        "Other metadata"=>5,
        "Content changes"=>6,
        "Review in original editor"=>7,
        _=>8
    };

    /// <summary>
    /// Warnings that match one of these prefixes are drawn muted, and all other warnings are drawn
    /// orange.
    /// </summary>
    private static bool DocumentWarningIsInformational(string warning)=>
        warning.StartsWith("Embedded images and attachments are preserved",StringComparison.Ordinal)
        ||warning.StartsWith("Embedded media and attachments are preserved",StringComparison.Ordinal)
        ||warning.StartsWith("Only supported document-level metadata is inspected",StringComparison.Ordinal)
        ||warning.StartsWith("RDF metadata and embedded subdocuments are preserved",StringComparison.Ordinal)
        ||warning.StartsWith("Legacy Office support removes document properties only",StringComparison.Ordinal);

    /// <summary>
    /// Does nothing while a clean or prompt is running, or when the tab is already active. The
    /// scroll offset is saved and the scroll reference dropped so the new tab can restore the
    /// position. No Render is called here.
    /// </summary>
    private void SwitchDocumentWorkspace(string tab)
    {
        if(_documentBusy||_documentPromptWorking||_documentTab==tab)return;
        _documentScrollOffset=_documentScroll?.VerticalOffset??_documentScrollOffset;_documentScroll=null;
        _documentTab=tab;_documentBrowserFocusPath=null;
    }

    #endregion
}
