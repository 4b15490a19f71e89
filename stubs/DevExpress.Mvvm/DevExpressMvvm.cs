// Stand-in for DevExpressMvvm (not served by the package registry here): the POCO view model helpers the
// view models call. ViewModelSource.Create runs the constructor expression; RaisePropertyChanged(s) notify
// through INotifyPropertyChanged where the view model has it.
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;

namespace DevExpress.Mvvm.DataAnnotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public class POCOViewModelAttribute : Attribute
    {
    }
}

namespace DevExpress.Mvvm
{
    public static class ViewModelSource
    {
        public static T Create<T>(Expression<Func<T>> constructorExpression) => constructorExpression.Compile()();
    }
}

namespace DevExpress.Mvvm.POCO
{
    public static class POCOViewModelExtensions
    {
        public static void RaisePropertyChanged<T, TProperty>(this T viewModel, Expression<Func<T, TProperty>> propertyExpression) =>
            Raise(viewModel, ((MemberExpression)propertyExpression.Body).Member.Name);

        /// <summary>Tells that every property changed.</summary>
        public static void RaisePropertiesChanged<T>(this T viewModel) => Raise(viewModel, string.Empty);

        private static void Raise(object viewModel, string propertyName)
        {
            if (!(viewModel is INotifyPropertyChanged))
            {
                return;
            }

            var handler = viewModel.GetType().GetField(nameof(INotifyPropertyChanged.PropertyChanged), BindingFlags.Instance | BindingFlags.NonPublic)?
                .GetValue(viewModel) as PropertyChangedEventHandler;
            handler?.Invoke(viewModel, new PropertyChangedEventArgs(propertyName));
        }
    }
}
