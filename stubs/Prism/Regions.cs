// Stand-in for Prism for WPF with Unity: only the members this program calls.
// Regions are ContentControls marked with RegionManager.RegionName; navigation swaps their
// content. ViewModelLocator wires a view to its view model by naming rule.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Prism.Ioc;
using Prism.Mvvm;

namespace Prism.Regions
{
    public interface IRegion
    {
        IEnumerable<object> ActiveViews { get; }
    }

    public interface IRegionManager
    {
        IReadOnlyDictionary<string, IRegion> Regions { get; }
        void RequestNavigate(string regionName, Uri source);
        void RequestNavigate(string regionName, Uri source, NavigationParameters navigationParameters);
    }

    public interface INavigationAware
    {
        void OnNavigatedTo(NavigationContext navigationContext);
        bool IsNavigationTarget(NavigationContext navigationContext);
        void OnNavigatedFrom(NavigationContext navigationContext);
    }

    public class NavigationContext
    {
        public NavigationContext(NavigationParameters parameters) => Parameters = parameters;
        public NavigationParameters Parameters { get; }
    }

    public class NavigationParameters : Dictionary<string, object>
    {
        public T GetValue<T>(string key) => TryGetValue(key, out var value) && value != null ? (T)value : default;
    }

    public class RegionManager : IRegionManager
    {
        public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
            "RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(null, OnRegionNameChanged));

        public static string GetRegionName(DependencyObject d) => (string)d.GetValue(RegionNameProperty);
        public static void SetRegionName(DependencyObject d, string value) => d.SetValue(RegionNameProperty, value);

        // Registers the ContentControl with the application's region manager (none at design time).
        private static void OnRegionNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only ContentControl hosts work here, since any other element throws
            // InvalidCastException; Prism also adapts ItemsControl and Selector.
            if (UnityContainerExtension.Current?.Resolve<IRegionManager>() is RegionManager manager && e.NewValue is string name)
                manager._regions[name] = new Region((ContentControl)d);
        }

        private readonly Dictionary<string, IRegion> _regions = new Dictionary<string, IRegion>();
        public IReadOnlyDictionary<string, IRegion> Regions => _regions;

        public void RequestNavigate(string regionName, Uri source) => RequestNavigate(regionName, source, null);

        public void RequestNavigate(string regionName, Uri source, NavigationParameters navigationParameters)
        {
            // An unregistered region name throws KeyNotFoundException here; Prism reports a failed
            // navigation result instead.
            var host = ((Region)_regions[regionName]).Host;
            var container = UnityContainerExtension.Current;
            // The whole string is the view name; Prism splits a query part off into the navigation
            // parameters, which this stub does not do.
            var name = source.OriginalString;
            var context = new NavigationContext(navigationParameters ?? new NavigationParameters());
            var old = NavigationAware(host.Content);
            // The current view stays when it is of the target type and accepts the request.
            if (host.Content != null && host.Content.GetType() == container.ViewType(name) && old != null && old.IsNavigationTarget(context))
            {
                // Prism calls OnNavigatedFrom on the active views even when one of them is reused;
                // here the reused view gets only OnNavigatedTo.
                old.OnNavigatedTo(context);
                return;
            }
            var view = container.ResolveView(name);
            ViewModelLocator.Wire(view, false);
            old?.OnNavigatedFrom(context);
            // Prism keeps earlier views in the region and searches all of them for a target; here
            // the old view is dropped.
            host.Content = view;
            NavigationAware(view)?.OnNavigatedTo(context);
        }

        private static INavigationAware NavigationAware(object view) =>
            view as INavigationAware ?? (view as FrameworkElement)?.DataContext as INavigationAware;

        private class Region : IRegion
        {
            public Region(ContentControl host) => Host = host;
            public ContentControl Host { get; }
            public IEnumerable<object> ActiveViews => Host.Content == null ? new object[0] : new[] { Host.Content };
        }
    }
}

namespace Prism.Mvvm
{
    public static class ViewModelLocator
    {
        public static readonly DependencyProperty AutoWireViewModelProperty = DependencyProperty.RegisterAttached(
            "AutoWireViewModel", typeof(bool), typeof(ViewModelLocator),
            new PropertyMetadata(false, (d, e) => { if ((bool)e.NewValue) Wire(d, true); }));

        public static bool GetAutoWireViewModel(DependencyObject d) => (bool)d.GetValue(AutoWireViewModelProperty);
        public static void SetAutoWireViewModel(DependencyObject d, bool value) => d.SetValue(AutoWireViewModelProperty, value);

        // X.Views.FooView -> X.ViewModels.FooViewModel, X.Reports.ReportViewer -> X.Reports.ReportViewerViewModel,
        // looked up in the view's assembly. Without force, a DataContext already set is kept.
        internal static void Wire(object view, bool force)
        {
            if (!(view is FrameworkElement element) || (!force && element.DataContext != null)) return;
            var type = view.GetType();
            var ns = string.Join(".", Array.ConvertAll(type.Namespace.Split('.'), s => s == "Views" ? "ViewModels" : s));
            var vmType = type.Assembly.GetType(ns + "." + type.Name + (type.Name.EndsWith("View") ? "Model" : "ViewModel"));
            if (vmType == null) return;
            var container = UnityContainerExtension.Current;
            element.DataContext = container != null ? container.Resolve(vmType) : Activator.CreateInstance(vmType);
        }
    }
}
