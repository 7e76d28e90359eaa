// Stand-in for the maker's WpfHelper assembly: base class for bindable models and view models.
// Only the members that the program calls.
using System.ComponentModel;

namespace WpfHelper
{
    public class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        // Every caller passes false; the flag is kept for their sake and has no effect here.
        public ObservableObject(bool flag)
        {
        }

        public void RaisePropertyChangedEvent(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void RaisePropertyChangedEvent(string propertyName, object _)
        {
            RaisePropertyChangedEvent(propertyName);
        }

        /// <summary>
        /// When source raises sourceProperty, this object raises ownProperty.
        /// </summary>
        public void AddChainedProperty(INotifyPropertyChanged source, string sourceProperty, string ownProperty)
        {
            source.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == sourceProperty)
                    RaisePropertyChangedEvent(ownProperty);
            };
        }

        public void AddChainedProperty(INotifyPropertyChanged source, string propertyName)
        {
            AddChainedProperty(source, propertyName, propertyName);
        }
    }
}
