/*
 * Keeps the root objects of a scene hierarchy and walks it recursively. getAll collects every
 * object, at any depth, that carries a given component type. CalculateWorldMatrices pushes each
 * parent's world matrix down to its children.
 */
using System.Collections.Generic;

namespace Prirerix.Engine
{
	public sealed class Scene
	{
		#region fields

		List<SceneObject> objects;
		public SceneObject currentCamera;

		#endregion

		#region constructor

		public Scene()
		{
			objects = new List<SceneObject>();
		}

		#endregion

		#region members

		public void add(SceneObject sceneObject)
		{
			objects.Add(sceneObject);
		}

		public bool remove(SceneObject sceneObject)
		{
			return objects.Remove(sceneObject);
		}

		public List<SceneObject> getAll<T>() where T : IComponent
		{
			var container = new List<SceneObject>();

			seek<T>(ref container, objects);

			return container;
		}

		void seek<T>(ref List<SceneObject> container, IList<SceneObject> objects) where T : IComponent
		{
			// The walk is depth-first with each parent added before its descendants, so the result
			// is in tree pre-order.
			foreach (var o in objects)
			{
				if (o.hasComponent<T>()) container.Add(o);
				seek<T>(ref container, o.getChildren());
			}
		}

		/// <summary>
		/// Calculates the world matrix from the local matrix for all objects
		/// </summary>
		public void CalculateWorldMatrices()
		{
			foreach (var sceneObject in objects)
			{
				CalculateWorldMatrix(SharpDX.Matrix.Identity, sceneObject);
			}
		}

		void CalculateWorldMatrix(SharpDX.Matrix parentWorld, SceneObject sceneObject)
		{
			// Local is multiplied before the parent's world, so the parent's world must be set
			// before recursing; roots get Identity, so their world equals local.
			sceneObject.world = sceneObject.local * parentWorld;

			foreach (var child in sceneObject.getChildren())
			{
				CalculateWorldMatrix(sceneObject.world, child);
			}
		}

		#endregion
	}
}
