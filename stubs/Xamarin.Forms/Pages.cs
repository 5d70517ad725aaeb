// Stand-in for Xamarin.Forms (no registry here serves it): pages, navigation, the application and its services.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public interface INavigation
    {
        Task PushAsync(Page page);
        Task PopAsync();
    }

    public class Page : VisualElement
    {
        public string Title { get; set; }
        public bool IsBusy { get; set; }
        /// <summary>
        /// Navigation is null here unless the page or its Parent implements INavigation; in
        /// Xamarin.Forms every page has a non-null Navigation.
        /// </summary>
        public INavigation Navigation => this as INavigation ?? Parent as INavigation;

        protected virtual void OnAppearing()
        {
        }

        protected virtual void OnDisappearing()
        {
        }

        internal void SendAppearing() => OnAppearing();
        internal void SendDisappearing() => OnDisappearing();

        public Task<bool> DisplayAlert(string title, string message, string accept, string cancel) => TextHost.Alert(title, message, accept, cancel);

        public Task DisplayAlert(string title, string message, string cancel) => TextHost.Alert(title, message, null, cancel);
    }

    [ContentProperty(nameof(Content))]
    public class ContentPage : Page
    {
        View content;

        public View Content { get => content; set => Adopt(content = value); }
        internal override IEnumerable<Element> Kids => One(content);
    }

    public class NavigationPage : Page, INavigation
    {
        readonly Stack<Page> pages = new Stack<Page>();

        public NavigationPage(Page root)
        {
            pages.Push(root);
            Adopt(root);
        }

        public Page CurrentPage => pages.Peek();

        public Task PushAsync(Page page)
        {
            var old = CurrentPage;
            pages.Push(page);
            Adopt(page);
            old.SendDisappearing();
            Console.WriteLine($"[page] {page.GetType().Name}");
            page.SendAppearing();
            return Task.CompletedTask;
        }

        public Task PopAsync()
        {
            if (pages.Count > 1)
            {
                pages.Pop().SendDisappearing();
                Console.WriteLine($"[page] {CurrentPage.GetType().Name}");
                CurrentPage.SendAppearing();
            }
            return Task.CompletedTask;
        }

        protected override void OnAppearing() => CurrentPage.SendAppearing();
        protected override void OnDisappearing() => CurrentPage.SendDisappearing();
    }

    public class Application : Element
    {
        Page mainPage;
        OSAppTheme userAppTheme;

        public Application()
        {
            Current = this;
        }

        public static Application Current { get; set; }
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();
        public Page MainPage { get => mainPage; set => Adopt(mainPage = value); }
        public event EventHandler<AppThemeChangedEventArgs> RequestedThemeChanged;
        internal event Action Refresh;

        // The text host's phone runs a light system theme.
        public OSAppTheme RequestedTheme => userAppTheme == OSAppTheme.Unspecified ? OSAppTheme.Light : userAppTheme;

        public OSAppTheme UserAppTheme
        {
            get => userAppTheme;
            set
            {
                var old = RequestedTheme;
                userAppTheme = value;
                if (old == RequestedTheme)
                    return;
                Refresh?.Invoke();
                RequestedThemeChanged?.Invoke(this, new AppThemeChangedEventArgs(RequestedTheme));
            }
        }

        internal void OnResourcesChanged() => Refresh?.Invoke();

        protected virtual void OnStart()
        {
        }

        internal void SendStart()
        {
            OnStart();
            MainPage.SendAppearing();
        }
    }

    public class ResourceDictionary
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public object this[string key]
        {
            get => values[key];
            set
            {
                values[key] = value;
                Application.Current?.OnResourcesChanged();
            }
        }

        public bool TryGetValue(string key, out object value) => values.TryGetValue(key, out value);
    }

    public static class DependencyService
    {
        static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public static void Register<T, TImpl>() where T : class where TImpl : class, T, new() => services[typeof(T)] = new TImpl();

        public static T Get<T>() where T : class => services.TryGetValue(typeof(T), out var service) ? (T)service : null;
    }

    public static class Device
    {
        public const string Android = "Android";

        /// <summary>
        /// This stub always reports Android, so OnPlatform picks Android values; Xamarin.Forms
        /// reports the platform the app actually runs on.
        /// </summary>
        public static string RuntimePlatform => Android;

        public static void BeginInvokeOnMainThread(Action action) => TextHost.Post(action);
    }
}
