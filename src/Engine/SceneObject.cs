using System;
using System.Collections.Generic;
using System.Linq;
using SharpDX;

namespace Prirerix.Engine
{
	public sealed class SceneObject
	{
		#region fields

		public readonly string name;

		private Dictionary<Type, IComponent> components;
		private List<SceneObject> children;
		private SceneObject _parent;
		public Matrix local;
		public Matrix world;

		#endregion

		#region constructor

		public SceneObject(string name)
		{
			this.name = name;
			components = new Dictionary<Type, IComponent>();
			children = new List<SceneObject>();
			local = Matrix.Identity;
			world = Matrix.Identity;
		}

		#endregion

		#region component members

		public T addComponent<T>(T component) where T : IComponent
		{
			components.Add(typeof(T), component);
			return component;
		}

		/// <summary>
		/// Creates an instance of the specified components
		/// and adds it on this object
		/// </summary>
		/// <typeparam name="T"></typeparam>
		public T addComponent<T>() where T : IComponent
		{
			var component = (T)Activator.CreateInstance(typeof(T));
			components.Add(typeof(T), component);
			return component;
		}

		/// <summary>
		/// Returns a component of this object
		/// </summary>
		/// <typeparam name="T">the type of the component</typeparam>
		/// <returns>the component</returns>
		public T getComponent<T>() where T : IComponent
		{
			return (T)components[typeof(T)];
		}

		/// <summary>
		/// Returns true when this object has a component of the specified type
		/// </summary>
		/// <typeparam name="T">the type of the component</typeparam>
		/// <returns>the result</returns>
		public bool hasComponent<T>() where T : IComponent
		{
			return components.ContainsKey(typeof(T));
		}
		#endregion

		#region children members

		private void addChild(SceneObject child)
		{
			children.Add(child);
			// multiply the local with the parent world
			child.world = child.local * world;
		}

		private void removeChild(SceneObject child)
		{
			child.world = child.local;
			children.Remove(child);
		}

		/// <summary>
		/// Returns the complete list of children
		/// </summary>
		/// <returns></returns>
		public IList<SceneObject> getChildren()
		{
			return children.AsReadOnly();
		}

		public SceneObject getChildByName(string name)
		{
			foreach (SceneObject child in children)
			{
				if (child.name == name)
				{
					return child;
				}
				else
				{
					SceneObject search = child.getChildByName(name);
					if (search != null)
					{
						return search;
					}
				}
			}

			return null;
		}

		public bool hasChildren()
		{
			return children.Count > 0;
		}

		public SceneObject parent
		{
			get
			{
				return _parent;
			}
			set
			{
				// remove this object from the parent list of children
				if (_parent != null) _parent.removeChild(this);
				// set the new value
				_parent = value;

				// add this object to the new parent list of children
				if (_parent != null) _parent.addChild(this);
			}
		}

		#endregion

		#region properties

		public Matrix worldToLocal
		{
			get
			{
				return Matrix.Invert(world);
			}
		}

		#endregion
	}
}
