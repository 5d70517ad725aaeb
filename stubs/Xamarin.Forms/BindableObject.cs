// Stand-in for Xamarin.Forms (no registry here serves it): bindable objects, bindings, dynamic resources and the element tree.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace Xamarin.Forms
{
    public class BindableProperty
    {
        public BindableProperty(string propertyName)
        {
            PropertyName = propertyName;
        }

        public string PropertyName { get; }
    }

    // What {Binding} and {DynamicResource}/{AppThemeBinding} leave on a property until they are joined to it.
    class BindingValue
    {
        public string Path;
    }

    class DynamicValue
    {
        public Func<object> Value;
    }

    public class BindableObject : INotifyPropertyChanged
    {
        object bindingContext;
        bool ownContext;
        Dictionary<string, string> bindings;
        Dictionary<string, Func<object>> dynamics;

        public event PropertyChangedEventHandler PropertyChanged;

        public object BindingContext
        {
            get => bindingContext;
            set
            {
                ownContext = true;
                SetContext(value);
            }
        }

        internal virtual IEnumerable<Element> Kids => Enumerable.Empty<Element>();

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// SetValue here sets the CLR property of the same name by reflection, or records a binding
        /// or dynamic value. Xamarin.Forms instead keeps the value in the object's own property
        /// store.
        /// </summary>
        public void SetValue(BindableProperty property, object value) => Assign(property.PropertyName, value);

        internal void Inherit(object context)
        {
            if (!ownContext)
                SetContext(context);
        }

        void SetContext(object value)
        {
            if (bindings != null && bindingContext is INotifyPropertyChanged old)
                old.PropertyChanged -= SourceChanged;
            bindingContext = value;
            if (bindings != null)
            {
                if (value is INotifyPropertyChanged source)
                    source.PropertyChanged += SourceChanged;
                foreach (var binding in bindings.ToList())
                    ApplyBinding(binding.Key, binding.Value);
            }
            foreach (var kid in Kids)
                kid.Inherit(value);
        }

        void SourceChanged(object sender, PropertyChangedEventArgs e)
        {
            foreach (var binding in bindings.Where(b => string.IsNullOrEmpty(e.PropertyName) || b.Value == e.PropertyName).ToList())
                ApplyBinding(binding.Key, binding.Value);
        }

        void ApplyBinding(string property, string path)
        {
            if (bindingContext != null)
                Assign(property, bindingContext.GetType().GetProperty(path).GetValue(bindingContext));
        }

        internal void SetDynamic(string property, Func<object> value)
        {
            if (dynamics == null)
            {
                dynamics = new Dictionary<string, Func<object>>();
                // All dynamic values of this object are re-read on each Application Refresh event,
                // rather than as single resources change.
                Application.Current.Refresh += () =>
                {
                    foreach (var dynamic in dynamics.ToList())
                        Assign(dynamic.Key, dynamic.Value());
                };
            }
            dynamics[property] = value;
            Assign(property, value());
        }

        internal void Assign(string property, object value)
        {
            switch (value)
            {
                case BindingValue binding:
                    if (bindings == null)
                    {
                        bindings = new Dictionary<string, string>();
                        if (bindingContext is INotifyPropertyChanged source)
                            source.PropertyChanged += SourceChanged;
                    }
                    bindings[property] = binding.Path;
                    ApplyBinding(property, binding.Path);
                    return;
                case DynamicValue dynamic:
                    SetDynamic(property, dynamic.Value);
                    return;
            }
            var info = GetType().GetProperty(property) ?? throw new XamlParseException($"{GetType().Name} has no property {property}");
            info.SetValue(this, XamlLoader.Convert(value, info.PropertyType));
        }
    }

    public class Element : BindableObject
    {
        internal string Name;
        internal INameScope Scope;

        public Element Parent { get; internal set; }

        public string StyleId { get; set; }

        public T FindByName<T>(string name) => (T)Scope?.FindByName(name);

        internal void Adopt(Element child)
        {
            if (child == null)
                return;
            child.Parent = this;
            child.Inherit(BindingContext);
        }

        internal static IEnumerable<Element> One(Element element) => element == null ? Enumerable.Empty<Element>() : new[] { element };

        // What the text host shows, taps and types into.
        internal virtual IEnumerable<Element> Shown => Kids;

        internal virtual string Caption => null;

        protected internal virtual string Show() => null;

        protected internal virtual void Input(string value) => throw new InvalidOperationException($"{GetType().Name} takes no typing");

        internal virtual void Tap() => throw new InvalidOperationException($"{GetType().Name} cannot be tapped");
    }

    public class ElementCollection<T> : Collection<T> where T : Element
    {
        readonly Element owner;

        internal ElementCollection(Element owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Only insertion adopts a child. A removed child keeps its Parent and context, and an item
        /// replaced through the indexer is not adopted, whereas Xamarin.Forms clears the parent of
        /// removed children.
        /// </summary>
        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            owner.Adopt(item);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public static class BindableObjectExtensions
    {
        public static void SetOnAppTheme<T>(this BindableObject self, BindableProperty targetProperty, T light, T dark) =>
            self.SetDynamic(targetProperty.PropertyName, () => Application.Current.RequestedTheme == OSAppTheme.Dark ? dark : light);
    }
}

namespace Xamarin.Forms.Internals
{
    public interface INameScope
    {
        object FindByName(string name);
        void RegisterName(string name, object scopedElement);
    }

    public class NameScope : INameScope
    {
        readonly Dictionary<string, object> names = new Dictionary<string, object>();

        public object FindByName(string name) => names.TryGetValue(name, out var element) ? element : null;

        public void RegisterName(string name, object scopedElement) => names[name] = scopedElement;

        public static void SetNameScope(BindableObject bindable, INameScope value) => ((Element)bindable).Scope = value;
    }
}
