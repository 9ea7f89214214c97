/*
 * Builds a set of style rules and appends them in a fixed order to a Styles collection supplied by
 * the caller. One method creates each Style, gives it a selector built from nested Selectors
 * calls, fills it with Setter objects, and adds it to the collection only after its setters are in
 * place. One XamlIlContext is shared by every step. It carries the service provider, a stack of
 * parent objects that markup extensions inspect, and a name scope that is completed at the end.
 * Most brushes are given as dynamic resource keys rather than fixed colors, so the actual colors
 * are looked up on the styled controls. When two matching styles set the same property the later
 * one wins, so the order in which rules are added is part of their meaning.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Data;
using Avalonia.Media.Immutable;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Styling;

namespace CompiledAvaloniaXaml
{
    // DesignTimeUri: avares://JalraVex/Theme/Controls.axaml
    public partial class wj
    {
        /// <summary>
        /// Appends twenty-two rules, Style[0] to Style[21], to parent, which must be an existing
        /// Styles instance; no new collection is created. Rules already in parent stay ahead of
        /// these, so for the same property on the same control the rules added here take precedence
        /// over them. root is the service provider given to the context, and markup extensions
        /// evaluated during the build ask it for services. Resource keys are not looked up during
        /// this method; each DynamicResourceExtension yields a value that is resolved later, when
        /// the setter is applied to a control.
        /// </summary>
        public static void elc(global::System.IServiceProvider root, global::Avalonia.Styling.Styles parent)
        {
            // The context combines the caller's provider, a one-element array of root objects and
            // the source document's resource URI, which relative references are resolved against.
            // Every markup extension call below receives this same context instance. Its parent
            // stack therefore has to be balanced after each step, or later extensions would see
            // stale parents.
            var context = new XamlIlContext.Context<global::Avalonia.Styling.Styles>(root, new object[] {wm.Singleton}, "avares://JalraVex/Theme/Controls.axaml");
            // RootObject and IntermediateRoot both point at the caller's collection. Extensions
            // that ask for the document root therefore get the Styles being filled, not a separate
            // object, and the rules end up directly in the collection the caller passed.
            context.RootObject = parent;
            context.IntermediateRoot = parent;
            // Path: /StyledElement.Styles[0](Styles)
            global::Avalonia.Styling.Styles obj = parent;
            {
                // The root collection is the bottom of the parent stack for the whole build. Its
                // matching PopParent is the last one before the name-scope step. Every push in
                // between is popped in reverse order before the next sibling is created, so at the
                // start of each rule the root is again the innermost parent.
                context.PushParent(obj);
                // Path: /StyledElement.Styles[0](Styles)/Style[0](Style)
                    var obj1 = new global::Avalonia.Styling.Style();
                    // Style[0] selects RadioButton.segment: any RadioButton that carries the
                    // segment class. Like most rules here, the style is pushed while it is being
                    // filled, so extensions evaluated inside it see it as their enclosing parent.
                    // It is popped again before it is added to the collection.
                    context.PushParent(obj1);
                    // Path: /StyledElement.Styles[0](Styles)/Style[0](Style)/Style.Selector(Selector)
                        obj1.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.RadioButton)), "segment");
                    // Path: /StyledElement.Styles[0](Styles)/Style[0](Style)/Styles/Setter[0](Setter)
                        global::Avalonia.Styling.Setter setter = new global::Avalonia.Styling.Setter();
                        // Setting Template replaces the radio button's whole visual tree with this
                        // style's own. Every later rule that reaches into /template/ of a segment
                        // button therefore depends on the parts this template builds, such as the
                        // Border named PillBorder.
                        setter.Property = global::Avalonia.Controls.Primitives.TemplatedControl.TemplateProperty;
                        // The template content is not built here. DeferredTransformationFactoryV2
                        // wraps the build method together with the shared context. The control
                        // tree is then created each time a matching radio button applies its
                        // template, so every button gets its own tree instead of sharing one.
                        setter.Value = new global::Avalonia.Markup.Xaml.Templates.ControlTemplate { Content = global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<global::Avalonia.Controls.Control>(XamlClosure_1.Build_1, context) };
                        ((global::Avalonia.Styling.StyleBase)obj1).Add(setter);
                    // Path: /StyledElement.Styles[0](Styles)/Style[0](Style)/Styles/Setter[1](Setter)
                        global::Avalonia.Styling.Setter setter1 = new global::Avalonia.Styling.Setter();
                        {
                            // The setter is pushed so that it is the innermost parent while its
                            // dynamic resource value is produced. Property is assigned first, so
                            // the setter already names its target property when ProvideValue runs
                            // and inspects the parent stack.
                            context.PushParent(setter1);
                            setter1.Property = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
                            // FtxSecondaryBrush is not looked up at this point. The extension
                            // yields a value that follows that key on each control the setter
                            // reaches, so replacing the resource later updates the text color
                            // without rebuilding these styles. This is the text color of an
                            // unchecked segment; Style[2] overrides it when the segment is
                            // checked.
                            setter1.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("FtxSecondaryBrush").ProvideValue(context);
                            // This pop balances the push above. Without it, the setter would stay
                            // as the innermost parent for every later extension call in the build,
                            // and those calls would see the wrong enclosing object.
                            context.PopParent();
                        }
                        ((global::Avalonia.Styling.StyleBase)obj1).Add(setter1);
                    // Path: /StyledElement.Styles[0](Styles)/Style[0](Style)/Styles/Setter[2](Setter)
                        global::Avalonia.Styling.Setter setter2 = new global::Avalonia.Styling.Setter();
                        // Targets InputElement.CursorProperty, so the cursor applies whenever the
                        // pointer is anywhere over a segment button, whether it is checked or not.
                        setter2.Property = global::Avalonia.Input.InputElement.CursorProperty;
                        // One Cursor object is created here and used as the value of this setter
                        // for every matching button.
                        setter2.Value = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand);
                        ((global::Avalonia.Styling.StyleBase)obj1).Add(setter2);
                    // Pops Style[0], so the root collection is the innermost parent again before
                    // the style is added and the next rule begins.
                    context.PopParent();
                // The style is added only after its selector and all three setters are in place,
                // so the collection never holds a half-filled rule.
                obj.Add(obj1);
                // Path: /StyledElement.Styles[0](Styles)/Style[1](Style)
                    var obj6 = new global::Avalonia.Styling.Style();
                    // Style[1] selects RadioButton.segment:checked /template/ Border#PillBorder,
                    // which is the Border named PillBorder inside the template of a checked
                    // segment. The selector composes inside out: OfType RadioButton, class
                    // segment, pseudo-class checked, then the template step, then type Border and
                    // name PillBorder. If the template has no Border with that name, the rule
                    // matches nothing and raises no error.
                    context.PushParent(obj6);
                    // Path: /StyledElement.Styles[0](Styles)/Style[1](Style)/Style.Selector(Selector)
                        obj6.Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.RadioButton)),"segment"),":checked")), typeof(global::Avalonia.Controls.Border)), "PillBorder");
                    // Path: /StyledElement.Styles[0](Styles)/Style[1](Style)/Styles/Setter[0](Setter)
                        global::Avalonia.Styling.Setter setter3 = new global::Avalonia.Styling.Setter();
                        {
                            context.PushParent(setter3);
                            // This is the Border's own Background, not the radio button's, because
                            // the selector ends on the templated part. The pill color therefore
                            // comes from this setter and not from any Background set on the
                            // button.
                            setter3.Property = global::Avalonia.Controls.Border.BackgroundProperty;
                            setter3.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("FtxSegmentPillBrush").ProvideValue(context);
                            context.PopParent();
                        }
                        ((global::Avalonia.Styling.StyleBase)obj6).Add(setter3);
                    // Path: /StyledElement.Styles[0](Styles)/Style[1](Style)/Styles/Setter[1](Setter)
                        global::Avalonia.Styling.Setter setter4 = new global::Avalonia.Styling.Setter();
                        setter4.Property = global::Avalonia.Controls.Border.BoxShadowProperty;
                        // The string is parsed as one shadow: x offset 0, y offset 1, blur 3 and
                        // spread 0. Its color is black with alpha byte 0x30, which is 48 of 255,
                        // about 19 percent opacity. The result is a faint shadow just below the
                        // checked pill.
                        setter4.Value = global::Avalonia.Media.BoxShadows.Parse("0 1 3 0 #30000000");
                        ((global::Avalonia.Styling.StyleBase)obj6).Add(setter4);
                    // Pops Style[1]. Both of its setters are now in place, and the root is
                    // innermost again.
                    context.PopParent();
                obj.Add(obj6);
                // Path: /StyledElement.Styles[0](Styles)/Style[2](Style)
                    var obj9 = new global::Avalonia.Styling.Style();
                    // Style[2] selects RadioButton.segment:checked on the button itself, with no
                    // template step. It is added after Style[0], so for a checked segment both
                    // rules set Foreground and this later one wins. Trace: an unchecked segment
                    // matches only Style[0] and uses FtxSecondaryBrush; a checked one matches both
                    // and uses FtxPrimaryBrush.
                    context.PushParent(obj9);
                    // Path: /StyledElement.Styles[0](Styles)/Style[2](Style)/Style.Selector(Selector)
                        obj9.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.RadioButton)),"segment"),":checked");
                    // Path: /StyledElement.Styles[0](Styles)/Style[2](Style)/Styles/Setter[0](Setter)
                        global::Avalonia.Styling.Setter setter5 = new global::Avalonia.Styling.Setter();
                        {
                            context.PushParent(setter5);
                            setter5.Property = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
                            // The checked text color. It takes effect only while the checked
                            // pseudo-class is present and falls back to Style[0]'s value when the
                            // segment is unchecked.
                            setter5.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("FtxPrimaryBrush").ProvideValue(context);
                            context.PopParent();
                        }
                        ((global::Avalonia.Styling.StyleBase)obj9).Add(setter5);
                    context.PopParent();
                obj.Add(obj9);
                // Path: /StyledElement.Styles[0](Styles)/Style[3](Style)
                    var objC = new global::Avalonia.Styling.Style();
                    // Style[3] selects RadioButton.segment:pointerover /template/
                    // Border#PillBorder. While the pointer is over a segment, checked or not, the
                    // pill Border gets FtxControlBgBrush as its background.
                    context.PushParent(objC);
                    // Path: /StyledElement.Styles[0](Styles)/Style[3](Style)/Style.Selector(Selector)
                        objC.Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.RadioButton)),"segment"),":pointerover")), typeof(global::Avalonia.Controls.Border)), "PillBorder");
                    // Path: /StyledElement.Styles[0](Styles)/Style[3](Style)/Styles/Setter[0](Setter)
                        global::Avalonia.Styling.Setter setter6 = new global::Avalonia.Styling.Setter();
                        {
                            context.PushParent(setter6);
                            setter6.Property = global::Avalonia.Controls.Border.BackgroundProperty;
                            // Because Style[3] comes after Style[1], on a checked segment under
                            // the pointer this hover brush would replace the pill brush if the
                            // next rule were not there.
                            setter6.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("FtxControlBgBrush").ProvideValue(context);
                            context.PopParent();
                        }
                        ((global::Avalonia.Styling.StyleBase)objC).Add(setter6);
                    context.PopParent();
                obj.Add(objC);
                // Path: /StyledElement.Styles[0](Styles)/Style[4](Style)
                    var obj11 = new global::Avalonia.Styling.Style();
                    // Style[4] selects a segment that is checked and under the pointer at the same
                    // time, and again lands on Border#PillBorder. It is added after Style[3], so
                    // it sets FtxSegmentPillBrush back. Trace for a hovered checked segment:
                    // Style[1] sets the pill brush, Style[3] sets the hover brush, and Style[4]
                    // sets the pill brush again, so the segment still looks checked. Style[3] does
                    // not touch BoxShadow, so the shadow from Style[1] stays in every checked
                    // state.
                    context.PushParent(obj11);
                    // Path: /StyledElement.Styles[0](Styles)/Style[4](Style)/Style.Selector(Selector)
                        obj11.Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.RadioButton)),"segment"),":checked"),":pointerover")), typeof(global::Avalonia.Controls.Border)), "PillBorder");
                    // Path: /StyledElement.Styles[0](Styles)/Style[4](Style)/Styles/Setter[0](Setter)
                        global::Avalonia.Styling.Setter setter7 = new global::Avalonia.Styling.Setter();
                        {
                            context.PushParent(setter7);
                            setter7.Property = global::Avalonia.Controls.Border.BackgroundProperty;
                            // Same brush key as Style[1]. If the checked pill color changes, both
                            // keys have to stay in step, or a checked segment would change color
                            // when hovered.
                            setter7.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("FtxSegmentPillBrush").ProvideValue(context);
                            context.PopParent();
                        }
                        ((global::Avalonia.Styling.StyleBase)obj11).Add(setter7);
                    context.PopParent();
                obj.Add(obj11);
                // Path: /StyledElement.Styles[0](Styles)/Style[5](Style)
                    var obj12 = new global::Avalonia.Styling.Style();
                    // Style[5] selects Button.toolbar: flat buttons with no fill or border of
                    // their own, with padding, corner radius and text color set here.
                    context.PushParent(obj12);
                    // Path: /StyledElement.Styles[0](Styles)/Style[5](Style)/Style.Selector(Selector)
                        obj12.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Button)),"toolbar");
                    // Path: /StyledElement.Styles[0](Styles)/Style[5](Style)/Styles/Setter[0](Setter)
                        global::Avalonia.Styling.Setter setter8 = new global::Avalonia.Styling.Setter();
                        setter8.Property = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
                        // The color value is in ARGB order, and its alpha byte is zero, so this
                        // brush is fully transparent. The button's own background is therefore
                        // invisible, and any visible fill has to come from the hover rule on the
                        // template presenter below.
                        setter8.Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(0x00FFFFFF);
                        ((global::Avalonia.Styling.StyleBase)obj12).Add(setter8);
                    // Path: /StyledElement.Styles[0](Styles)/Style[5](Style)/Styles/Setter[1](Setter)
                        global::Avalonia.Styling.Setter setter9 = new global::Avalonia.Styling.Setter();
                        setter9.Property = global::Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty;
                        // A zero Thickness on every side removes the button's border width
                        // entirely.
                        setter9.Value = new global::Avalonia.Thickness(0, 0, 0, 0);
                        ((global::Avalonia.Styling.StyleBase)obj12).Add(setter9);
                    // Path: /StyledElement.Styles[0](Styles)/Style[5](Style)/Styles/Setter[2](Setter)
                        global::Avalonia.Styling.Setter setter10 = new global::Avalonia.Styling.Setter();
                        setter10.Property = global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty;
                        // Thickness takes left, top, right and bottom, so this is 7 on the left
                        // and right and 5 on the top and bottom.
                        setter10.Value = new global::Avalonia.Thickness(7, 5, 7, 5);
                        ((global::Avalonia.Styling.StyleBase)obj12).Add(setter10);
                    // Path: /StyledElement.Styles[0](Styles)/Style[5](Style)/Styles/Setter[3](Setter)
                        global::Avalonia.Styling.Setter setter11 = new global::Avalonia.Styling.Setter();
                        setter11.Property = global::Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty;
                        // CornerRadius takes top-left, top-right, bottom-right and bottom-left, so
                        // all four corners get radius 6.
                        setter11.Value = new global::Avalonia.CornerRadius(6, 6, 6, 6);
                        ((global::Avalonia.Styling.StyleBase)obj12).Add(setter11);
                    // Path: /StyledElement.Styles[0](Styles)/Style[5](Style)/Styles/Setter[4](Setter)
                        global::Avalonia.Styling.Setter setter12 = new global::Avalonia.Styling.Setter();
                        {
                            context.PushParent(setter12);
                            setter12.Property = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
                            // Toolbar text uses FtxPrimaryBrush. The value follows the resource
                            // key at runtime, the same way as the other dynamic brushes in this
                            // method.
                            setter12.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("FtxPrimaryBrush").ProvideValue(context);
                            context.PopParent();
                        }
                        ((global::Avalonia.Styling.StyleBase)obj12).Add(setter12);
                    context.PopParent();
                obj.Add(obj12);
                // Path: /StyledElement.Styles[0](Styles)/Style[6](Style)
                    var objF = new global::Avalonia.Styling.Style();
                    // Style[6] selects Button.toolbar:pointerover /template/ ContentPresenter. The
                    // hover fill is set on the presenter inside the button's template, not on
                    // Button.Background. It therefore shows only if that template has a
                    // ContentPresenter, and it leaves the transparent background from Style[5]
                    // unchanged.
                    context.PushParent(objF);
                    // Path: /StyledElement.Styles[0](Styles)/Style[6](Style)/Style.Selector(Selector)
                        objF.Selector = global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Button)),"toolbar"),":pointerover")), typeof(global::Avalonia.Controls.Presenters.ContentPresenter));
                    // Path: /StyledElement.Styles[0](Styles)/Style[6](Style)/Styles/Setter[0](Setter)
                        global::Avalonia.Styling.Setter setter13 = new global::Avalonia.Styling.Setter();
                        {
                            context.PushParent(setter13);
                            setter13.Property = global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty;
                            // ContentPresenter.BackgroundProperty is the presenter's own property.
                            // The setter must use it because the selector's last step is of type
                            // ContentPresenter.
                            setter13.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("FtxControlBgBrush").ProvideValue(context);
                            context.PopParent();
                        }
                        ((global::Avalonia.Styling.StyleBase)objF).Add(setter13);
                    context.PopParent();
                obj.Add(objF);
                // Path: /StyledElement.Styles[0](Styles)/Style[7](Style)
                    // Path: /StyledElement.Styles[0](Styles)/Style[7](Style)/Style.Selector(Selector)
                    var obj15 = new global::Avalonia.Styling.Style();
                    // Style[7] selects Button.toolbar:disabled. This style and several later ones
                    // are never pushed onto the parent stack, because none of their setters calls
                    // a markup extension; they take only literal values.
                    obj15.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Button)),"toolbar"),":disabled");
                    // Path: /StyledElement.Styles[0](Styles)/Style[7](Style)/Styles/Setter[0](Setter)
                        global::Avalonia.Styling.Setter setter14 = new global::Avalonia.Styling.Setter();
                        setter14.Property = global::Avalonia.Visual.OpacityProperty;
                        // Opacity 0.35 applies to the button as a whole, content included, so a
                        // disabled toolbar button is drawn at 35 percent. Opacity multiplies down
                        // the visual tree, so any opacity set on parts inside the button is
                        // reduced further.
                        setter14.Value = 0.35d;
                        ((global::Avalonia.Styling.StyleBase)obj15).Add(setter14);
                    // Added without a PopParent, which matches the missing push above. Adding a
                    // pop here would remove the root collection from the stack too early.
                    obj.Add(obj15);
                // Path: /StyledElement.Styles[0](Styles)/Style[8](Style)
                    var obj17 = new global::Avalonia.Styling.Style();
                    // Style[8] selects TextBlock.sectionHeader: small, semi-bold, letter-spaced
                    // text in the secondary brush, centered vertically.
                    context.PushParent(obj17);
                    // Path: /StyledElement.Styles[0](Styles)/Style[8](Style)/Style.Selector(Selector)
                        obj17.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.TextBlock)),"sectionHeader");
                    // Path: /StyledElement.Styles[0](Styles)/Style[8](Style)/Styles/Setter[0](Setter)
                        global::Avalonia.Styling.Setter setter15 = new global::Avalonia.Styling.Setter();
                        setter15.Property = global::Avalonia.Controls.TextBlock.FontSizeProperty;
                        // Size 11, the same as the iptcLabel and sidebarEmpty text further down.
                        // It is larger than iptcSection at 9 and smaller than the iptc text box at
                        // 12.
                        setter15.Value = 11d;
                        ((global::Avalonia.Styling.StyleBase)obj17).Add(setter15);
                    // Path: /StyledElement.Styles[0](Styles)/Style[8](Style)/Styles/Setter[1](Setter)
                        global::Avalonia.Styling.Setter setter16 = new global::Avalonia.Styling.Setter();
                        setter16.Property = global::Avalonia.Controls.TextBlock.FontWeightProperty;
                        setter16.Value = global::Avalonia.Media.FontWeight.SemiBold;
                        ((global::Avalonia.Styling.StyleBase)obj17).Add(setter16);
                    // Path: /StyledElement.Styles[0](Styles)/Style[8](Style)/Styles/Setter[2](Setter)
                        global::Avalonia.Styling.Setter setter17 = new global::Avalonia.Styling.Setter();
                        setter17.Property = global::Avalonia.Controls.TextBlock.LetterSpacingProperty;
                        // Adds 1 unit of extra space between letters, which iptcSection repeats
                        // below.
                        setter17.Value = 1d;
                        ((global::Avalonia.Styling.StyleBase)obj17).Add(setter17);
                    // Path: /StyledElement.Styles[0](Styles)/Style[8](Style)/Styles/Setter[3](Setter)
                        global::Avalonia.Styling.Setter setter18 = new global::Avalonia.Styling.Setter();
                        {
                            context.PushParent(setter18);
                            setter18.Property = global::Avalonia.Controls.TextBlock.ForegroundProperty;
                            // Section headers use the same secondary brush key as unchecked
                            // segment text in Style[0].
                            setter18.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("FtxSecondaryBrush").ProvideValue(context);
                            context.PopParent();
                        }
                        ((global::Avalonia.Styling.StyleBase)obj17).Add(setter18);
                    // Path: /StyledElement.Styles[0](Styles)/Style[8](Style)/Styles/Setter[4](Setter)
                        global::Avalonia.Styling.Setter setter19 = new global::Avalonia.Styling.Setter();
                        setter19.Property = global::Avalonia.Layout.Layoutable.VerticalAlignmentProperty;
                        // Centers the header within the vertical space its parent gives it, so in
                        // a row taller than the text it sits in the middle instead of at the top.
                        setter19.Value = global::Avalonia.Layout.VerticalAlignment.Center;
                        ((global::Avalonia.Styling.StyleBase)obj17).Add(setter19);
                    context.PopParent();
                obj.Add(obj17);
                // Path: /StyledElement.Styles[0](Styles)/Style[9](Style)
                    // Path: /StyledElement.Styles[0](Styles)/Style[9](Style)/Style.Selector(Selector)
                    var obj20 = new global::Avalonia.Styling.Style();
                    // Style[9] selects Expander.sidebar. It uses literal values only, so it is not
                    // pushed. It clears the expander's own fill, border and padding.
                    obj20.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Expander)),"sidebar");
                    // Path: /StyledElement.Styles[0](Styles)/Style[9](Style)/Styles/Setter[0](Setter)
                        global::Avalonia.Styling.Setter setter20 = new global::Avalonia.Styling.Setter();
                        setter20.Property = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
                        setter20.Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(0x00FFFFFF);
                        ((global::Avalonia.Styling.StyleBase)obj20).Add(setter20);
                    // Path: /StyledElement.Styles[0](Styles)/Style[9](Style)/Styles/Setter[1](Setter)
                        global::Avalonia.Styling.Setter setter21 = new global::Avalonia.Styling.Setter();
                        setter21.Property = global::Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty;
                        setter21.Value = new global::Avalonia.Thickness(0, 0, 0, 0);
                        ((global::Avalonia.Styling.StyleBase)obj20).Add(setter21);
                    // Path: /StyledElement.Styles[0](Styles)/Style[9](Style)/Styles/Setter[2](Setter)
                        global::Avalonia.Styling.Setter setter22 = new global::Avalonia.Styling.Setter();
                        setter22.Property = global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty;
                        setter22.Value = new global::Avalonia.Thickness(0, 0, 0, 0);
                        ((global::Avalonia.Styling.StyleBase)obj20).Add(setter22);
                    // Path: /StyledElement.Styles[0](Styles)/Style[9](Style)/Styles/Setter[3](Setter)
                        global::Avalonia.Styling.Setter setter23 = new global::Avalonia.Styling.Setter();
                        setter23.Property = global::Avalonia.Layout.Layoutable.MinHeightProperty;
                        // MinHeight 0 sets the minimum height to zero, so no minimum height
                        // applies to a sidebar expander.
                        setter23.Value = 0d;
                        ((global::Avalonia.Styling.StyleBase)obj20).Add(setter23);
                    obj.Add(obj20);
                // Path: /StyledElement.Styles[0](Styles)/Style[10](Style)
                    // Path: /StyledElement.Styles[0](Styles)/Style[10](Style)/Style.Selector(Selector)
                    var obj24 = new global::Avalonia.Styling.Style();
                    // Style[10] selects Expander.sidebar /template/ ToggleButton, which is the
                    // toggle button inside the expander's template. Trace: with padding 4 on each
                    // side and MinHeight 24, content 16 tall gives 4 + 16 + 4 = 24, exactly the
                    // minimum. Shorter content still leaves the toggle 24 tall.
                    obj24.Selector = global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Expander)),"sidebar")), typeof(global::Avalonia.Controls.Primitives.ToggleButton));
                    // Path: /StyledElement.Styles[0](Styles)/Style[10](Style)/Styles/Setter[0](Setter)
                        global::Avalonia.Styling.Setter setter24 = new global::Avalonia.Styling.Setter();
                        setter24.Property = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
                        // Transparent in the same way as the toolbar background, so the toggle
                        // draws no fill of its own.
                        setter24.Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(0x00FFFFFF);
                        ((global::Avalonia.Styling.StyleBase)obj24).Add(setter24);
                    // Path: /StyledElement.Styles[0](Styles)/Style[10](Style)/Styles/Setter[1](Setter)
                        global::Avalonia.Styling.Setter setter25 = new global::Avalonia.Styling.Setter();
                        setter25.Property = global::Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty;
                        setter25.Value = new global::Avalonia.Thickness(0, 0, 0, 0);
                        ((global::Avalonia.Styling.StyleBase)obj24).Add(setter25);
                    // Path: /StyledElement.Styles[0](Styles)/Style[10](Style)/Styles/Setter[2](Setter)
                        global::Avalonia.Styling.Setter setter26 = new global::Avalonia.Styling.Setter();
                        setter26.Property = global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty;
                        // Padding of 4 on all four sides.
                        setter26.Value = new global::Avalonia.Thickness(4, 4, 4, 4);
                        ((global::Avalonia.Styling.StyleBase)obj24).Add(setter26);
                    // Path: /StyledElement.Styles[0](Styles)/Style[10](Style)/Styles/Setter[3](Setter)
                        global::Avalonia.Styling.Setter setter27 = new global::Avalonia.Styling.Setter();
                        setter27.Property = global::Avalonia.Layout.Layoutable.MinHeightProperty;
                        setter27.Value = 24d;
                        ((global::Avalonia.Styling.StyleBase)obj24).Add(setter27);
                    obj.Add(obj24);
                // Path: /StyledElement.Styles[0](Styles)/Style[11](Style)
                    // Path: /StyledElement.Styles[0](Styles)/Style[11](Style)/Style.Selector(Selector)
                    var obj28 = new global::Avalonia.Styling.Style();
                    // Style[11] selects Expander.sidebar /template/ Border#ExpanderContent. It
                    // matches only if the expander's template contains a Border with that exact
                    // name; otherwise it matches nothing.
                    obj28.Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Expander)),"sidebar")), typeof(global::Avalonia.Controls.Border)), "ExpanderContent");
                    // Path: /StyledElement.Styles[0](Styles)/Style[11](Style)/Styles/Setter[0](Setter)
                        global::Avalonia.Styling.Setter setter28 = new global::Avalonia.Styling.Setter();
                        setter28.Property = global::Avalonia.Controls.Border.BackgroundProperty;
                        setter28.Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(0x00FFFFFF);
                        ((global::Avalonia.Styling.StyleBase)obj28).Add(setter28);
                    // Path: /StyledElement.Styles[0](Styles)/Style[11](Style)/Styles/Setter[1](Setter)
                        global::Avalonia.Styling.Setter setter29 = new global::Avalonia.Styling.Setter();
                        setter29.Property = global::Avalonia.Controls.Border.BorderThicknessProperty;
                        setter29.Value = new global::Avalonia.Thickness(0, 0, 0, 0);
                        ((global::Avalonia.Styling.StyleBase)obj28).Add(setter29);
                    // Path: /StyledElement.Styles[0](Styles)/Style[11](Style)/Styles/Setter[2](Setter)
                        global::Avalonia.Styling.Setter setter30 = new global::Avalonia.Styling.Setter();
                        // Border inherits Padding from Decorator, so the Decorator property is the
                        // one that has to be set here.
                        setter30.Property = global::Avalonia.Controls.Decorator.PaddingProperty;
                        // Left 6 and bottom 2, with nothing on the top or right, so the content
                        // inside this border is indented 6 from its left edge and has 2 of space
                        // below.
                        setter30.Value = new global::Avalonia.Thickness(6, 0, 0, 2);
                        ((global::Avalonia.Styling.StyleBase)obj28).Add(setter30);
                    // Path: /StyledElement.Styles[0](Styles)/Style[11](Style)/Styles/Setter[3](Setter)
                        global::Avalonia.Styling.Setter setter31 = new global::Avalonia.Styling.Setter();
                        setter31.Property = global::Avalonia.Layout.Layoutable.MinHeightProperty;
                        setter31.Value = 0d;
                        ((global::Avalonia.Styling.StyleBase)obj28).Add(setter31);
                    obj.Add(obj28);
                // Path: /StyledElement.Styles[0](Styles)/Style[12](Style)
                    // Path: /StyledElement.Styles[0](Styles)/Style[12](Style)/Style.Selector(Selector)
                    var obj32 = new global::Avalonia.Styling.Style();
                    // Style[12] adds the expanded pseudo-class to the selector of Style[11]. It
                    // sets the same transparent background and zero border again, but for the
                    // expanded state only; padding and minimum height are left to Style[11].
                    obj32.Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Expander)),"sidebar"),":expanded")), typeof(global::Avalonia.Controls.Border)), "ExpanderContent");
                    // Path: /StyledElement.Styles[0](Styles)/Style[12](Style)/Styles/Setter[0](Setter)
                        global::Avalonia.Styling.Setter setter32 = new global::Avalonia.Styling.Setter();
                        setter32.Property = global::Avalonia.Controls.Border.BackgroundProperty;
                        setter32.Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(0x00FFFFFF);
                        ((global::Avalonia.Styling.StyleBase)obj32).Add(setter32);
                    // Path: /StyledElement.Styles[0](Styles)/Style[12](Style)/Styles/Setter[1](Setter)
                        global::Avalonia.Styling.Setter setter33 = new global::Avalonia.Styling.Setter();
                        setter33.Property = global::Avalonia.Controls.Border.BorderThicknessProperty;
                        setter33.Value = new global::Avalonia.Thickness(0, 0, 0, 0);
                        ((global::Avalonia.Styling.StyleBase)obj32).Add(setter33);
                    obj.Add(obj32);
                // Path: /StyledElement.Styles[0](Styles)/Style[13](Style)
                    var obj34 = new global::Avalonia.Styling.Style();
                    // Style[13] selects Button.sidebarRow. Like the toolbar button it has a
                    // transparent background and no border, but it has wider padding and
                    // left-aligned content.
                    context.PushParent(obj34);
                    // Path: /StyledElement.Styles[0](Styles)/Style[13](Style)/Style.Selector(Selector)
                        obj34.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Button)),"sidebarRow");
                    // Path: /StyledElement.Styles[0](Styles)/Style[13](Style)/Styles/Setter[0](Setter)
                        global::Avalonia.Styling.Setter setter35 = new global::Avalonia.Styling.Setter();
                        setter35.Property = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
                        setter35.Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(0x00FFFFFF);
                        ((global::Avalonia.Styling.StyleBase)obj34).Add(setter35);
                    // Path: /StyledElement.Styles[0](Styles)/Style[13](Style)/Styles/Setter[1](Setter)
                        global::Avalonia.Styling.Setter setter36 = new global::Avalonia.Styling.Setter();
                        setter36.Property = global::Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty;
                        setter36.Value = new global::Avalonia.Thickness(0, 0, 0, 0);
                        ((global::Avalonia.Styling.StyleBase)obj34).Add(setter36);
                    // Path: /StyledElement.Styles[0](Styles)/Style[13](Style)/Styles/Setter[2](Setter)
                        global::Avalonia.Styling.Setter setter37 = new global::Avalonia.Styling.Setter();
                        setter37.Property = global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty;
                        // 10 on the left and right and 4 on the top and bottom, wider on the sides
                        // than the toolbar's 7 and 5.
                        setter37.Value = new global::Avalonia.Thickness(10, 4, 10, 4);
                        ((global::Avalonia.Styling.StyleBase)obj34).Add(setter37);
                    // Path: /StyledElement.Styles[0](Styles)/Style[13](Style)/Styles/Setter[3](Setter)
                        global::Avalonia.Styling.Setter setter38 = new global::Avalonia.Styling.Setter();
                        setter38.Property = global::Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty;
                        setter38.Value = new global::Avalonia.CornerRadius(6, 6, 6, 6);
                        ((global::Avalonia.Styling.StyleBase)obj34).Add(setter38);
                    // Path: /StyledElement.Styles[0](Styles)/Style[13](Style)/Styles/Setter[4](Setter)
                        global::Avalonia.Styling.Setter setter39 = new global::Avalonia.Styling.Setter();
                        setter39.Property = global::Avalonia.Controls.ContentControl.HorizontalContentAlignmentProperty;
                        // Content sits at the left inside the button. Rows whose labels have
                        // different widths therefore line up on one left edge instead of each
                        // being centered.
                        setter39.Value = global::Avalonia.Layout.HorizontalAlignment.Left;
                        ((global::Avalonia.Styling.StyleBase)obj34).Add(setter39);
                    // Path: /StyledElement.Styles[0](Styles)/Style[13](Style)/Styles/Setter[5](Setter)
                        global::Avalonia.Styling.Setter setter40 = new global::Avalonia.Styling.Setter();
                        {
                            context.PushParent(setter40);
                            setter40.Property = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
                            // Same FtxPrimaryBrush key as the toolbar text, so both kinds of
                            // button follow one resource.
                            setter40.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("FtxPrimaryBrush").ProvideValue(context);
                            context.PopParent();
                        }
                        ((global::Avalonia.Styling.StyleBase)obj34).Add(setter40);
                    context.PopParent();
                obj.Add(obj34);
                // Path: /StyledElement.Styles[0](Styles)/Style[14](Style)
                    var obj41 = new global::Avalonia.Styling.Style();
                    // Style[14] selects Button.sidebarRow:pointerover /template/ ContentPresenter.
                    // It uses the same approach and the same FtxControlBgBrush as the toolbar
                    // hover in Style[6].
                    context.PushParent(obj41);
                    // Path: /StyledElement.Styles[0](Styles)/Style[14](Style)/Style.Selector(Selector)
                        obj41.Selector = global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Button)),"sidebarRow"),":pointerover")), typeof(global::Avalonia.Controls.Presenters.ContentPresenter));
                    // Path: /StyledElement.Styles[0](Styles)/Style[14](Style)/Styles/Setter[0](Setter)
                        global::Avalonia.Styling.Setter setter42 = new global::Avalonia.Styling.Setter();
                        {
                            context.PushParent(setter42);
                            setter42.Property = global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty;
                            setter42.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("FtxControlBgBrush").ProvideValue(context);
                            context.PopParent();
                        }
                        ((global::Avalonia.Styling.StyleBase)obj41).Add(setter42);
                    context.PopParent();
                obj.Add(obj41);
                // Path: /StyledElement.Styles[0](Styles)/Style[15](Style)
                    // Path: /StyledElement.Styles[0](Styles)/Style[15](Style)/Style.Selector(Selector)
                    var obj43 = new global::Avalonia.Styling.Style();
                    // Style[15] selects Button.trayBadge. Here the push comes before the selector
                    // is assigned. The order does not matter for the selector, since it uses no
                    // extension; the push only has to happen before the first ProvideValue call.
                    context.PushParent(obj43);
                    obj43.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Button)),"trayBadge");
                    // Path: /StyledElement.Styles[0](Styles)/Style[15](Style)/Styles/Setter[0](Setter)
                        global::Avalonia.Styling.Setter setter44 = new global::Avalonia.Styling.Setter();
                        {
                            context.PushParent(setter44);
                            setter44.Property = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
                            // The badge's own background is FtxGreenBrush, which is the fill that
                            // stays visible when the pointer is not over it.
                            setter44.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("FtxGreenBrush").ProvideValue(context);
                            context.PopParent();
                        }
                        ((global::Avalonia.Styling.StyleBase)obj43).Add(setter44);
                    // Path: /StyledElement.Styles[0](Styles)/Style[15](Style)/Styles/Setter[1](Setter)
                        global::Avalonia.Styling.Setter setter45 = new global::Avalonia.Styling.Setter();
                        setter45.Property = global::Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty;
                        setter45.Value = new global::Avalonia.Thickness(0, 0, 0, 0);
                        ((global::Avalonia.Styling.StyleBase)obj43).Add(setter45);
                    // Path: /StyledElement.Styles[0](Styles)/Style[15](Style)/Styles/Setter[2](Setter)
                        global::Avalonia.Styling.Setter setter46 = new global::Avalonia.Styling.Setter();
                        setter46.Property = global::Avalonia.Layout.Layoutable.WidthProperty;
                        // Width and Height are both 17, so the badge is a square box before its
                        // corners are rounded.
                        setter46.Value = 17d;
                        ((global::Avalonia.Styling.StyleBase)obj43).Add(setter46);
                    // Path: /StyledElement.Styles[0](Styles)/Style[15](Style)/Styles/Setter[3](Setter)
                        global::Avalonia.Styling.Setter setter47 = new global::Avalonia.Styling.Setter();
                        setter47.Property = global::Avalonia.Layout.Layoutable.HeightProperty;
                        setter47.Value = 17d;
                        ((global::Avalonia.Styling.StyleBase)obj43).Add(setter47);
                    // Path: /StyledElement.Styles[0](Styles)/Style[15](Style)/Styles/Setter[4](Setter)
                        global::Avalonia.Styling.Setter setter48 = new global::Avalonia.Styling.Setter();
                        setter48.Property = global::Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty;
                        // Radius 9 is more than half of the 17-unit side (8.5), so the rounded
                        // corners meet and the badge is drawn as a circle. If Width and Height
                        // change, the radius has to stay at least half of the new side for the
                        // shape to remain round.
                        setter48.Value = new global::Avalonia.CornerRadius(9, 9, 9, 9);
                        ((global::Avalonia.Styling.StyleBase)obj43).Add(setter48);
                    // Path: /StyledElement.Styles[0](Styles)/Style[15](Style)/Styles/Setter[5](Setter)
                        global::Avalonia.Styling.Setter setter49 = new global::Avalonia.Styling.Setter();
                        setter49.Property = global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty;
                        // Zero padding leaves the whole 17 by 17 area to the content. The next two
                        // setters center that content in both directions.
                        setter49.Value = new global::Avalonia.Thickness(0, 0, 0, 0);
                        ((global::Avalonia.Styling.StyleBase)obj43).Add(setter49);
                    // Path: /StyledElement.Styles[0](Styles)/Style[15](Style)/Styles/Setter[6](Setter)
                        global::Avalonia.Styling.Setter setter50 = new global::Avalonia.Styling.Setter();
                        setter50.Property = global::Avalonia.Controls.ContentControl.HorizontalContentAlignmentProperty;
                        setter50.Value = global::Avalonia.Layout.HorizontalAlignment.Center;
                        ((global::Avalonia.Styling.StyleBase)obj43).Add(setter50);
                    // Path: /StyledElement.Styles[0](Styles)/Style[15](Style)/Styles/Setter[7](Setter)
                        global::Avalonia.Styling.Setter setter51 = new global::Avalonia.Styling.Setter();
                        setter51.Property = global::Avalonia.Controls.ContentControl.VerticalContentAlignmentProperty;
                        setter51.Value = global::Avalonia.Layout.VerticalAlignment.Center;
                        ((global::Avalonia.Styling.StyleBase)obj43).Add(setter51);
                    context.PopParent();
                obj.Add(obj43);
                // Path: /StyledElement.Styles[0](Styles)/Style[16](Style)
                    var obj52 = new global::Avalonia.Styling.Style();
                    // Style[16] selects Button.trayBadge:pointerover /template/ ContentPresenter.
                    // On hover it keeps FtxGreenBrush on the presenter and lowers the presenter's
                    // opacity.
                    context.PushParent(obj52);
                    // Path: /StyledElement.Styles[0](Styles)/Style[16](Style)/Style.Selector(Selector)
                        obj52.Selector = global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Button)),"trayBadge"),":pointerover")), typeof(global::Avalonia.Controls.Presenters.ContentPresenter));
                    // Path: /StyledElement.Styles[0](Styles)/Style[16](Style)/Styles/Setter[0](Setter)
                        global::Avalonia.Styling.Setter setter53 = new global::Avalonia.Styling.Setter();
                        {
                            context.PushParent(setter53);
                            setter53.Property = global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty;
                            setter53.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("FtxGreenBrush").ProvideValue(context);
                            context.PopParent();
                        }
                        ((global::Avalonia.Styling.StyleBase)obj52).Add(setter53);
                    // Path: /StyledElement.Styles[0](Styles)/Style[16](Style)/Styles/Setter[1](Setter)
                        global::Avalonia.Styling.Setter setter54 = new global::Avalonia.Styling.Setter();
                        setter54.Property = global::Avalonia.Visual.OpacityProperty;
                        // The 0.85 opacity is set on the presenter only, so on hover the
                        // presenter's green fill and its content fade slightly. The button element
                        // itself keeps its opacity.
                        setter54.Value = 0.85d;
                        ((global::Avalonia.Styling.StyleBase)obj52).Add(setter54);
                    context.PopParent();
                obj.Add(obj52);
                // Path: /StyledElement.Styles[0](Styles)/Style[17](Style)
                    var obj55 = new global::Avalonia.Styling.Style();
                    // Style[17] selects Border.sectionCard: a rounded panel with a one-unit
                    // divider-colored outline and uniform inner spacing.
                    context.PushParent(obj55);
                    // Path: /StyledElement.Styles[0](Styles)/Style[17](Style)/Style.Selector(Selector)
                        obj55.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.Border)), "sectionCard");
                    // Path: /StyledElement.Styles[0](Styles)/Style[17](Style)/Styles/Setter[0](Setter)
                        global::Avalonia.Styling.Setter setter55 = new global::Avalonia.Styling.Setter();
                        {
                            context.PushParent(setter55);
                            setter55.Property = global::Avalonia.Controls.Border.BackgroundProperty;
                            // The card fill is FtxPanelBgBrush, a key used by no other rule in
                            // this set.
                            setter55.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("FtxPanelBgBrush").ProvideValue(context);
                            context.PopParent();
                        }
                        ((global::Avalonia.Styling.StyleBase)obj55).Add(setter55);
                    // Path: /StyledElement.Styles[0](Styles)/Style[17](Style)/Styles/Setter[1](Setter)
                        global::Avalonia.Styling.Setter setter56 = new global::Avalonia.Styling.Setter();
                        setter56.Property = global::Avalonia.Controls.Border.CornerRadiusProperty;
                        // Radius 8 on all four corners, larger than the 6 used for the buttons and
                        // 5 for the text box.
                        setter56.Value = new global::Avalonia.CornerRadius(8, 8, 8, 8);
                        ((global::Avalonia.Styling.StyleBase)obj55).Add(setter56);
                    // Path: /StyledElement.Styles[0](Styles)/Style[17](Style)/Styles/Setter[2](Setter)
                        global::Avalonia.Styling.Setter setter57 = new global::Avalonia.Styling.Setter();
                        setter57.Property = global::Avalonia.Controls.Decorator.PaddingProperty;
                        // Padding 12 on every side, set through Decorator because Border inherits
                        // it.
                        setter57.Value = new global::Avalonia.Thickness(12, 12, 12, 12);
                        ((global::Avalonia.Styling.StyleBase)obj55).Add(setter57);
                    // Path: /StyledElement.Styles[0](Styles)/Style[17](Style)/Styles/Setter[3](Setter)
                        global::Avalonia.Styling.Setter setter58 = new global::Avalonia.Styling.Setter();
                        {
                            context.PushParent(setter58);
                            setter58.Property = global::Avalonia.Controls.Border.BorderBrushProperty;
                            // The outline color comes from FtxDividerBrush. It only shows because
                            // the next setter gives the border a nonzero thickness.
                            setter58.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("FtxDividerBrush").ProvideValue(context);
                            context.PopParent();
                        }
                        ((global::Avalonia.Styling.StyleBase)obj55).Add(setter58);
                    // Path: /StyledElement.Styles[0](Styles)/Style[17](Style)/Styles/Setter[4](Setter)
                        global::Avalonia.Styling.Setter setter59 = new global::Avalonia.Styling.Setter();
                        setter59.Property = global::Avalonia.Controls.Border.BorderThicknessProperty;
                        // One unit on each side. With the padding of 12, content starts 13 units
                        // in from the card's outer edge.
                        setter59.Value = new global::Avalonia.Thickness(1, 1, 1, 1);
                        ((global::Avalonia.Styling.StyleBase)obj55).Add(setter59);
                    context.PopParent();
                obj.Add(obj55);
                // Path: /StyledElement.Styles[0](Styles)/Style[18](Style)
                    var obj60 = new global::Avalonia.Styling.Style();
                    // Style[18] selects TextBlock.iptcSection: the smallest, letter-spaced heading
                    // text, in the tertiary brush.
                    context.PushParent(obj60);
                    // Path: /StyledElement.Styles[0](Styles)/Style[18](Style)/Style.Selector(Selector)
                        obj60.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.TextBlock)),"iptcSection");
                    // Path: /StyledElement.Styles[0](Styles)/Style[18](Style)/Styles/Setter[0](Setter)
                        global::Avalonia.Styling.Setter setter61 = new global::Avalonia.Styling.Setter();
                        setter61.Property = global::Avalonia.Controls.TextBlock.FontSizeProperty;
                        // Size 9, the smallest text in this set.
                        setter61.Value = 9d;
                        ((global::Avalonia.Styling.StyleBase)obj60).Add(setter61);
                    // Path: /StyledElement.Styles[0](Styles)/Style[18](Style)/Styles/Setter[1](Setter)
                        global::Avalonia.Styling.Setter setter62 = new global::Avalonia.Styling.Setter();
                        setter62.Property = global::Avalonia.Controls.TextBlock.FontWeightProperty;
                        setter62.Value = global::Avalonia.Media.FontWeight.SemiBold;
                        ((global::Avalonia.Styling.StyleBase)obj60).Add(setter62);
                    // Path: /StyledElement.Styles[0](Styles)/Style[18](Style)/Styles/Setter[2](Setter)
                        global::Avalonia.Styling.Setter setter63 = new global::Avalonia.Styling.Setter();
                        setter63.Property = global::Avalonia.Controls.TextBlock.LetterSpacingProperty;
                        setter63.Value = 1d;
                        ((global::Avalonia.Styling.StyleBase)obj60).Add(setter63);
                    // Path: /StyledElement.Styles[0](Styles)/Style[18](Style)/Styles/Setter[3](Setter)
                        global::Avalonia.Styling.Setter setter64 = new global::Avalonia.Styling.Setter();
                        {
                            context.PushParent(setter64);
                            setter64.Property = global::Avalonia.Controls.TextBlock.ForegroundProperty;
                            // FtxTertiaryBrush is shared only with sidebarEmpty text in Style[21].
                            setter64.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("FtxTertiaryBrush").ProvideValue(context);
                            context.PopParent();
                        }
                        ((global::Avalonia.Styling.StyleBase)obj60).Add(setter64);
                    // Path: /StyledElement.Styles[0](Styles)/Style[18](Style)/Styles/Setter[4](Setter)
                        global::Avalonia.Styling.Setter setter65 = new global::Avalonia.Styling.Setter();
                        setter65.Property = global::Avalonia.Layout.Layoutable.MarginProperty;
                        // 8 above and 2 below, which separates each section from the one before it
                        // more than from the lines that follow.
                        setter65.Value = new global::Avalonia.Thickness(0, 8, 0, 2);
                        ((global::Avalonia.Styling.StyleBase)obj60).Add(setter65);
                    context.PopParent();
                obj.Add(obj60);
                // Path: /StyledElement.Styles[0](Styles)/Style[19](Style)
                    var obj66 = new global::Avalonia.Styling.Style();
                    // Style[19] selects TextBlock.iptcLabel: right-aligned labels in the secondary
                    // brush.
                    context.PushParent(obj66);
                    // Path: /StyledElement.Styles[0](Styles)/Style[19](Style)/Style.Selector(Selector)
                        obj66.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.TextBlock)),"iptcLabel");
                    // Path: /StyledElement.Styles[0](Styles)/Style[19](Style)/Styles/Setter[0](Setter)
                        global::Avalonia.Styling.Setter setter67 = new global::Avalonia.Styling.Setter();
                        setter67.Property = global::Avalonia.Controls.TextBlock.FontSizeProperty;
                        setter67.Value = 11d;
                        ((global::Avalonia.Styling.StyleBase)obj66).Add(setter67);
                    // Path: /StyledElement.Styles[0](Styles)/Style[19](Style)/Styles/Setter[1](Setter)
                        global::Avalonia.Styling.Setter setter68 = new global::Avalonia.Styling.Setter();
                        {
                            context.PushParent(setter68);
                            setter68.Property = global::Avalonia.Controls.TextBlock.ForegroundProperty;
                            setter68.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("FtxSecondaryBrush").ProvideValue(context);
                            context.PopParent();
                        }
                        ((global::Avalonia.Styling.StyleBase)obj66).Add(setter68);
                    // Path: /StyledElement.Styles[0](Styles)/Style[19](Style)/Styles/Setter[2](Setter)
                        global::Avalonia.Styling.Setter setter69 = new global::Avalonia.Styling.Setter();
                        setter69.Property = global::Avalonia.Layout.Layoutable.HorizontalAlignmentProperty;
                        // Right alignment places each label against the right edge of its slot, so
                        // labels of different lengths end at the same edge.
                        setter69.Value = global::Avalonia.Layout.HorizontalAlignment.Right;
                        ((global::Avalonia.Styling.StyleBase)obj66).Add(setter69);
                    // Path: /StyledElement.Styles[0](Styles)/Style[19](Style)/Styles/Setter[3](Setter)
                        global::Avalonia.Styling.Setter setter70 = new global::Avalonia.Styling.Setter();
                        setter70.Property = global::Avalonia.Layout.Layoutable.VerticalAlignmentProperty;
                        setter70.Value = global::Avalonia.Layout.VerticalAlignment.Center;
                        ((global::Avalonia.Styling.StyleBase)obj66).Add(setter70);
                    // Path: /StyledElement.Styles[0](Styles)/Style[19](Style)/Styles/Setter[4](Setter)
                        global::Avalonia.Styling.Setter setter71 = new global::Avalonia.Styling.Setter();
                        setter71.Property = global::Avalonia.Layout.Layoutable.MarginProperty;
                        // 8 on the right and 4 on the bottom, which keeps space between the label
                        // and whatever sits to its right and below it.
                        setter71.Value = new global::Avalonia.Thickness(0, 0, 8, 4);
                        ((global::Avalonia.Styling.StyleBase)obj66).Add(setter71);
                    context.PopParent();
                obj.Add(obj66);
                // Path: /StyledElement.Styles[0](Styles)/Style[20](Style)
                    var obj72 = new global::Avalonia.Styling.Style();
                    // Style[20] selects TextBox.iptc: a compact text box with a control-colored
                    // fill and no border.
                    context.PushParent(obj72);
                    // Path: /StyledElement.Styles[0](Styles)/Style[20](Style)/Style.Selector(Selector)
                        obj72.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.TextBox)),"iptc");
                    // Path: /StyledElement.Styles[0](Styles)/Style[20](Style)/Styles/Setter[0](Setter)
                        global::Avalonia.Styling.Setter setter73 = new global::Avalonia.Styling.Setter();
                        setter73.Property = global::Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty;
                        // Size 12, one step above the 11 used for labels.
                        setter73.Value = 12d;
                        ((global::Avalonia.Styling.StyleBase)obj72).Add(setter73);
                    // Path: /StyledElement.Styles[0](Styles)/Style[20](Style)/Styles/Setter[1](Setter)
                        global::Avalonia.Styling.Setter setter74 = new global::Avalonia.Styling.Setter();
                        setter74.Property = global::Avalonia.Layout.Layoutable.MinHeightProperty;
                        // Trace: with padding 3 above and 3 below and a zero border, 24 - 6 = 18
                        // units are left for the text line inside the minimum height. A taller
                        // line makes the box grow beyond 24.
                        setter74.Value = 24d;
                        ((global::Avalonia.Styling.StyleBase)obj72).Add(setter74);
                    // Path: /StyledElement.Styles[0](Styles)/Style[20](Style)/Styles/Setter[2](Setter)
                        global::Avalonia.Styling.Setter setter75 = new global::Avalonia.Styling.Setter();
                        setter75.Property = global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty;
                        // 6 on the left and right and 3 on the top and bottom.
                        setter75.Value = new global::Avalonia.Thickness(6, 3, 6, 3);
                        ((global::Avalonia.Styling.StyleBase)obj72).Add(setter75);
                    // Path: /StyledElement.Styles[0](Styles)/Style[20](Style)/Styles/Setter[3](Setter)
                        global::Avalonia.Styling.Setter setter76 = new global::Avalonia.Styling.Setter();
                        setter76.Property = global::Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty;
                        setter76.Value = new global::Avalonia.CornerRadius(5, 5, 5, 5);
                        ((global::Avalonia.Styling.StyleBase)obj72).Add(setter76);
                    // Path: /StyledElement.Styles[0](Styles)/Style[20](Style)/Styles/Setter[4](Setter)
                        global::Avalonia.Styling.Setter setter77 = new global::Avalonia.Styling.Setter();
                        {
                            context.PushParent(setter77);
                            setter77.Property = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
                            // FtxControlBgBrush, the same key the hover rules use, fills the text
                            // box at all times.
                            setter77.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("FtxControlBgBrush").ProvideValue(context);
                            context.PopParent();
                        }
                        ((global::Avalonia.Styling.StyleBase)obj72).Add(setter77);
                    // Path: /StyledElement.Styles[0](Styles)/Style[20](Style)/Styles/Setter[5](Setter)
                        global::Avalonia.Styling.Setter setter78 = new global::Avalonia.Styling.Setter();
                        setter78.Property = global::Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty;
                        // Zero border thickness means the box's outline comes only from the fill's
                        // edge; any border brush would not show.
                        setter78.Value = new global::Avalonia.Thickness(0, 0, 0, 0);
                        ((global::Avalonia.Styling.StyleBase)obj72).Add(setter78);
                    // Path: /StyledElement.Styles[0](Styles)/Style[20](Style)/Styles/Setter[6](Setter)
                        global::Avalonia.Styling.Setter setter79 = new global::Avalonia.Styling.Setter();
                        setter79.Property = global::Avalonia.Layout.Layoutable.MarginProperty;
                        // 4 below each box, matching the bottom margin of iptcLabel, so a label
                        // and its box have the same spacing below them.
                        setter79.Value = new global::Avalonia.Thickness(0, 0, 0, 4);
                        ((global::Avalonia.Styling.StyleBase)obj72).Add(setter79);
                    context.PopParent();
                obj.Add(obj72);
                // Path: /StyledElement.Styles[0](Styles)/Style[21](Style)
                    var obj80 = new global::Avalonia.Styling.Style();
                    // Style[21] selects TextBlock.sidebarEmpty: small tertiary-colored text.
                    context.PushParent(obj80);
                    // Path: /StyledElement.Styles[0](Styles)/Style[21](Style)/Style.Selector(Selector)
                        obj80.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.TextBlock)),"sidebarEmpty");
                    // Path: /StyledElement.Styles[0](Styles)/Style[21](Style)/Styles/Setter[0](Setter)
                        global::Avalonia.Styling.Setter setter81 = new global::Avalonia.Styling.Setter();
                        setter81.Property = global::Avalonia.Controls.TextBlock.FontSizeProperty;
                        setter81.Value = 11d;
                        ((global::Avalonia.Styling.StyleBase)obj80).Add(setter81);
                    // Path: /StyledElement.Styles[0](Styles)/Style[21](Style)/Styles/Setter[1](Setter)
                        global::Avalonia.Styling.Setter setter82 = new global::Avalonia.Styling.Setter();
                        {
                            context.PushParent(setter82);
                            setter82.Property = global::Avalonia.Controls.TextBlock.ForegroundProperty;
                            setter82.Value = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("FtxTertiaryBrush").ProvideValue(context);
                            context.PopParent();
                        }
                        ((global::Avalonia.Styling.StyleBase)obj80).Add(setter82);
                    // Path: /StyledElement.Styles[0](Styles)/Style[21](Style)/Styles/Setter[2](Setter)
                        global::Avalonia.Styling.Setter setter83 = new global::Avalonia.Styling.Setter();
                        setter83.Property = global::Avalonia.Layout.Layoutable.MarginProperty;
                        // 12 on the left and right and 2 on the top and bottom.
                        setter83.Value = new global::Avalonia.Thickness(12, 2, 12, 2);
                        ((global::Avalonia.Styling.StyleBase)obj80).Add(setter83);
                    context.PopParent();
                // The last rule added. Being last, it wins over any earlier rule in this set that
                // sets the same property on the same TextBlock.
                obj.Add(obj80);
                // Pops the root collection that was pushed before the first rule, leaving the
                // parent stack as it was before the build began.
                context.PopParent();
            }
            // The name scope is attached only when the root object is a StyledElement. The pattern
            // match performs the type test and the cast together, and if the test fails the method
            // goes on without attaching the scope.
            if ((object)parent is global::Avalonia.StyledElement __rootElement) { global::Avalonia.Controls.NameScope.SetNameScope(__rootElement, context.AvaloniaNameScope);}
            // Marks the context's name scope as complete after every rule has been added. It runs
            // whether or not the scope was attached in the step above.
            context.AvaloniaNameScope.Complete();
        }
    }
}
