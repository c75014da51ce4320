// Stand-in for Syncfusion.Linq (Syncfusion Essential Studio): the two IEnumerable extensions the
// program calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Syncfusion.Linq
{
    public static class EnumerableExtensions
    {
        public static ObservableCollection<T> ToObservableCollection<T>(this IEnumerable<T> source)
        {
            return new ObservableCollection<T>(source);
        }

        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (T item in source)
                action(item);
        }
    }
}
