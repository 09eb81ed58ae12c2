// Stand-in for Caliburn.Micro 3.x conductors: Conductor<T>.Collection.OneActive (one active item;
// activating another deactivates the one before, closing one removes it) and
// Conductor<T>.Collection.AllActive (every item is active while the conductor is).
// Items are activated only while their conductor is active.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace Caliburn.Micro
{
    public interface IConductor
    {
        void ActivateItem(object item);
        void DeactivateItem(object item, bool close);
    }

    public interface IConductActiveItem : IConductor
    {
        object ActiveItem { get; }
    }

    public abstract class ConductorBase<T> : Screen, IConductor where T : class
    {
        protected ConductorBase()
        {
            Items.CollectionChanged += (s, e) =>
            {
                if (e.Action == NotifyCollectionChangedAction.Add)
                    foreach (var child in e.NewItems.OfType<IChild>()) child.Parent = this;
            };
        }

        public ObservableCollection<T> Items { get; } = new ObservableCollection<T>();

        public abstract void ActivateItem(T item);

        public abstract void DeactivateItem(T item, bool close);

        void IConductor.ActivateItem(object item) => ActivateItem((T)item);

        void IConductor.DeactivateItem(object item, bool close) => DeactivateItem((T)item, close);

        protected T EnsureItem(T item)
        {
            if (!Items.Contains(item)) Items.Add(item);
            return item;
        }

        protected static void TryActivate(object item) => (item as IActivate)?.Activate();

        protected static void TryDeactivate(object item, bool close) => (item as IDeactivate)?.Deactivate(close);
    }

    public class Conductor<T> where T : class
    {
        public class Collection
        {
            public class OneActive : ConductorBase<T>, IConductActiveItem
            {
                private T _activeItem;

                public T ActiveItem
                {
                    get => _activeItem;
                    set => ActivateItem(value);
                }

                object IConductActiveItem.ActiveItem => _activeItem;

                public override void ActivateItem(T item)
                {
                    if (item != null && item.Equals(_activeItem))
                    {
                        if (IsActive) TryActivate(item);
                        return;
                    }
                    ChangeActiveItem(item, false);
                }

                public override void DeactivateItem(T item, bool close)
                {
                    if (item == null) return;
                    if (!close)
                    {
                        TryDeactivate(item, false);
                        return;
                    }
                    if (item.Equals(_activeItem))
                        ChangeActiveItem(NextAfterClosing(Items.IndexOf(item)), true);
                    else
                        TryDeactivate(item, true);
                    Items.Remove(item);
                }

                protected override void OnActivate() => TryActivate(_activeItem);

                protected override void OnDeactivate(bool close)
                {
                    if (!close)
                    {
                        TryDeactivate(_activeItem, false);
                        return;
                    }
                    foreach (var item in Items.ToArray()) TryDeactivate(item, true);
                    Items.Clear();
                }

                private void ChangeActiveItem(T newItem, bool closePrevious)
                {
                    TryDeactivate(_activeItem, closePrevious);
                    if (newItem != null)
                    {
                        EnsureItem(newItem);
                        if (IsActive) TryActivate(newItem);
                    }
                    _activeItem = newItem;
                    NotifyOfPropertyChange(nameof(ActiveItem));
                }

                // The item before the closed one, or the one after it when the first is closed.
                private T NextAfterClosing(int index)
                {
                    if (index > 0) return Items[index - 1];
                    return Items.Count > 1 ? Items[1] : null;
                }
            }

            public class AllActive : ConductorBase<T>
            {
                public override void ActivateItem(T item)
                {
                    if (item == null) return;
                    EnsureItem(item);
                    if (IsActive) TryActivate(item);
                }

                public override void DeactivateItem(T item, bool close)
                {
                    if (item == null) return;
                    TryDeactivate(item, close);
                    if (close) Items.Remove(item);
                }

                protected override void OnActivate()
                {
                    foreach (var item in Items.ToArray()) TryActivate(item);
                }

                protected override void OnDeactivate(bool close)
                {
                    foreach (var item in Items.ToArray()) TryDeactivate(item, close);
                    if (close) Items.Clear();
                }
            }
        }
    }
}
