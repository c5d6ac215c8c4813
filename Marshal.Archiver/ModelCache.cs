/*
 * Caches loaded model structures in the process-wide MemoryCache, keyed by model name. Load
 * preloads every listed model whose expiry date is still in the future, caches it until that date
 * and returns one line per cached model for the start-up log, silently skipping failures. Get
 * loads a model from the repository on a cache miss and caches it for one day. Both resolve the
 * repository location the same way: an empty value or the local-repository marker is passed as
 * null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Caching;

namespace Marshal.Archiver
{
	internal class ModelCache
	{
		public static List<string> Load()
		{
			List<string> info = new List<string>();
			string repositoryLocation = new Archiver.Database.Engine().Configuration.RepositoryLocation;

			// Load all models, preferably those that have expiration date
			try
			{
				List<Marshal.Repository.MarshalStructureLicenses> marshalStructureLicenses = 
					Repository.Loader.ListModels("Marshal.Archiver", string.IsNullOrEmpty(repositoryLocation) || string.Compare(repositoryLocation, Archiver.Database.Globals.XML.Config.Elements.StandardElementValues.LocalRepository) == 0 ? null : repositoryLocation);
				foreach (Marshal.Repository.MarshalStructureLicenses msl in marshalStructureLicenses)
				{
					// Models without an expiry date are not preloaded; they are loaded on first
					// use by Get.
					if (msl.ExpiryDate != null)
					{
						DateTime now = DateTime.Now;
						// A model already past its expiry date is skipped, so it is never cached
						// beyond that date by Load.
						if (now.CompareTo(msl.ExpiryDate.Value) < 0)
						{
							try
							{
								using (MemoryStream ms = Marshal.Repository.Loader.LoadModel(msl.MarshalStructure, "Marshal.Archiver", string.IsNullOrEmpty(repositoryLocation) || string.Compare(repositoryLocation, Archiver.Database.Globals.XML.Config.Elements.StandardElementValues.LocalRepository) == 0 ? null : repositoryLocation))
								{
									MemoryCache.Default.Set(msl.MarshalStructure, Marshal.Exporting.Engine.LoadStructure(ms), new CacheItemPolicy { AbsoluteExpiration = msl.ExpiryDate.Value });
									info.Add(string.Format("{0} expires {1:yyyy-MM-dd}", msl.MarshalStructure, msl.ExpiryDate.Value));
								}
							}
							catch (Exception)
							{
							}
						}
					}
				}
			}
			catch (Exception)
			{			
			}
			return info;
		}

		public static Marshal.Model.Structure Get(string modelName)
		{			
			if (!MemoryCache.Default.Contains(modelName))
			{
				string repositoryLocation = new Archiver.Database.Engine().Configuration.RepositoryLocation;
				using (MemoryStream ms = Marshal.Repository.Loader.LoadModel(modelName, "Marshal.Archiver", string.IsNullOrEmpty(repositoryLocation) || string.Compare(repositoryLocation, Archiver.Database.Globals.XML.Config.Elements.StandardElementValues.LocalRepository) == 0 ? null : repositoryLocation))
				{
					// A model the repository refuses (null) is not cached; the caller logs it.
					if (ms == null) return null;
					// A model loaded on demand expires one day after loading, whatever its licence
					// expiry date.
					MemoryCache.Default.Set(modelName, Marshal.Exporting.Engine.LoadStructure(ms), new CacheItemPolicy { AbsoluteExpiration = DateTime.Now.AddDays(1) });
				}
			}

			// Returns null when the cached entry is missing or is not a Structure.
			return MemoryCache.Default[modelName] as Marshal.Model.Structure;			
		}
	}
}
