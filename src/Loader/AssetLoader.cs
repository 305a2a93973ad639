using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Prirerix.Loader
{
	/// <summary>
	/// Loads every file of its folder through the handler registered for its extension
	/// </summary>
	public sealed class AssetLoader : IDisposable
	{
		private string folder;
		private Dictionary<string, IAssetHandler> handlers = new Dictionary<string, IAssetHandler>();
		private Dictionary<string, object> assets = new Dictionary<string, object>();

		/// <summary>
		/// Raised after each loaded file with the percentage loaded (0 to 100)
		/// </summary>
		public event Action<float> ProgressChanged;

		public AssetLoader(string folder = null)
		{
			this.folder = folder ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
		}

		public void RegisterAssetHandler(IAssetHandler handler, params string[] extensions)
		{
			foreach (var extension in extensions)
			{
				handlers[extension.ToLowerInvariant()] = handler;
			}
		}

		/// <summary>
		/// Loads the files and keeps each under its path relative to the folder, without extension
		/// </summary>
		public void Load()
		{
			Func<string, string> extension = file => Path.GetExtension(file).TrimStart('.').ToLowerInvariant();
			var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
				.Where(file => handlers.ContainsKey(extension(file)))
				.ToList();

			for (int i = 0; i < files.Count; i++)
			{
				var file = files[i];
				var name = Path.ChangeExtension(file.Substring(folder.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), null)
					.Replace(Path.DirectorySeparatorChar, '/');
				assets[name] = handlers[extension(file)].Handle(file);

				if (ProgressChanged != null)
				{
					ProgressChanged(100f * (i + 1) / files.Count);
				}
			}
		}

		public T GetAsset<T>(string name)
		{
			return (T)assets[name];
		}

		public void Dispose()
		{
			foreach (var asset in assets.Values.OfType<IDisposable>())
			{
				asset.Dispose();
			}
			assets.Clear();
		}
	}
}
