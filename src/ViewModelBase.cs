using System;
using System.ComponentModel;

namespace LEDController
{
    /// <summary>
    /// Base of the view models. Project files are binary-serialized, so the event is not.
    /// </summary>
    [Serializable]
    public class ViewModelBase : INotifyPropertyChanged
    {
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

namespace LEDController.Properties
{
    // Only "using" lines name this namespace.
}
