/*
 * Builds the Avalonia data templates that MainView uses to show list items in code, as bound text
 * lines and bordered cards. Each template ignores its arguments and creates a new control tree
 * every time it is called. The bindings there resolve against the data context that the hosting
 * items control gives each generated control. Both card builders start from the same bordered base
 * and fill it with text blocks made by the shared text helper.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

namespace IxveVio.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// These are static, so one template instance serves every list that uses it, and each call
    /// still returns new controls.
    /// </summary>
    private static readonly IDataTemplate NameTemplate =
        new FuncDataTemplate<object>((_, _) => CreateBoundText(new Binding("Name")));

    private static readonly IDataTemplate EntryCardTemplate =
        new FuncDataTemplate<object>((_, _) => CreateEntryCard());

    private static readonly IDataTemplate DetailCardTemplate =
        new FuncDataTemplate<object>((_, _) => CreateDetailCard());

    private static readonly IDataTemplate TitleTemplate =
        new FuncDataTemplate<object>((_, _) => CreateBoundText(new Binding("Title")));

    private static readonly IDataTemplate LabelTemplate =
        new FuncDataTemplate<object>((_, _) => CreateBoundText(new Binding("Label")));

    private static TextBlock CreateBoundText(IBinding binding, string? styleClass = null)
    {
        var text = new TextBlock();
        if (styleClass is not null)
        {
            text.Classes.Add(styleClass);
        }

        // The binding has no source, so it reads the inherited DataContext, which is the item
        // being displayed.
        text.Bind(TextBlock.TextProperty, binding);
        return text;
    }

    private static Border CreateCardBorder()
    {
        return new Border
        {
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(10),
        };
    }

    // Card with a heading, two captions (the second a start time) and a value
    // right-aligned in its own column.
    private static Border CreateEntryCard()
    {
        var card = CreateCardBorder();
        // Binding to the resource observable lets the background resolve once the card is in the
        // tree and follow later resource or theme changes.
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("CardBackgroundBrush"));

        // "*,Auto" gives the value column only the width it needs, and the text stack fills the
        // rest.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        card.Child = grid;

        var texts = new StackPanel();
        grid.Children.Add(texts);
        texts.Children.Add(CreateBoundText(
            new Binding("Category") { TargetNullValue = "Allgemein" }, "dragon-list-header-text"));
        texts.Children.Add(CreateBoundText(new Binding("Description"), "dragon-caption"));
        texts.Children.Add(CreateBoundText(
            new Binding("Start") { StringFormat = "{0:HH:mm}" }, "dragon-caption"));

        var value = CreateBoundText(new Binding("Value"), "dragon-body");
        Grid.SetColumn(value, 1);
        value.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(value);

        return card;
    }

    // Card styled through the "dragon-card" class with a heading and two captions.
    private static Border CreateDetailCard()
    {
        var card = CreateCardBorder();
        // The look comes from the style class here, not from a resource binding as in the entry
        // card.
        card.Classes.Add("dragon-card");

        var texts = new StackPanel();
        card.Child = texts;
        texts.Children.Add(CreateBoundText(new Binding("Title"), "dragon-list-header-text"));
        texts.Children.Add(CreateBoundText(new Binding("Subtitle"), "dragon-caption"));
        texts.Children.Add(CreateBoundText(new Binding("Detail"), "dragon-caption"));

        return card;
    }
}
