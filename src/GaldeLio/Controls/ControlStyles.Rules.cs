/*
 * Builds the app's look in code: Populate appends one Avalonia Style per rule to the Styles
 * collection it receives, each Style pairing a selector with property setters. Small helpers at
 * the end compose selectors the way selector text would (exact type, class and pseudo-class
 * chains, descendants, named template parts) and wrap values as setters, dynamic resource lookups
 * or fixed ARGB brushes. Order matters: when two conditional rules match one control and set the
 * same property, the later-added one wins, so modifier and state rules follow the rules they
 * refine. Each call adds fresh Style objects, so a second call on one collection adds every rule
 * again.
 */
#pragma warning disable CS1591

using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Icon = GaldeLio.Controls.Icon;

namespace GaldeLio.Controls
{
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    public partial class ControlStyles
    {
        /// <summary>
        /// Passed as the base URI when the log TextBox's FontFamily is built, so Avalonia resolves
        /// that family's sources relative to this application asset address.
        /// </summary>
        private static readonly Uri BaseUri = new Uri("avares://GaldeLio/Assets/Styles.axaml");

        /// <summary>
        /// ARGB value 0x00FFFFFF: the alpha byte is zero, so a brush built from it draws nothing;
        /// used where a control's own background must stay invisible.
        /// </summary>
        private const uint Transparent = 16777215u;
        /// <summary>
        /// All 32 bits set, which in ARGB is opaque white; used for text and icons on the
        /// brand-coloured primary button.
        /// </summary>
        private const uint White = uint.MaxValue;

        /// <summary>
        /// Adds the rules in the order written; nothing already in styles is removed or replaced,
        /// so earlier entries stay ahead of these.
        /// </summary>
        public static void Populate(IServiceProvider serviceProvider, Styles styles)
        {
            // Font and foreground are inherited properties, so setting them on the Window passes
            // them to descendants unless a closer rule or local value overrides them.
            AddStyle(styles, Is<Window>(),
                Set(TemplatedControl.FontFamilyProperty, Resource("BrandFont")),
                Set(TemplatedControl.ForegroundProperty, Resource("TextBrush")));

            // Menus, tooltips and combo boxes get the brand font set on them directly rather than
            // relying on inheritance from the Window.
            AddStyle(styles, Selectors.Or(Is<ContextMenu>(), Is<MenuItem>(), Is<ToolTip>(), Is<ComboBoxItem>(), Is<ComboBox>()),
                Set(TemplatedControl.FontFamilyProperty, Resource("BrandFont")));

            // Text roles are opt-in by class: a TextBlock takes these values only when its Classes
            // contain the name, e.g. h1 gives size 30, bold, in TextBrush.
            AddStyle(styles, Classes(Is<TextBlock>(), "h1"),
                Set(TextBlock.FontSizeProperty, 30d),
                Set(TextBlock.FontWeightProperty, FontWeight.Bold),
                Set(TextBlock.ForegroundProperty, Resource("TextBrush")));

            AddStyle(styles, Classes(Is<TextBlock>(), "h2"),
                Set(TextBlock.FontSizeProperty, 17d),
                Set(TextBlock.FontWeightProperty, FontWeight.Medium),
                Set(TextBlock.ForegroundProperty, Resource("TextBrush")));

            // Added after h2, so a TextBlock with both classes keeps size 17 and medium weight
            // from h2 but takes TextMutedBrush from this rule.
            AddStyle(styles, Classes(Is<TextBlock>(), "muted"),
                Set(TextBlock.ForegroundProperty, Resource("TextMutedBrush")));

            AddStyle(styles, Classes(Is<TextBlock>(), "caption"),
                Set(TextBlock.FontSizeProperty, 12d),
                Set(TextBlock.ForegroundProperty, Resource("TextDimBrush")));

            // Small accent-coloured label text; like caption it sets its own size, so combining it
            // with a heading class lets the later rule decide the size.
            AddStyle(styles, Classes(Is<TextBlock>(), "overline"),
                Set(TextBlock.FontSizeProperty, 11d),
                Set(TextBlock.FontWeightProperty, FontWeight.Medium),
                Set(TextBlock.ForegroundProperty, Resource("AccentBrush")));

            AddStyle(styles, Classes(Is<TextBlock>(), "cardTitle"),
                Set(TextBlock.FontSizeProperty, 16d),
                Set(TextBlock.FontWeightProperty, FontWeight.Medium),
                Set(TextBlock.ForegroundProperty, Resource("TextBrush")));

            // Default size and stroke for every Icon; class rules added later, such as cta, shrink
            // or recolour it.
            AddStyle(styles, Is<Icon>(),
                Set(Layoutable.WidthProperty, 18d),
                Set(Layoutable.HeightProperty, 18d),
                Set(Icon.StrokeThicknessProperty, 1.9d));

            // Needs both star and on; an Icon with only star keeps the default look. Fill and
            // Foreground get the same brush.
            AddStyle(styles, Classes(Is<Icon>(), "star", "on"),
                Set(Icon.ForegroundProperty, Resource("StarBrush")),
                Set(Icon.FillProperty, Resource("StarBrush")));

            // Hand cursor for every Button; chip items get it separately because a ListBoxItem is
            // not a Button.
            AddStyle(styles, Is<Button>(),
                Set(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));

            // Square 40x40 icon button with no padding and centred content, so the glyph sits in
            // the middle; its background is the zero-alpha constant until a state rule paints the
            // presenter.
            AddStyle(styles, Classes(Is<Button>(), "icon"),
                Set(Layoutable.WidthProperty, 40d),
                Set(Layoutable.HeightProperty, 40d),
                Set(TemplatedControl.PaddingProperty, new Thickness(0d)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(12d)),
                Set(TemplatedControl.BackgroundProperty, Solid(Transparent)),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(0d)),
                Set(TemplatedControl.ForegroundProperty, Resource("TextMutedBrush")),
                Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                Set(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));

            // Added after the icon rule, so Button.icon.small keeps that rule's padding, colours
            // and centring but is 32x32 with radius 10 instead of 40x40 with 12.
            AddStyle(styles, Classes(Is<Button>(), "icon", "small"),
                Set(Layoutable.WidthProperty, 32d),
                Set(Layoutable.HeightProperty, 32d),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(10d)));

            // State rules reach into the template's PART_ContentPresenter and set its properties
            // directly, leaving the Button's own Background untouched. ':pointerover' goes through
            // Classes because Avalonia keeps pseudo-classes in Classes with a leading colon.
            AddStyle(styles, Presenter(Classes(Is<Button>(), "icon", ":pointerover")),
                Set(ContentPresenter.BackgroundProperty, Resource("HoverBrush")),
                Set(ContentPresenter.ForegroundProperty, Resource("TextBrush")));

            // Declared after the hover rule, so while a button is pressed, and therefore also
            // hovered, the pressed brush wins.
            AddStyle(styles, Presenter(Classes(Is<Button>(), "icon", ":pressed")),
                Set(ContentPresenter.BackgroundProperty, Resource("ChipSelectedBrush")));

            // Gives an icon button a visible resting frame: 1-unit StrokeBrush border over
            // ChipBrush instead of the transparent background.
            AddStyle(styles, Classes(Is<Button>(), "icon", "bordered"),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(1d)),
                Set(TemplatedControl.BorderBrushProperty, Resource("StrokeBrush")),
                Set(TemplatedControl.BackgroundProperty, Resource("ChipBrush")));

            // Only swaps the border brush; the HoverBrush background from the plain icon hover
            // rule still applies because that selector matches too.
            AddStyle(styles, Presenter(Classes(Is<Button>(), "icon", "bordered", ":pointerover")),
                Set(ContentPresenter.BorderBrushProperty, Resource("StrokeStrongBrush")));

            // Filled call-to-action button; padding is left, top, right, bottom, so 18
            // horizontally and 10 vertically.
            AddStyle(styles, Classes(Is<Button>(), "primary"),
                Set(TemplatedControl.BackgroundProperty, Resource("BrandButtonBrush")),
                Set(TemplatedControl.ForegroundProperty, Solid(White)),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(0d)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(12d)),
                Set(TemplatedControl.PaddingProperty, new Thickness(18d, 10d, 18d, 10d)),
                Set(TemplatedControl.FontWeightProperty, FontWeight.Medium));

            AddStyle(styles, Presenter(Classes(Is<Button>(), "primary", ":pointerover")),
                Set(ContentPresenter.BackgroundProperty, Resource("BrandButtonHoverBrush")),
                Set(ContentPresenter.ForegroundProperty, Solid(White)));

            // Pressed resets the presenter to the resting brand brush, so a press visibly steps
            // back from the hover colour rather than staying on it.
            AddStyle(styles, Presenter(Classes(Is<Button>(), "primary", ":pressed")),
                Set(ContentPresenter.BackgroundProperty, Resource("BrandButtonBrush")),
                Set(ContentPresenter.ForegroundProperty, Solid(White)));

            // Any Icon at any depth inside a primary button is forced white, overriding the Icon's
            // default foreground through hover and press.
            AddStyle(styles, Inside<Icon>(Classes(Is<Button>(), "primary")),
                Set(Icon.ForegroundProperty, Solid(White)));

            // Outlined secondary button; its hover, press and border brushes all come from the
            // chip resources, so it matches chip styling.
            AddStyle(styles, Classes(Is<Button>(), "ghost"),
                Set(TemplatedControl.BackgroundProperty, Resource("ChipBrush")),
                Set(TemplatedControl.ForegroundProperty, Resource("TextBrush")),
                Set(TemplatedControl.BorderBrushProperty, Resource("StrokeBrush")),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(1d)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(12d)),
                Set(TemplatedControl.PaddingProperty, new Thickness(16d, 9d, 16d, 9d)));

            AddStyle(styles, Presenter(Classes(Is<Button>(), "ghost", ":pointerover")),
                Set(ContentPresenter.BackgroundProperty, Resource("ChipHoverBrush")),
                Set(ContentPresenter.BorderBrushProperty, Resource("StrokeStrongBrush")),
                Set(ContentPresenter.ForegroundProperty, Resource("TextBrush")));

            AddStyle(styles, Presenter(Classes(Is<Button>(), "ghost", ":pressed")),
                Set(ContentPresenter.BackgroundProperty, Resource("ChipSelectedBrush")));

            // Card buttons draw no chrome of their own: transparent, borderless, unpadded and
            // stretched, so the cardBody Border inside is the visible card. RenderTransform starts
            // as a parsed 'none' so the pressed scale has a transform value to replace.
            AddStyle(styles, Classes(Is<Button>(), "card"),
                Set(TemplatedControl.BackgroundProperty, Solid(Transparent)),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(0d)),
                Set(TemplatedControl.PaddingProperty, new Thickness(0d)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(20d)),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch),
                Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                Set(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Stretch),
                Set(Visual.RenderTransformProperty, Transform("none")));

            // Both the button and its presenter stop clipping, so the hovered cardBody's 3-unit
            // upward shift and larger shadow can draw past the button's edges.
            AddStyle(styles, Selectors.Or(Classes(Is<Button>(), "card"), Presenter(Classes(Is<Button>(), "card"))),
                Set(Visual.ClipToBoundsProperty, false));

            // The presenter stays transparent on hover and press so no button highlight appears
            // behind the rounded card.
            AddStyle(styles, Presenter(Classes(Is<Button>(), "card", ":pointerover")),
                Set(ContentPresenter.BackgroundProperty, Solid(Transparent)));

            AddStyle(styles, Presenter(Classes(Is<Button>(), "card", ":pressed")),
                Set(ContentPresenter.BackgroundProperty, Solid(Transparent)));

            // Pressing shrinks the whole card to 98.5%; no transition is set on the button, so
            // this scale applies at once.
            AddStyle(styles, Classes(Is<Button>(), "card", ":pressed"),
                Set(Visual.RenderTransformProperty, Transform("scale(0.985)")));

            // Base card surface. Its Transitions make the later hover rule's RenderTransform and
            // BoxShadow changes animate over 180 ms instead of jumping; the initial 'none'
            // transform and resting shadow give both transitions parsed starting values.
            AddStyle(styles, Classes(Is<Border>(), "cardBody"),
                Set(Border.BackgroundProperty, Resource("CardBrush")),
                Set(Border.BorderBrushProperty, Resource("StrokeBrush")),
                Set(Border.BorderThicknessProperty, new Thickness(1d)),
                Set(Border.CornerRadiusProperty, new CornerRadius(20d)),
                Set(Decorator.PaddingProperty, new Thickness(18d)),
                Set(Visual.RenderTransformProperty, Transform("none")),
                Set(Border.BoxShadowProperty, BoxShadows.Parse("0 2 8 0 #14000000")),
                Set(Animatable.TransitionsProperty, new Transitions
                {
                    new TransformOperationsTransition
                    {
                        // The easing is parsed from its class name; the shadow transition below
                        // keeps the default easing.
                        Property = Visual.RenderTransformProperty,
                        Duration = TimeSpan.FromMilliseconds(180),
                        Easing = Easing.Parse("CubicEaseOut")
                    },
                    new BoxShadowsTransition
                    {
                        Property = Border.BoxShadowProperty,
                        Duration = TimeSpan.FromMilliseconds(180)
                    }
                }));

            // Sets only padding and radius, so it is meant to combine: an element with both
            // cardBody and rowBody gets padding 12,10 and radius 16, overriding cardBody's 18 and
            // 20 because this rule comes later.
            AddStyle(styles, Classes(Is<Border>(), "rowBody"),
                Set(Decorator.PaddingProperty, new Thickness(12d, 10d, 12d, 10d)),
                Set(Border.CornerRadiusProperty, new CornerRadius(16d)));

            // Declared before the hover rule, so a hovered available card shows CardHoverBrush and
            // returns to CardAvailableBrush when the pointer leaves.
            AddStyle(styles, Classes(Is<Border>(), "cardBody", "available"),
                Set(Border.BackgroundProperty, Resource("CardAvailableBrush")));

            // Hover is detected on the card button but drawn on any cardBody Border inside it: the
            // surface lifts 3 units, takes the gradient border and a deeper shadow, animated by
            // the cardBody transitions.
            AddStyle(styles, Classes(Inside<Border>(Classes(Is<Button>(), "card", ":pointerover")), "cardBody"),
                Set(Border.BackgroundProperty, Resource("CardHoverBrush")),
                Set(Border.BorderBrushProperty, Resource("BrandGradientBrush")),
                Set(Visual.RenderTransformProperty, Transform("translateY(-3px)")),
                Set(Border.BoxShadowProperty, BoxShadows.Parse("0 14 34 -6 #593B82F6")));

            // Row cards slide right instead of lifting; added after the cardBody hover rule, so an
            // element with both classes ends with translateX(2px), not translateY(-3px).
            AddStyle(styles, Classes(Inside<Border>(Classes(Is<Button>(), "card", ":pointerover")), "rowBody"),
                Set(Visual.RenderTransformProperty, Transform("translateX(2px)")));

            // Keyboard focus (focus-visible) gives the card a 2-unit accent border; coming after
            // the hover rule, its brush wins when a card is both focused and hovered.
            AddStyle(styles, Classes(Inside<Border>(Classes(Is<Button>(), "card", ":focus-visible")), "cardBody"),
                Set(Border.BorderBrushProperty, Resource("AccentBrush")),
                Set(Border.BorderThicknessProperty, new Thickness(2d)));

            AddStyle(styles, Classes(Is<TextBlock>(), "cta"),
                Set(TextBlock.FontSizeProperty, 13d),
                Set(TextBlock.FontWeightProperty, FontWeight.Medium),
                Set(TextBlock.ForegroundProperty, Resource("TextMutedBrush")),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

            // The cta Icon carries its own transform transition and 'none' base so the hover nudge
            // below animates from a parsed starting value.
            AddStyle(styles, Classes(Is<Icon>(), "cta"),
                Set(Layoutable.WidthProperty, 16d),
                Set(Layoutable.HeightProperty, 16d),
                Set(Icon.ForegroundProperty, Resource("TextMutedBrush")),
                Set(Visual.RenderTransformProperty, Transform("none")),
                Set(Animatable.TransitionsProperty, new Transitions
                {
                    new TransformOperationsTransition
                    {
                        Property = Visual.RenderTransformProperty,
                        Duration = TimeSpan.FromMilliseconds(180)
                    }
                }));

            // On card hover the call-to-action text turns accent-coloured, pairing with the icon
            // rule that follows.
            AddStyle(styles, Classes(Inside<TextBlock>(Classes(Is<Button>(), "card", ":pointerover")), "cta"),
                Set(TextBlock.ForegroundProperty, Resource("AccentBrush")));

            // Moves the cta icon 3 units right on card hover, animated by the 180 ms transition
            // set on cta icons.
            AddStyle(styles, Classes(Inside<Icon>(Classes(Is<Button>(), "card", ":pointerover")), "cta"),
                Set(Icon.ForegroundProperty, Resource("AccentBrush")),
                Set(Visual.RenderTransformProperty, Transform("translateX(3px)")));

            // Pill shape: a radius of 999 far exceeds half the badge's height, so both ends render
            // fully round.
            AddStyle(styles, Classes(Is<Border>(), "badge"),
                Set(Border.CornerRadiusProperty, new CornerRadius(999d)),
                Set(Decorator.PaddingProperty, new Thickness(9d, 2d, 9d, 2d)),
                Set(Border.BackgroundProperty, Resource("ChipBrush")),
                Set(Border.BorderBrushProperty, Resource("StrokeBrush")),
                Set(Border.BorderThicknessProperty, new Thickness(1d)),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

            // Applies to every TextBlock inside a badge at any depth, so badge content needs no
            // class of its own.
            AddStyle(styles, Inside<TextBlock>(Classes(Is<Border>(), "badge")),
                Set(TextBlock.FontSizeProperty, 11d),
                Set(TextBlock.FontWeightProperty, FontWeight.Medium),
                Set(TextBlock.ForegroundProperty, Resource("TextMutedBrush")));

            // Variant rules come after the generic badge rules, so they override its background,
            // border and text colour; the border is a fixed ARGB brush, so it does not follow
            // resource changes.
            AddStyle(styles, Classes(Is<Border>(), "badge", "success"),
                Set(Border.BackgroundProperty, Resource("SuccessSoftBrush")),
                Set(Border.BorderBrushProperty, Solid(1077203865u)));

            AddStyle(styles, Inside<TextBlock>(Classes(Is<Border>(), "badge", "success")),
                Set(TextBlock.ForegroundProperty, Resource("SuccessBrush")));

            // Same pattern as success: soft background, fixed-value border, and a text rule right
            // after that beats the generic badge text colour.
            AddStyle(styles, Classes(Is<Border>(), "badge", "warning"),
                Set(Border.BackgroundProperty, Resource("WarningSoftBrush")),
                Set(Border.BorderBrushProperty, Solid(1090240292u)));

            AddStyle(styles, Inside<TextBlock>(Classes(Is<Border>(), "badge", "warning")),
                Set(TextBlock.ForegroundProperty, Resource("WarningBrush")));

            // Compact pill button; MinHeight 0 lets the 3-unit vertical padding and 11.5 font size
            // decide its height rather than any larger minimum.
            AddStyle(styles, Classes(Is<Button>(), "update"),
                Set(TemplatedControl.BackgroundProperty, Resource("WarningSoftBrush")),
                Set(TemplatedControl.BorderBrushProperty, Solid(1509670692u)),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(1d)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(999d)),
                Set(TemplatedControl.PaddingProperty, new Thickness(10d, 3d, 10d, 3d)),
                Set(Layoutable.MinHeightProperty, 0d),
                Set(TemplatedControl.FontSizeProperty, 11.5d),
                Set(TemplatedControl.FontWeightProperty, FontWeight.Medium),
                Set(TemplatedControl.ForegroundProperty, Resource("WarningBrush")),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

            // Hover fills the presenter with the same fixed value as the warning badge border;
            // pressed below fills it with this button's own resting border value.
            AddStyle(styles, Presenter(Classes(Is<Button>(), "update", ":pointerover")),
                Set(ContentPresenter.BackgroundProperty, Solid(1090240292u)),
                Set(ContentPresenter.BorderBrushProperty, Resource("WarningBrush")),
                Set(ContentPresenter.ForegroundProperty, Resource("WarningBrush")));

            AddStyle(styles, Presenter(Classes(Is<Button>(), "update", ":pressed")),
                Set(ContentPresenter.BackgroundProperty, Solid(1509670692u)));

            // Floating panel surface with a strong border and large soft shadow; the toast rule
            // reuses the same shadow string.
            AddStyle(styles, Classes(Is<Border>(), "jobs"),
                Set(Border.BackgroundProperty, Resource("DialogBrush")),
                Set(Border.BorderBrushProperty, Resource("StrokeStrongBrush")),
                Set(Border.BorderThicknessProperty, new Thickness(1d)),
                Set(Border.CornerRadiusProperty, new CornerRadius(16d)),
                Set(Decorator.PaddingProperty, new Thickness(14d, 10d, 14d, 10d)),
                Set(Border.BoxShadowProperty, BoxShadows.Parse("0 16 40 -8 #80000000")));

            // Read-only, wrapping, multi-line monospace box. Avalonia reads the comma-separated
            // family list as fallbacks and uses the first available, with generic monospace last.
            AddStyle(styles, Classes(Is<TextBox>(), "log"),
                Set(TemplatedControl.FontFamilyProperty, new FontFamily(BaseUri, "Cascadia Mono, Consolas, Menlo, DejaVu Sans Mono, monospace")),
                Set(TemplatedControl.FontSizeProperty, 12d),
                Set(TextBox.IsReadOnlyProperty, true),
                Set(TextBox.AcceptsReturnProperty, true),
                Set(TextBox.TextWrappingProperty, TextWrapping.Wrap),
                Set(TemplatedControl.BackgroundProperty, Resource("InputBrush")),
                Set(TemplatedControl.BorderBrushProperty, Resource("StrokeBrush")),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(12d)),
                Set(TemplatedControl.PaddingProperty, new Thickness(12d)));

            // Pins the foreground to TextBrush in the normal, hovered and focused states alike, so
            // text colour does not shift with pointer or focus.
            AddStyle(styles, Selectors.Or(
                    Classes(Is<TextBox>(), "log"),
                    Classes(Is<TextBox>(), "log", ":pointerover"),
                    Classes(Is<TextBox>(), "log", ":focus")),
                Set(TemplatedControl.ForegroundProperty, Resource("TextBrush")));

            // Restyles the TextBox template's PART_BorderElement on hover and focus: background
            // stays InputBrush and only the border brush strengthens.
            AddStyle(styles, Selectors.Or(
                    Part<Border>(Classes(Is<TextBox>(), "log", ":pointerover"), "PART_BorderElement"),
                    Part<Border>(Classes(Is<TextBox>(), "log", ":focus"), "PART_BorderElement")),
                Set(Border.BackgroundProperty, Resource("InputBrush")),
                Set(Border.BorderBrushProperty, Resource("StrokeStrongBrush")));

            // Search box; padding is left, top, right, bottom, so the left inset of 6 is half the
            // right one of 12.
            AddStyle(styles, Classes(Is<TextBox>(), "search"),
                Set(Layoutable.MinHeightProperty, 44d),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(14d)),
                Set(TemplatedControl.BackgroundProperty, Resource("InputBrush")),
                Set(TemplatedControl.BorderBrushProperty, Resource("StrokeBrush")),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(1d)),
                Set(TemplatedControl.ForegroundProperty, Resource("TextBrush")),
                Set(TemplatedControl.PaddingProperty, new Thickness(6d, 11d, 12d, 11d)),
                Set(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                Set(TemplatedControl.FontSizeProperty, 14d));

            AddStyle(styles, Part<Border>(Classes(Is<TextBox>(), "search", ":pointerover"), "PART_BorderElement"),
                Set(Border.BackgroundProperty, Resource("InputBrush")),
                Set(Border.BorderBrushProperty, Resource("StrokeStrongBrush")));

            // Focus gives the search border the accent brush at 1 unit, so focus changes colour
            // but not layout.
            AddStyle(styles, Part<Border>(Classes(Is<TextBox>(), "search", ":focus"), "PART_BorderElement"),
                Set(Border.BackgroundProperty, Resource("InputBrush")),
                Set(Border.BorderBrushProperty, Resource("AccentBrush")),
                Set(Border.BorderThicknessProperty, new Thickness(1d)));

            AddStyle(styles, Classes(Is<TextBox>(), "search", ":pointerover"),
                Set(TemplatedControl.ForegroundProperty, Resource("TextBrush")));

            AddStyle(styles, Classes(Is<TextBox>(), "search", ":focus"),
                Set(TemplatedControl.ForegroundProperty, Resource("TextBrush")));

            // The watermark part stays dim both at rest and while focused, the focused rule
            // repeating the same brush.
            AddStyle(styles, Part<TextBlock>(Classes(Is<TextBox>(), "search"), "PART_Watermark"),
                Set(TextBlock.ForegroundProperty, Resource("TextDimBrush")));

            AddStyle(styles, Part<TextBlock>(Classes(Is<TextBox>(), "search", ":focus"), "PART_Watermark"),
                Set(TextBlock.ForegroundProperty, Resource("TextDimBrush")));

            // The chip list itself is invisible: transparent, borderless, with only 3 units of
            // vertical padding around the chips.
            AddStyle(styles, Classes(Is<ListBox>(), "chips"),
                Set(TemplatedControl.BackgroundProperty, Solid(Transparent)),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(0d)),
                Set(TemplatedControl.PaddingProperty, new Thickness(0d, 3d, 0d, 3d)));

            // Every ListBoxItem inside a chips ListBox becomes a pill; the right margin of 8
            // spaces chips apart, and state colours come from the presenter rules below.
            AddStyle(styles, ChipItem(),
                Set(Layoutable.MarginProperty, new Thickness(0d, 0d, 8d, 0d)),
                Set(TemplatedControl.PaddingProperty, new Thickness(14d, 7d, 14d, 7d)),
                Set(Layoutable.MinHeightProperty, 0d),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(999d)),
                Set(TemplatedControl.BackgroundProperty, Resource("ChipBrush")),
                Set(TemplatedControl.BorderBrushProperty, Resource("StrokeBrush")),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(1d)),
                Set(TemplatedControl.ForegroundProperty, Resource("TextMutedBrush")),
                Set(TemplatedControl.FontSizeProperty, 13d),
                Set(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));

            // The presenter also needs the pill radius because it is the element that paints the
            // hover and selected backgrounds.
            AddStyle(styles, Presenter(ChipItem()),
                Set(ContentPresenter.CornerRadiusProperty, new CornerRadius(999d)));

            AddStyle(styles, Presenter(Classes(ChipItem(), ":pointerover")),
                Set(ContentPresenter.BackgroundProperty, Resource("ChipHoverBrush")),
                Set(ContentPresenter.BorderBrushProperty, Resource("StrokeStrongBrush")),
                Set(ContentPresenter.ForegroundProperty, Resource("TextBrush")));

            AddStyle(styles, Presenter(Classes(ChipItem(), ":selected")),
                Set(ContentPresenter.BackgroundProperty, Resource("ChipSelectedBrush")),
                Set(ContentPresenter.BorderBrushProperty, Resource("AccentBrush")),
                Set(ContentPresenter.ForegroundProperty, Resource("TextBrush")));

            // Repeats the selected values for a chip that is both selected and hovered, so it
            // keeps its selected look under the pointer.
            AddStyle(styles, Presenter(Classes(ChipItem(), ":selected", ":pointerover")),
                Set(ContentPresenter.BackgroundProperty, Resource("ChipSelectedBrush")),
                Set(ContentPresenter.BorderBrushProperty, Resource("AccentBrush")),
                Set(ContentPresenter.ForegroundProperty, Resource("TextBrush")));

            // Last chip rule, so a pressed chip shows ChipSelectedBrush whatever its hover or
            // selection state.
            AddStyle(styles, Presenter(Classes(ChipItem(), ":pressed")),
                Set(ContentPresenter.BackgroundProperty, Resource("ChipSelectedBrush")));

            // Large rounded panel; ClipToBounds keeps its children from drawing outside the
            // border's bounds.
            AddStyle(styles, Classes(Is<Border>(), "hero"),
                Set(Border.BackgroundProperty, Resource("HeroBrush")),
                Set(Border.BorderBrushProperty, Resource("StrokeBrush")),
                Set(Border.BorderThicknessProperty, new Thickness(1d)),
                Set(Border.CornerRadiusProperty, new CornerRadius(24d)),
                Set(Visual.ClipToBoundsProperty, true));

            AddStyle(styles, Classes(Is<Border>(), "banner"),
                Set(Border.BackgroundProperty, Resource("BgElevatedBrush")),
                Set(Border.BorderBrushProperty, Resource("AccentBrush")),
                Set(Border.BorderThicknessProperty, new Thickness(1d)),
                Set(Border.CornerRadiusProperty, new CornerRadius(16d)),
                Set(Decorator.PaddingProperty, new Thickness(16d, 12d, 16d, 12d)));

            AddStyle(styles, Classes(Is<Border>(), "dialog"),
                Set(Border.BackgroundProperty, Resource("DialogBrush")),
                Set(Border.BorderBrushProperty, Resource("StrokeStrongBrush")),
                Set(Border.BorderThicknessProperty, new Thickness(1d)),
                Set(Border.CornerRadiusProperty, new CornerRadius(24d)),
                Set(Border.BoxShadowProperty, BoxShadows.Parse("0 30 80 -10 #99000000")));

            AddStyle(styles, Classes(Is<Border>(), "settingRow"),
                Set(Border.BackgroundProperty, Resource("ChipBrush")),
                Set(Border.BorderBrushProperty, Resource("StrokeBrush")),
                Set(Border.BorderThicknessProperty, new Thickness(1d)),
                Set(Border.CornerRadiusProperty, new CornerRadius(14d)),
                Set(Decorator.PaddingProperty, new Thickness(14d, 10d, 14d, 10d)));

            // Notification surface; error toasts below swap only the border brush for DangerBrush.
            AddStyle(styles, Classes(Is<Border>(), "toast"),
                Set(Border.BackgroundProperty, Resource("ToastBrush")),
                Set(Border.BorderBrushProperty, Resource("BrandGradientHBrush")),
                Set(Border.BorderThicknessProperty, new Thickness(1d)),
                Set(Border.CornerRadiusProperty, new CornerRadius(14d)),
                Set(Decorator.PaddingProperty, new Thickness(16d, 11d, 16d, 11d)),
                Set(Border.BoxShadowProperty, BoxShadows.Parse("0 16 40 -8 #80000000")));

            AddStyle(styles, Classes(Is<Border>(), "toast", "error"),
                Set(Border.BorderBrushProperty, Resource("DangerBrush")));

            // All text inside a toast uses one fixed ARGB colour, independent of theme resources.
            AddStyle(styles, Inside<TextBlock>(Classes(Is<Border>(), "toast")),
                Set(TextBlock.ForegroundProperty, Solid(4293324031u)));

            // A 1-unit-tall Border whose background is the line, so a divider needs no child
            // content.
            AddStyle(styles, Classes(Is<Border>(), "divider"),
                Set(Layoutable.HeightProperty, 1d),
                Set(Border.BackgroundProperty, Resource("StrokeBrush")));

            // Two units tall with MinHeight matching, so no larger minimum keeps it thicker; the
            // track is transparent and only the indicator shows the gradient.
            AddStyle(styles, Classes(Is<ProgressBar>(), "thin"),
                Set(Layoutable.HeightProperty, 2d),
                Set(Layoutable.MinHeightProperty, 2d),
                Set(TemplatedControl.BackgroundProperty, Solid(Transparent)),
                Set(TemplatedControl.ForegroundProperty, Resource("BrandGradientHBrush")));

            // Lets every ScrollViewer hide its scroll bars when they are not in use.
            AddStyle(styles, Is<ScrollViewer>(),
                Set(ScrollViewer.AllowAutoHideProperty, true));
        }

        /// <summary>
        /// Builds one Style from the selector and setters, in argument order, and appends it to the
        /// end of styles; that append order is what gives later calls precedence.
        /// </summary>
        private static void AddStyle(Styles styles, Selector selector, params Setter[] setters)
        {
            var style = new Style { Selector = selector };
            foreach (var setter in setters)
            {
                style.Setters.Add(setter);
            }
            styles.Add(style);
        }

        /// <summary>
        /// The value may be a plain value, a brush, or the binding-like object returned by
        /// Resource.
        /// </summary>
        private static Setter Set(AvaloniaProperty property, object value) => new Setter(property, value);

        /// <summary>
        /// Returns a DynamicResourceExtension rather than a brush: the Setter looks the key up in
        /// the styled element's resource scope when applied and follows later changes to that
        /// resource.
        /// </summary>
        private static object Resource(string key) => new DynamicResourceExtension(key);

        /// <summary>
        /// Wraps a 32-bit ARGB value, alpha in the top byte, in an immutable brush that every
        /// control the rule touches can share.
        /// </summary>
        private static ImmutableSolidColorBrush Solid(uint color) => new ImmutableSolidColorBrush(color);

        /// <summary>
        /// Parses CSS-like transform text such as 'none', 'scale(0.985)' or 'translateY(-3px)' into
        /// TransformOperations, the type TransformOperationsTransition interpolates.
        /// </summary>
        private static ITransform Transform(string value) => TransformOperations.Parse(value);

        /// <summary>
        /// Matches by exact type, like a bare type name in selector text, so subclasses with their
        /// own style key are not matched; the null first argument starts a new chain.
        /// </summary>
        private static Selector Is<T>() => Selectors.OfType(null, typeof(T));

        /// <summary>
        /// Chains one class per name, all required: Classes(Is&lt;Button&gt;(), "icon", "small")
        /// equals Button.icon.small, and names beginning with ':' act as pseudo-classes. With no
        /// names the selector comes back unchanged.
        /// </summary>
        private static Selector Classes(Selector selector, params string[] classes)
        {
            foreach (var name in classes)
            {
                selector = Selectors.Class(selector, name);
            }
            return selector;
        }

        /// <summary>
        /// Matches T at any depth below the ancestor, not only direct children:
        /// Inside&lt;Icon&gt;(Button.primary) equals 'Button.primary Icon'.
        /// </summary>
        private static Selector Inside<T>(Selector ancestor) => Selectors.OfType(Selectors.Descendant(ancestor), typeof(T));

        /// <summary>
        /// Crosses into the owner's control template and matches the element of type T with the
        /// given name, like 'TextBox.search /template/ Border#PART_BorderElement'; it matches
        /// nothing if no such element exists.
        /// </summary>
        private static Selector Part<T>(Selector owner, string name) =>
            Selectors.Name(Selectors.OfType(Selectors.Template(owner), typeof(T)), name);

        /// <summary>
        /// Shorthand for the content presenter in a Button or ListBoxItem template, the element the
        /// state rules repaint.
        /// </summary>
        private static Selector Presenter(Selector owner) => Part<ContentPresenter>(owner, "PART_ContentPresenter");

        /// <summary>
        /// Builds a new 'ListBox.chips ListBoxItem' selector on each call, so callers can append
        /// state classes without affecting one another.
        /// </summary>
        private static Selector ChipItem() => Inside<ListBoxItem>(Classes(Is<ListBox>(), "chips"));
    }
}

#pragma warning restore CS1591
