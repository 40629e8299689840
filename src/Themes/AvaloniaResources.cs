/*
 * Builds a set of Avalonia styles and appends them to a supplied Styles collection. Most styles
 * match a control type plus a style class that starts with "dragon-", and a few have no class and
 * apply to every ComboBoxItem, ScrollViewer, Expander or CheckBox in scope. Nearly every colour is
 * a DynamicResourceExtension lookup by brush key, so the brushes must be defined as resources
 * elsewhere and can change at runtime without rebuilding these styles. The only fixed brushes are
 * transparent fills and one hover tint. Base styles are followed by :pointerover, :focus,
 * :readonly, :selected and :disabled variants, and some selectors reach into control templates by
 * part name.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace IxveVio.Themes {
    public partial class AvaloniaResources {
        /// <summary>
        /// Appends styles in a fixed order, because Avalonia gives a later matching style priority
        /// over an earlier one for the same property. The Button and TextBox state styles come
        /// after their base styles so that they win while their pseudo-class is active. Nothing is
        /// checked for duplicates, so a second call on the same collection adds every style again.
        /// </summary>
        public static void PopulateDragonTheme(IServiceProvider serviceProvider, Styles styles) {
            // Page heading text uses the primary text brush at size 22 with SemiBold weight. The
            // negative letter spacing of -0.3 pulls the glyphs slightly closer together at this
            // large size.
            styles.Add(new Style(x => x.OfType<TextBlock>().Class("dragon-page-title")) {
                Setters = {
                    new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush")),
                    new Setter(TextBlock.FontSizeProperty, 22d),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(TextBlock.LetterSpacingProperty, -0.3d)
                }
            });
            // Caption text sets only colour and size 13, so its weight and margin come from
            // defaults or other styles.
            styles.Add(new Style(x => x.OfType<TextBlock>().Class("dragon-caption")) {
                Setters = {
                    new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextCaptionBrush")),
                    new Setter(TextBlock.FontSizeProperty, 13d)
                }
            });
            // Section headings use the accent brush at a small size of 11 with wide 0.8 letter
            // spacing. Thickness(0,0,0,4) adds a 4-unit margin below the heading only, which
            // separates it from the content under it.
            styles.Add(new Style(x => x.OfType<TextBlock>().Class("dragon-section-title")) {
                Setters = {
                    new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("AccentBrush")),
                    new Setter(TextBlock.FontSizeProperty, 11d),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(TextBlock.LetterSpacingProperty, 0.8d),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 4))
                }
            });
            // The label margin is reset to 0 and the label is centred vertically. Beside a taller
            // control in the same row, such as a 36-high input, the label therefore sits at the
            // middle of the row.
            styles.Add(new Style(x => x.OfType<TextBlock>().Class("dragon-label")) {
                Setters = {
                    new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush")),
                    new Setter(TextBlock.FontSizeProperty, 13d),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.Medium),
                    new Setter(Layoutable.MarginProperty, new Thickness(0)),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
                }
            });
            // Body text changes only its colour and keeps the default font size and weight.
            styles.Add(new Style(x => x.OfType<TextBlock>().Class("dragon-body")) {
                Setters = {
                    new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextBodyBrush"))
                }
            });
            // Text for list headers; the dragon-list-header Border further down provides the
            // background behind it.
            styles.Add(new Style(x => x.OfType<TextBlock>().Class("dragon-list-header-text")) {
                Setters = {
                    new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush")),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold)
                }
            });
            // A filled chip button uses the brand header brush and TextOnBrandBrush for its text.
            // Thickness(10, 8) gives 10 on the left and right and 8 on the top and bottom.
            // MinWidth and MinHeight of 36 keep a chip with short or icon-only content at least 36
            // by 36.
            styles.Add(new Style(x => x.OfType<Button>().Class("dragon-chip")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("BrandHeaderBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextOnBrandBrush")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 8)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0)),
                    new Setter(TemplatedControl.FontSizeProperty, 13d),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium),
                    new Setter(Layoutable.MinWidthProperty, 36d),
                    new Setter(Layoutable.MinHeightProperty, 36d)
                }
            });
            // Hover style for dragon-chip, added after the base style so that its brushes win
            // while the pointer is over the button. Foreground is set again to the same brush the
            // base style uses.
            styles.Add(new Style(x => x.OfType<Button>().Class("dragon-chip").Class(":pointerover")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("BrandPrimaryHoverBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextOnBrandBrush"))
                }
            });
            // The fill is fully transparent, so the parent's brand background shows through. The
            // 1px outline in TextOnBrandBrush is the only thing that marks the button's edge.
            styles.Add(new Style(x => x.OfType<Button>().Class("dragon-chip-on-brand")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextOnBrandBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("TextOnBrandBrush")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 8)),
                    new Setter(TemplatedControl.FontSizeProperty, 13d)
                }
            });
            // On hover, the transparent fill is replaced by a fixed uint colour brush rather than
            // a resource lookup. Unlike the DynamicResourceExtension brushes, this tint does not
            // follow resource changes.
            styles.Add(new Style(x => x.OfType<Button>().Class("dragon-chip-on-brand").Class(":pointerover")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x22FFFFFFu))
                }
            });
            // Link-style button with a transparent fill and no border, so only the accent-coloured
            // text shows. Padding of 4 on every side leaves a small clickable margin around the
            // text. No hover or disabled style is added for this class.
            styles.Add(new Style(x => x.OfType<Button>().Class("dragon-link")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AccentBrush")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(4)),
                    new Setter(TemplatedControl.FontSizeProperty, 13d)
                }
            });
            // Action button with the same brushes, border and corner radius as dragon-chip. It has
            // wider padding (14 horizontal, 8 vertical) and no minimum size, so its size follows
            // its content.
            styles.Add(new Style(x => x.OfType<Button>().Class("dragon-action")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("BrandHeaderBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextOnBrandBrush")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 8)),
                    new Setter(TemplatedControl.FontSizeProperty, 13d),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium)
                }
            });
            // Hover changes only the background, and the foreground from the base style stays in
            // place.
            styles.Add(new Style(x => x.OfType<Button>().Class("dragon-action").Class(":pointerover")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("BrandPrimaryHoverBrush"))
                }
            });
            // Selectors.Or lets one style match either a disabled dragon-action or a disabled
            // dragon-chip. dragon-chip-on-brand and dragon-link are not part of this selector, so
            // it does not dim them.
            styles.Add(new Style(x => Selectors.Or(
                x.OfType<Button>().Class("dragon-action").Class(":disabled"),
                x.OfType<Button>().Class("dragon-chip").Class(":disabled"))) {
                // Opacity 0.4 dims the background, border and content together, so whichever
                // background the other styles applied appears faded.
                Setters = {
                    new Setter(Visual.OpacityProperty, 0.4d)
                }
            });
            // Text input with a 1px outline, corner radius 8 and MinHeight 36, the same minimum
            // size as dragon-chip. Its foreground uses TextSecondaryBrush, the same brush as
            // dragon-label.
            styles.Add(new Style(x => x.OfType<TextBox>().Class("dragon-input")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("InputBackgroundBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("BorderBrush")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 8)),
                    new Setter(TemplatedControl.FontSizeProperty, 13d),
                    new Setter(Layoutable.MinHeightProperty, 36d)
                }
            });
            // Hover changes only the outline colour.
            styles.Add(new Style(x => x.OfType<TextBox>().Class("dragon-input").Class(":pointerover")) {
                Setters = {
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("BorderHoverBrush"))
                }
            });
            // Focus recolours the outline with the accent brush and swaps the fill. This style is
            // added after the hover style, so it decides BorderBrush when a focused box is also
            // under the pointer.
            styles.Add(new Style(x => x.OfType<TextBox>().Class("dragon-input").Class(":focus")) {
                Setters = {
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("AccentBrush")),
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("InputBackgroundFocusBrush"))
                }
            });
            // Read-only is the last TextBox style, so its background, border and foreground
            // override both hover and focus when they match together. The outline uses
            // CardBackgroundBrush, the fill of dragon-card, so inside a card the border has the
            // card's own colour.
            styles.Add(new Style(x => x.OfType<TextBox>().Class("dragon-input").Class(":readonly")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("InputBackgroundReadonlyBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("CardBackgroundBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("InputForegroundReadonlyBrush"))
                }
            });
            // ComboBox version of dragon-input, with vertical padding of 6 instead of 8. These
            // setters apply to the ComboBox itself, while the styles that follow set the
            // template's Border named "Background" directly.
            styles.Add(new Style(x => x.OfType<ComboBox>().Class("dragon-input")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("InputBackgroundBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("BorderBrush")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 6)),
                    new Setter(TemplatedControl.FontSizeProperty, 13d),
                    new Setter(Layoutable.MinHeightProperty, 36d)
                }
            });
            // Template() moves the match into the ComboBox's control template, to its Border named
            // "Background". The hover outline colour is set on that part instead of on the
            // ComboBox property.
            styles.Add(new Style(x => x.OfType<ComboBox>().Class("dragon-input").Class(":pointerover").Template().OfType<Border>().Name("Background")) {
                Setters = {
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BorderHoverBrush"))
                }
            });
            // Targets the same template Border and gives it the accent brush while the ComboBox
            // has focus.
            styles.Add(new Style(x => x.OfType<ComboBox>().Class("dragon-input").Class(":focus").Template().OfType<Border>().Name("Background")) {
                Setters = {
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("AccentBrush"))
                }
            });
            // Sets fill, outline, thickness and radius on the template's "Background" Border with
            // no pseudo-class, using the same values given to the ComboBox itself.
            styles.Add(new Style(x => x.OfType<ComboBox>().Class("dragon-input").Template().OfType<Border>().Name("Background")) {
                Setters = {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("InputBackgroundBrush")),
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BorderBrush")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(8))
                }
            });
            // Styles every Border inside the PART_Popup popup of the template with the popup
            // background, a 1px outline, radius 8 and padding 4. Descendant() matches at any
            // depth, so Borders nested inside the popup content get these setters as well.
            styles.Add(new Style(x => x.OfType<ComboBox>().Class("dragon-input").Template().OfType<Popup>().Name("PART_Popup").Descendant().OfType<Border>()) {
                Setters = {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("PopupBackgroundBrush")),
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BorderBrush")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
                    new Setter(Decorator.PaddingProperty, new Thickness(4))
                }
            });
            // Has no class filter, so it applies to every ComboBoxItem in the scope these styles
            // are added to, including items of ComboBoxes without dragon-input.
            styles.Add(new Style(x => x.OfType<ComboBoxItem>()) {
                Setters = {
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush")),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 8)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6))
                }
            });
            // Sets the Background of the ContentPresenter inside the item's template directly,
            // instead of the ComboBoxItem's own Background.
            styles.Add(new Style(x => x.OfType<ComboBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>()) {
                Setters = {
                    new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("ListHoverBrush"))
                }
            });
            // Selected item background. This style is added after the hover style, so a selected
            // item under the pointer shows ListSelectedBrush.
            styles.Add(new Style(x => x.OfType<ComboBoxItem>().Class(":selected").Template().OfType<ContentPresenter>()) {
                Setters = {
                    new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("ListSelectedBrush"))
                }
            });
            // Uses the same padding (10,6) and radius 8 as the ComboBox input but sets no
            // MinHeight. MaxDropDownHeight limits the suggestion list to 260. MinimumPrefixLength
            // 0 means suggestions can be offered before any characters are typed.
            styles.Add(new Style(x => x.OfType<AutoCompleteBox>().Class("dragon-input")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("InputBackgroundBrush")),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("BorderBrush")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 6)),
                    new Setter(TemplatedControl.FontSizeProperty, 13d),
                    new Setter(AutoCompleteBox.MaxDropDownHeightProperty, 260d),
                    new Setter(AutoCompleteBox.MinimumPrefixLengthProperty, 0)
                }
            });
            // Card container with a 1px outline, a large radius of 12 and padding 14. The margin
            // is reset to 0, so the parent layout decides the spacing between cards.
            styles.Add(new Style(x => x.OfType<Border>().Class("dragon-card")) {
                Setters = {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("CardBackgroundBrush")),
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BorderBrush")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(12)),
                    new Setter(Decorator.PaddingProperty, new Thickness(14)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0))
                }
            });
            // Looks the same as dragon-card but uses padding 12 and sets no margin, so any margin
            // comes from elsewhere.
            styles.Add(new Style(x => x.OfType<Border>().Class("dragon-footer")) {
                Setters = {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("CardBackgroundBrush")),
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BorderBrush")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(12)),
                    new Setter(Decorator.PaddingProperty, new Thickness(12))
                }
            });
            // Row wrapper with a transparent fill and zero border, padding and margin, so it adds
            // no drawing or spacing of its own.
            styles.Add(new Style(x => x.OfType<Border>().Class("dragon-option-row")) {
                Setters = {
                    new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)),
                    new Setter(Border.BorderThicknessProperty, new Thickness(0)),
                    new Setter(Decorator.PaddingProperty, new Thickness(0)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0))
                }
            });
            // List header band where only the bottom edge gets a 1px line (Thickness(0,0,0,1)),
            // which divides the header from the rows below.
            styles.Add(new Style(x => x.OfType<Border>().Class("dragon-list-header")) {
                Setters = {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("CardHeaderBackgroundBrush")),
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BorderBrush")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1)),
                    new Setter(Decorator.PaddingProperty, new Thickness(12))
                }
            });
            // List rows set no background, so the parent's background shows through. A 1px bottom
            // line in ListRowBorderBrush separates each row from the next.
            styles.Add(new Style(x => x.OfType<Border>().Class("dragon-list-row")) {
                Setters = {
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("ListRowBorderBrush")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1)),
                    new Setter(Decorator.PaddingProperty, new Thickness(12))
                }
            });
            // Separator drawn as a 1-high strip filled by SeparatorBrush, with 4 units of space
            // above and below from Thickness(0, 4).
            styles.Add(new Style(x => x.OfType<Separator>().Class("dragon-separator")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SeparatorBrush")),
                    new Setter(Layoutable.HeightProperty, 1d),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 4))
                }
            });
            // Has no class, so every ScrollViewer in scope gets a transparent background and
            // whatever lies behind it shows through.
            styles.Add(new Style(x => x.OfType<ScrollViewer>()) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent))
                }
            });
            // Has no class, so every Expander in scope takes the body text brush as its
            // foreground.
            styles.Add(new Style(x => x.OfType<Expander>()) {
                Setters = {
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextBodyBrush"))
                }
            });
            // Every CheckBox in scope uses the same body text brush as the Expander style above.
            styles.Add(new Style(x => x.OfType<CheckBox>()) {
                Setters = {
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextBodyBrush"))
                }
            });
        }
    }
}
