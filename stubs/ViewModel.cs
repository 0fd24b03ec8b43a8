// Stand-in for the host editor's utility code: observable objects, member names and remote
// names, written for this module from its calls.
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Stingray.ViewModel
{
    public class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged<T>(Expression<Func<T>> property)
        {
            RaisePropertyChanged(((MemberExpression)property.Body).Member.Name);
        }

        protected void Set<T>(ref T field, T value, [CallerMemberName] string property_name = null)
        {
            field = value;
            RaisePropertyChanged(property_name);
        }

        private void RaisePropertyChanged(string property_name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property_name));
        }
    }

    public static class ReflectionUtils
    {
        public static string GetMemberName<T>(Expression<Action<T>> call)
        {
            return ((MethodCallExpression)call.Body).Method.Name;
        }

        public static string GetMemberName<T, R>(Expression<Func<T, R>> member)
        {
            return ((MemberExpression)member.Body).Member.Name;
        }
    }
}

namespace Stingray.ViewModel.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RemoteIdentifier : Attribute
    {
        public RemoteIdentifier(string name) { Name = name; }

        public string Name { get; }

        public static string GetName(object instance)
        {
            return instance.GetType().GetCustomAttribute<RemoteIdentifier>().Name;
        }
    }
}
