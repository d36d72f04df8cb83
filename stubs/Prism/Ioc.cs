// Stand-in for Prism for WPF with Unity: only the members this program calls.
// The container interfaces over Unity, and PrismApplication that starts the shell.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using Prism.Services.Dialogs;
using Unity;

[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Mvvm")]
[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Regions")]
[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Unity")]

namespace Prism.Ioc
{
    public interface IContainerRegistry
    {
        void Register<TFrom, TTo>() where TTo : TFrom;
        void Register<T>();
        void Register(Type type);
        void RegisterSingleton<T>();
        void RegisterForNavigation(Type viewType, string name);
        void RegisterForNavigation<TView>(string name = null);
    }

    public interface IContainerProvider
    {
        T Resolve<T>();
        object Resolve(Type type);
    }

    internal class UnityContainerExtension : IContainerRegistry, IContainerProvider
    {
        // Set by PrismApplication; regions, view model wiring and dialogs find the container here.
        internal static UnityContainerExtension Current;
        private readonly IUnityContainer _unity;

        internal UnityContainerExtension(IUnityContainer unity) => _unity = unity;

        public void Register<TFrom, TTo>() where TTo : TFrom => _unity.RegisterType<TFrom, TTo>();
        public void Register<T>() => _unity.RegisterType<T>();
        public void Register(Type type) => _unity.RegisterType(type, type, null, null);
        public void RegisterSingleton<T>() => _unity.RegisterSingleton<T>();
        // A view is registered as object under its name, as navigation and dialogs look it up.
        public void RegisterForNavigation(Type viewType, string name) => _unity.RegisterType(typeof(object), viewType, name, null);
        public void RegisterForNavigation<TView>(string name = null) => RegisterForNavigation(typeof(TView), name ?? typeof(TView).Name);

        public T Resolve<T>() => _unity.Resolve<T>();
        public object Resolve(Type type) => _unity.Resolve(type, null);

        internal object ResolveView(string name) => _unity.Resolve(typeof(object), name);
        internal Type ViewType(string name) =>
            _unity.Registrations.FirstOrDefault(r => r.RegisteredType == typeof(object) && r.Name == name)?.MappedToType;
    }
}

namespace Prism.Unity
{
    public abstract class PrismApplication : Application
    {
        public IContainerProvider Container { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var unity = new UnityContainer();
            var container = new UnityContainerExtension(unity);
            UnityContainerExtension.Current = container;
            Container = container;
            unity.RegisterInstance<IContainerProvider>(container);
            unity.RegisterInstance<IEventAggregator>(new EventAggregator());
            unity.RegisterInstance<IRegionManager>(new RegionManager());
            unity.RegisterInstance<IDialogService>(new DialogService());
            RegisterTypes(container);
            // Regions named in the shell's XAML register with the IRegionManager as it loads.
            var shell = CreateShell();
            if (shell == null) return;
            InitializeShell(shell);
            // Prism shows MainWindow from a virtual OnInitialized that runs after module
            // initialization; this stub has no modules and no OnInitialized hook, and shows the
            // shell directly.
            shell.Show();
        }

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);
        protected abstract Window CreateShell();
        protected virtual void InitializeShell(Window shell) => MainWindow = shell;
    }
}
