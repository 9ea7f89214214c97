using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;

namespace CompiledAvaloniaXaml
{
    // The runtime pieces the compiled shared styles (Controls.axaml.cs) build on. They are nested
    // in wj so that they never clash with the CompiledAvaloniaXaml.XamlIlContext type Avalonia's
    // XAML compiler emits into this assembly; inside wj the unqualified names find these first.
    public partial class wj
    {
        /// <summary>Service context for building the styles: answers the parent stack, root
        /// object, provide-value target and name scope that markup extensions ask for.</summary>
        internal static class XamlIlContext
        {
            internal sealed class Context<TTarget> : IServiceProvider, IAvaloniaXamlIlParentStackProvider,
                IRootObjectProvider, IProvideValueTarget, IUriContext
            {
                private readonly IServiceProvider? _parentProvider;
                private readonly object[] _staticProviders;
                private readonly List<object> _parents = new();

                public Context(IServiceProvider? parentProvider, object[] staticProviders, string baseUri)
                {
                    _parentProvider = parentProvider;
                    _staticProviders = staticProviders;
                    BaseUri = new Uri(baseUri);
                }

                public TTarget? RootObject { get; set; }
                public object? IntermediateRoot { get; set; }
                public INameScope AvaloniaNameScope { get; } = new NameScope();
                public Uri BaseUri { get; set; }

                public void PushParent(object parent) => _parents.Add(parent);
                public void PopParent() => _parents.RemoveAt(_parents.Count - 1);

                /// <summary>Most direct parent first.</summary>
                public IEnumerable<object> Parents
                {
                    get
                    {
                        for (int i = _parents.Count - 1; i >= 0; i--)
                            yield return _parents[i];
                    }
                }

                object IRootObjectProvider.RootObject => RootObject!;
                object IRootObjectProvider.IntermediateRootObject => IntermediateRoot ?? RootObject!;
                object IProvideValueTarget.TargetObject => _parents.Count > 0 ? _parents[^1] : RootObject!;
                object IProvideValueTarget.TargetProperty => AvaloniaProperty.UnsetValue;

                public object? GetService(Type serviceType)
                {
                    if (serviceType == typeof(IAvaloniaXamlIlParentStackProvider)
                        || serviceType == typeof(IRootObjectProvider)
                        || serviceType == typeof(IProvideValueTarget)
                        || serviceType == typeof(IUriContext))
                        return this;
                    if (serviceType == typeof(INameScope))
                        return AvaloniaNameScope;
                    foreach (var p in _staticProviders)
                        if (serviceType.IsInstanceOfType(p))
                            return p;
                    return _parentProvider?.GetService(serviceType);
                }
            }
        }

        /// <summary>XML namespace info of Theme/Controls.axaml; it declares no prefixes that
        /// type lookups at run time would need.</summary>
        internal sealed class wm : IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            public static readonly wm Singleton = new();

            public IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> XmlNamespaces { get; } =
                new Dictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>>();
        }

        /// <summary>Deferred template content of the compiled styles.</summary>
        internal static class XamlClosure_1
        {
            /// <summary>The RadioButton.segment template: a Border "PillBorder" (the pill the
            /// :checked and :pointerover styles colour) around the content presenter.</summary>
            public static object Build_1(IServiceProvider serviceProvider)
            {
                var presenter = new ContentPresenter
                {
                    Name = "PART_ContentPresenter",
                    Padding = new Thickness(10, 3, 10, 3),
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center,
                };
                presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty), BindingPriority.Template);
                presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty), BindingPriority.Template);

                var pill = new Border
                {
                    Name = "PillBorder",
                    CornerRadius = new CornerRadius(5),
                    Child = presenter,
                };
                // The unchecked pill takes the button's own (transparent) background, so the
                // whole pill is hit-testable; the state styles override it.
                pill.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty), BindingPriority.Template);

                if (serviceProvider.GetService(typeof(INameScope)) is INameScope scope)
                {
                    scope.Register(pill.Name, pill);
                    scope.Register(presenter.Name, presenter);
                }
                return pill;
            }
        }
    }
}
