// Stand-in for the maker's view-model bases (IDEA.UI.Wpf.ViewModels*): a navigable pane and a Prism dialog.
using Prism.Dialogs;
using Prism.Mvvm;
using Prism.Navigation.Regions;

namespace IDEA.UI.Wpf.ViewModels
{
    /// <summary>
    /// A pane reached by region navigation. OnNavigatedTo takes the pane id (the parameter named by the
    /// constructor, else "docId"), the title ("title") and the pane context ("Context") from the navigation
    /// parameters, then calls OnNavigatedToCompleted.
    /// </summary>
    public abstract class NavigatablePaneViewModelBase : BindableBase, INavigationAware
    {
        public const string ContextParameter = "Context";
        public const string DocIdParameter = "docId";
        public const string TitleParameter = "title";

        private readonly string _idParameterName;
        private string _title;
        private object _id;
        private object? _paneContext;

        protected NavigatablePaneViewModelBase(string title, string idParameterName)
        {
            _title = title;
            _idParameterName = idParameterName;
        }

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public object Id
        {
            get => _id;
            private set => SetProperty(ref _id, value);
        }

        public object? PaneContext
        {
            get => _paneContext;
            private set => SetProperty(ref _paneContext, value);
        }

        public virtual void OnNavigatedTo(NavigationContext navigationContext)
        {
            var parameters = navigationContext.Parameters;
            Id = GetId(navigationContext) ?? Id;
            if (parameters.ContainsKey(ContextParameter)) PaneContext = parameters[ContextParameter];
            if (parameters.ContainsKey(TitleParameter) && parameters[TitleParameter] is string title) Title = title;
            OnNavigatedToCompleted(navigationContext);
        }

        /// <summary>A pane is reused only for navigation to its own id.</summary>
        public virtual bool IsNavigationTarget(NavigationContext navigationContext)
        {
            var id = GetId(navigationContext);
            return id is not null && Equals(id, Id);
        }

        public virtual void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        protected virtual void OnNavigatedToCompleted(NavigationContext navigationContext)
        {
        }

        private object? GetId(NavigationContext navigationContext)
        {
            var parameters = navigationContext.Parameters;
            if (parameters is null) return null;
            if (parameters.ContainsKey(_idParameterName)) return parameters[_idParameterName];
            return parameters.ContainsKey(DocIdParameter) ? parameters[DocIdParameter] : null;
        }
    }
}

namespace IDEA.UI.Wpf.ViewModels.Base
{
    /// <summary>A Prism dialog view model with a title; Close asks the dialog service to close it with a result.</summary>
    public abstract class DialogViewModelBase : BindableBase, IDialogAware
    {
        private string _title;

        protected DialogViewModelBase(string title, string iconKey)
        {
            _title = title;
            IconKey = iconKey;
        }

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public string IconKey { get; }

        public DialogCloseListener RequestClose { get; }

        public virtual bool CanCloseDialog() => true;

        public virtual void OnDialogClosed()
        {
        }

        public virtual void OnDialogOpened(IDialogParameters parameters)
        {
        }

        protected void Close(ButtonResult result) => RequestClose.Invoke(result);
    }
}
