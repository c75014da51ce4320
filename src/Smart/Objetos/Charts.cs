/*
 * Holds chart data: a named, described series of Category/Number points in an
 * ObservableCollection. Only Number raises PropertyChanged, so bound views see edits to Number but
 * not to Category or to the series fields.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Smart.Objetos
{
    public class SeriesData
    {
        public string SeriesDisplayName { get; set; }
        public string SeriesDescription { get; set; }
        public ObservableCollection<TestClass> Items { get; set; }
    }

    public class TestClass : INotifyPropertyChanged
    {
        private float _number;

        public string Category { get; set; }

        public float Number
        {
            get { return _number; }
            set
            {
                _number = value;
                // The event name "Number" must match the property name for bindings to refresh.
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Number"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
