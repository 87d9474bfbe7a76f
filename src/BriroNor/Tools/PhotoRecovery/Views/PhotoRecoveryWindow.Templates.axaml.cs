/*
 * Builds, in code, the Avalonia controls the window uses as templates: a header with an icon badge
 * and two text lines, a bound label, a virtualizing list panel, and a horizontal row of photo
 * tiles. Each builder binds by property name to whatever DataContext the control receives, so the
 * names are only checked at runtime. The photo row combines its panel builder with BuildPhotoTile
 * for each PhotoItemVm.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using BriroNor.Tools.PhotoRecovery.ViewModels;

namespace BriroNor.Tools.PhotoRecovery.Views;

public partial class PhotoRecoveryWindow : Window
{
    /// <summary>Header row: an icon badge beside a bold title and a muted subtitle.</summary>
    private static Control BuildHeader()
    {
        var icon = new PathIcon
        {
            Width = 20,
            Height = 20,
        };
        // Binding paths are resolved against the SourceOption DataContext at runtime; the build does
        // not check them.
        icon.Bind(PathIcon.DataProperty, new Binding("IconData"));

        var badge = new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(0, 0, 14, 0),
            Child = icon,
        };
        // Style classes such as iconbadge and muted change the look only where a matching style
        // selector exists; no background or colour is set here.
        badge.Classes.Add("iconbadge");

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 14.5,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var subtitle = new TextBlock
        {
            FontSize = 12,
        };
        subtitle.Bind(TextBlock.TextProperty, new Binding("Details"));
        subtitle.Classes.Add("muted");

        var texts = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The badge stays in column 0 (Auto), which takes its 40-pixel width plus the 14-pixel
        // right margin, 54 in all; the texts fill the star column that is left.
        Grid.SetColumn(texts, 1);
        texts.Children.Add(title);
        texts.Children.Add(subtitle);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
            },
            Margin = new Thickness(2, 4, 2, 4),
        };
        grid.Children.Add(badge);
        grid.Children.Add(texts);
        return grid;
    }

    /// <summary>A single bound text label.</summary>
    private static Control BuildLabel()
    {
        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        return label;
    }

    /// <summary>Virtualizing items panel for long lists.</summary>
    private static Panel BuildListPanel()
    {
        // Creates containers only for items near the viewport, so long lists don't build every row
        // up front.
        return new VirtualizingStackPanel();
    }

    /// <summary>A horizontal row of found photos.</summary>
    private static Control BuildPhotoRow()
    {
        // FuncTemplate calls BuildPhotoRowPanel for each row, so every ItemsControl gets its own
        // panel; one Panel instance can't have two parents.
        var row = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(BuildPhotoRowPanel),
            ItemTemplate = new FuncDataTemplate<PhotoItemVm>((_, _) => BuildPhotoTile()),
        };
        // The item argument passed to the template is ignored, so each tile must pick up its
        // PhotoItemVm through its own bindings.
        row.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
        return row;
    }

    /// <summary>Items panel of a photo row: horizontal, spaced and padded.</summary>
    private static Panel BuildPhotoRowPanel()
    {
        // With three tiles, the two 8-pixel gaps add 16 pixels of width, plus 4 pixels of margin
        // on each side.
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(4),
        };
    }
}
