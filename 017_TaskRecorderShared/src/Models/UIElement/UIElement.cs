/*
 * Abstract base that presents a UI element through several visual-element interfaces. Subclasses
 * supply the element's state, text, bounds, tree navigation and raw property values. The base
 * class caches property values. GetProperty fills the cache one name at a time until GetProperties
 * loads every name once and locks in a read-only view. After that, only cached names resolve.
 * GetAncestorsList walks GetParent up to the root.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using TaskRecorder.Shared.Models.VisualElement;
using IVisualElement = TaskRecorder.Shared.Models.VisualElement.IVisualElement;

namespace TaskRecorder.Shared.Models.UIElement
{
	[Serializable]
	public abstract class UIElement :
			IVisualElementBounds,
			IVisualElement,
			IChildVisualElement,
			IVisualElementXPath,
			IVisualElementProperties,
			IVisualElementName
	{
		/// <summary>
		/// Cache of property values. It holds non-null values only, and GetProperty and
		/// GetProperties share it.
		/// </summary>
		private readonly IDictionary<string, string> _properties;

		/// <summary>
		/// Stays null until GetProperties has run. Once it is non-null, GetProperty takes it to
		/// mean every property has been loaded.
		/// </summary>
		private IReadOnlyDictionary<string, string> _propertiesReadOnly;

		#region Abstract

		public abstract bool IsEnabled { get; }

		public abstract bool IsOffScreen { get; }

		public abstract IntPtr NWHandle { get; }
		
		public abstract string GetText();

		public abstract Rectangle GetRectangle();

		public abstract bool Exist();

		public abstract void Highlight(
				int milliseconds = 0);

		public abstract string GetXPathToElement();

		public abstract List<UIElement> GetChildElements();

		public abstract UIElement GetParent();

		protected abstract string GetPropertyValue(string propertyName);

		protected abstract IEnumerable<string> GetPropertyNames();

		#endregion

		public UIElement()
		{
			_properties = new Dictionary<string, string>();
		}

		#region ITable

		/// <summary>
		/// Колличество ячеек (колонок) в строке
		/// </summary>
		public virtual int GetColumnCount => -1;

		#endregion

		#region IVisualElement

		IVisualElement IChildVisualElement.GetParent() => GetParent();

		#endregion

		#region IVisualElementProperties

		/// <summary>
		/// Checks the cache first. After a full load, a name that is not cached means the element
		/// has no value, so the method returns null and does not call GetPropertyValue again.
		/// </summary>
		public string GetProperty(
				string propertyName)
		{
			if (!_properties.TryGetValue(
					propertyName,
					out string result))
			{
				// если свойство элемента не закэшировано
				if (_propertiesReadOnly != null)
				{
					// если инициализация свойств выполнена, но свойства нет в коллекции - оно не заполнено
					result = null;
					return result;
				}

				result = GetPropertyValue(
						propertyName);

				// A null value is not cached, so before a full load the same name is looked up
				// again on each call.
				if (result != null)
				{
					_properties.Add(
							propertyName,
							result);
				}
			}

			return result;
		}

		#endregion

		#region IVisualRepeatable

		IEnumerable<IVisualElement> IVisualElement.GetChildren() => GetChildElements();

		#endregion

		#region IVisualElementName

		public virtual string Name => null;

		#endregion

		#region IVisualElementProperties
		
		public IReadOnlyDictionary<string, string> GetProperties()
		{
			if (_propertiesReadOnly == null)
			{
				foreach (var propName in GetPropertyNames())
				{
					// Skips names that GetProperty already cached, because Add would throw on a
					// duplicate key.
					if (_properties.ContainsKey(
							propName))
						continue;

					string value = GetPropertyValue(
							propName);

					if (value != null)
					{
						_properties.Add(
								propName,
								value);
					}
				}

				// The read-only wrapper shows the same dictionary, so later reads see the complete
				// set.
				_propertiesReadOnly = new ReadOnlyDictionary<string, string>(
						_properties);
			}

			return _propertiesReadOnly;
		}

		#endregion

		#region IVisualElementXPath

		string IVisualElementXPath.GetXPath() => GetXPathToElement();

		#endregion

		#region Not interface method
		
		/// <summary>
		/// The list runs from the nearest parent to the root. For example, Button → Panel → Window
		/// gives [Panel, Window]. A root element gives an empty list.
		/// </summary>
		public List<UIElement> GetAncestorsList()
		{
			var ancestors = new List<UIElement>();

			UIElement parent = GetParent();
			while (parent != null)
			{
				ancestors.Add(parent);
				parent = parent.GetParent();
			}

			ancestors.TrimExcess();
			return ancestors;
		}
		#endregion
	}
}
