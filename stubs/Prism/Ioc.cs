// Stand-in for Prism's container abstractions (Prism.Ioc, Prism.Modularity, Prism.Container.Abstractions) and a small container.
using System.Reflection;
using Prism.Container.Abstractions;
using Prism.Dialogs;
using Prism.Navigation.Regions;

namespace Prism.Container.Abstractions
{
    public class ContainerResolutionException : Exception
    {
        public ContainerResolutionException(Type serviceType, string? name, string reason)
            : base($"Cannot resolve {serviceType.FullName}{(string.IsNullOrEmpty(name) ? "" : $" named '{name}'")}: {reason}.")
        {
            ServiceType = serviceType;
            ServiceName = name;
        }

        public Type ServiceType { get; }

        public string? ServiceName { get; }
    }
}

namespace Prism.Ioc
{
    /// <summary>
    /// Prism's IContainerProvider can also resolve with extra constructor arguments and create
    /// scopes; this stub resolves only by type and name.
    /// </summary>
    public interface IContainerProvider
    {
        object Resolve(Type type);
        object Resolve(Type type, string name);
        bool IsRegistered(Type type);
        bool IsRegistered(Type type, string name);
    }

    /// <summary>
    /// Prism's IContainerRegistry also has scoped and multi-interface registrations
    /// (RegisterScoped, RegisterMany); this stub has only these six.
    /// </summary>
    public interface IContainerRegistry
    {
        IContainerRegistry RegisterInstance(Type type, object instance);
        IContainerRegistry RegisterInstance(Type type, object instance, string name);
        IContainerRegistry RegisterSingleton(Type from, Type to);
        IContainerRegistry RegisterSingleton(Type type, Func<IContainerProvider, object> factoryMethod);
        IContainerRegistry Register(Type from, Type to);
        IContainerRegistry Register(Type from, Type to, string name);
    }

    public interface IContainerExtension : IContainerProvider, IContainerRegistry { }

    /// <summary>
    /// A small container: constructor injection through the public constructor with the most parameters that it
    /// can all supply; unregistered concrete classes resolve as new instances; one singleton per registration, as in
    /// Prism's containers, so two registrations of one class hold two instances. It registers itself as its own
    /// provider and registry, and, as a Prism application does before its modules, the region manager and the dialog
    /// service.
    /// </summary>
    public class SimpleContainer : IContainerExtension
    {
        private sealed record Registration(Type Implementation, bool Singleton, object? Instance, Func<IContainerProvider, object>? Factory = null);

        private readonly Dictionary<(Type, string), Registration> _registrations = new();
        private readonly Dictionary<(Type, string), object> _singletons = new();
        private readonly HashSet<Type> _creating = new();
        private readonly object _lock = new();

        public SimpleContainer()
        {
            foreach (var type in new[] { typeof(IContainerProvider), typeof(IContainerRegistry), typeof(IContainerExtension), typeof(SimpleContainer) })
                RegisterInstance(type, this);
            RegisterSingleton(typeof(IRegionManager), typeof(RegionManager));
            RegisterSingleton(typeof(IDialogService), typeof(DialogService));
        }

        public IContainerRegistry RegisterInstance(Type type, object instance) => RegisterInstance(type, instance, "");

        public IContainerRegistry RegisterInstance(Type type, object instance, string name)
            => Add(type, name, new Registration(instance.GetType(), true, instance));

        public IContainerRegistry RegisterSingleton(Type from, Type to) => Add(from, "", new Registration(to, true, null));

        public IContainerRegistry RegisterSingleton(Type type, Func<IContainerProvider, object> factoryMethod)
            => Add(type, "", new Registration(type, true, null, factoryMethod));

        public IContainerRegistry Register(Type from, Type to) => Register(from, to, "");

        public IContainerRegistry Register(Type from, Type to, string name) => Add(from, name, new Registration(to, false, null));

        public bool IsRegistered(Type type) => IsRegistered(type, "");

        public bool IsRegistered(Type type, string name)
        {
            lock (_lock) return _registrations.ContainsKey((type, name));
        }

        public object Resolve(Type type) => Resolve(type, "");

        public object Resolve(Type type, string name)
        {
            lock (_lock)
            {
                if (_registrations.TryGetValue((type, name), out var registration))
                {
                    if (registration.Instance is not null) return registration.Instance;
                    if (!registration.Singleton) return Create(registration.Implementation);
                    if (!_singletons.TryGetValue((type, name), out var singleton))
                        _singletons[(type, name)] = singleton = registration.Factory?.Invoke(this) ?? Create(registration.Implementation);
                    return singleton;
                }
                if (name.Length == 0 && IsConstructible(type)) return Create(type);
                throw new ContainerResolutionException(type, name, "it is not registered");
            }
        }

        private IContainerRegistry Add(Type type, string name, Registration registration)
        {
            if (!type.IsAssignableFrom(registration.Implementation))
                throw new ArgumentException($"{registration.Implementation.FullName} is not a {type.FullName}.");
            lock (_lock) _registrations[(type, name)] = registration;
            return this;
        }

        private object Create(Type type)
        {
            if (!IsConstructible(type)) throw new ContainerResolutionException(type, null, "it is not a concrete class");
            if (!_creating.Add(type)) throw new ContainerResolutionException(type, null, "its constructor needs itself");
            try
            {
                var constructor = type.GetConstructors()
                    .OrderByDescending(c => c.GetParameters().Length)
                    .FirstOrDefault(c => c.GetParameters().All(p => CanResolve(p.ParameterType) || p.HasDefaultValue))
                    ?? throw new ContainerResolutionException(type, null, "no public constructor has only parameters the container can supply");
                var arguments = constructor.GetParameters()
                    .Select(p => CanResolve(p.ParameterType) ? Resolve(p.ParameterType) : p.DefaultValue)
                    .ToArray();
                return constructor.Invoke(BindingFlags.DoNotWrapExceptions, null, arguments, null);
            }
            finally
            {
                _creating.Remove(type);
            }
        }

        private bool CanResolve(Type type) => IsRegistered(type) || IsConstructible(type);

        private static bool IsConstructible(Type type)
            => type.IsClass && !type.IsAbstract && !type.IsArray && !type.ContainsGenericParameters
               && type != typeof(string) && type != typeof(object) && !typeof(Delegate).IsAssignableFrom(type)
               && type.GetConstructors().Length > 0;
    }

    /// <summary>Holds the application's container; the host installs it at start-up.</summary>
    public static class ContainerLocator
    {
        private static IContainerExtension? _container;

        public static IContainerExtension Container
            => _container ?? throw new InvalidOperationException("No container: call ContainerLocator.SetContainerExtension first.");

        public static void SetContainerExtension(IContainerExtension container) => _container = container;

        public static void ResetContainer() => _container = null;
    }

    public static class IContainerProviderExtensions
    {
        public static T Resolve<T>(this IContainerProvider provider) => (T)provider.Resolve(typeof(T));

        public static T Resolve<T>(this IContainerProvider provider, string name) => (T)provider.Resolve(typeof(T), name);

        public static bool IsRegistered<T>(this IContainerProvider provider) => provider.IsRegistered(typeof(T));
    }

    public static class IContainerRegistryExtensions
    {
        public static IContainerRegistry Register<T>(this IContainerRegistry registry) => registry.Register(typeof(T), typeof(T));

        public static IContainerRegistry Register<TFrom, TTo>(this IContainerRegistry registry) where TTo : TFrom
            => registry.Register(typeof(TFrom), typeof(TTo));

        public static IContainerRegistry RegisterSingleton<T>(this IContainerRegistry registry) => registry.RegisterSingleton(typeof(T), typeof(T));

        public static IContainerRegistry RegisterSingleton<TFrom, TTo>(this IContainerRegistry registry) where TTo : TFrom
            => registry.RegisterSingleton(typeof(TFrom), typeof(TTo));

        public static IContainerRegistry RegisterSingleton<T>(this IContainerRegistry registry, Func<IContainerProvider, object> factoryMethod)
            => registry.RegisterSingleton(typeof(T), factoryMethod);

        public static IContainerRegistry RegisterInstance<T>(this IContainerRegistry registry, T instance) where T : notnull
            => registry.RegisterInstance(typeof(T), instance);

        /// <summary>Makes the view reachable by region navigation under the name (the view's class name by default).</summary>
        public static IContainerRegistry RegisterForNavigation<TView>(this IContainerRegistry registry, string? name = null)
            => registry.RegisterInstance(typeof(NavigationRegistration), new NavigationRegistration(typeof(TView), null), name ?? typeof(TView).Name);

        /// <summary>As above; navigation also makes a TViewModel from the container and makes it the view's DataContext.</summary>
        public static IContainerRegistry RegisterForNavigation<TView, TViewModel>(this IContainerRegistry registry, string? name = null)
            => registry.RegisterInstance(typeof(NavigationRegistration), new NavigationRegistration(typeof(TView), typeof(TViewModel)), name ?? typeof(TView).Name);

        /// <summary>Makes the dialog view and its view model (an IDialogAware) reachable by the dialog service under the name.</summary>
        public static IContainerRegistry RegisterDialog<TView, TViewModel>(this IContainerRegistry registry, string? name = null) where TViewModel : IDialogAware
            => registry.RegisterInstance(typeof(DialogRegistration), new DialogRegistration(typeof(TView), typeof(TViewModel)), name ?? typeof(TView).Name);
    }
}

namespace Prism.Modularity
{
    using Prism.Ioc;

    public interface IModule
    {
        void RegisterTypes(IContainerRegistry containerRegistry);
        void OnInitialized(IContainerProvider containerProvider);
    }
}
