// Stand-in for the maker's WpfHelper assembly: an observable collection of view models that
// mirrors an observable collection of models. Only the members that the program calls.
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Threading;

namespace WpfHelper
{
    public class ChainedObservableCollection<TViewModel, TModel> : ObservableCollection<TViewModel>
    {
        private readonly ObservableCollection<TModel> _models;
        private readonly Func<TModel, TViewModel> _create;
        private readonly Action<TViewModel> _removed;
        // A view accepts collection changes only on its own thread: they are sent there.
        private readonly SynchronizationContext _context;

        public ChainedObservableCollection(ObservableCollection<TModel> models, Func<TModel, TViewModel> create, Action<TViewModel> removed)
        {
            _models = models;
            _create = create;
            _removed = removed;
            _context = SynchronizationContext.Current;
            foreach (TModel model in models)
                Add(create(model));
            models.CollectionChanged += (sender, e) =>
            {
                if (_context == null)
                    mirror(e);
                else
                    _context.Send(_ => mirror(e), null);
            };
        }

        private void mirror(NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                foreach (TViewModel viewModel in this)
                    _removed(viewModel);
                Clear();
                foreach (TModel model in _models)
                    Add(_create(model));
                return;
            }
            if (e.OldItems != null)
            {
                for (int i = 0; i < e.OldItems.Count; i++)
                {
                    TViewModel viewModel = this[e.OldStartingIndex];
                    RemoveAt(e.OldStartingIndex);
                    _removed(viewModel);
                }
            }
            if (e.NewItems != null)
            {
                for (int i = 0; i < e.NewItems.Count; i++)
                    Insert(e.NewStartingIndex + i, _create((TModel)e.NewItems[i]));
            }
        }
    }
}
