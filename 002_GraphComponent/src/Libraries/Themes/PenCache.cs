namespace Libraries.Themes
{
	// A cache of pens we have created
	// On Dispose, destroys all pens created through it
	public class PenCache : System.IDisposable
	{
		/// <summary>
		/// Keys are compared by value through the descriptor's Equals and GetHashCode.
		/// </summary>
		private readonly System.Collections.Generic.Dictionary<PenDescr,System.Drawing.Pen> _cache = new System.Collections.Generic.Dictionary<PenDescr,System.Drawing.Pen>();

		private static PenCache _global;

		/// <summary>
		/// Singleton instance of global cache
		/// </summary>
		public static PenCache Global
		{
			get
			{
				// Lazy creation without locking; concurrent first calls may build two caches.
				return _global != null ? _global : _global=new PenCache();
			}
		}

		/// <summary>
		/// Returns existing pen from cache or creates new one
		/// </summary>
		/// <param name="color">Pen color</param>
		/// <returns>Created or cached pen</returns>
		public System.Drawing.Pen Get(System.Drawing.Color color)
		{
			return Get(new PenDescr(color));
		}

		/// <summary>
		/// Returns existing pen from cache or creates new one
		/// </summary>
		/// <param name="dsc">Pen description</param>
		/// <returns>Created or cached pen</returns>
		public System.Drawing.Pen Get(PenDescr dsc)
		{
			// A resolved descriptor skips the lookup, even after Dispose.
			if(dsc.Tag!=null) return dsc.Tag;

			System.Drawing.Pen found;

			if(!_cache.TryGetValue(dsc,out found))
			{
				// CreatePen locks the key so its hash stays fixed while it is in the dictionary.
				found=dsc.CreatePen();
				_cache.Add(dsc,found);
				dsc.Tag=found;
			}

			return found;
		}

		/// <summary>
		/// Returns number of entries in the cache
		/// </summary>
		public int CacheSize
		{
			get
			{
				return _cache.Count;
			}
		}

		/// <summary>
		/// Destroys cached pens
		/// </summary>
		public void Dispose()
		{
			// Pens handed out earlier must not be used after this call.
			foreach(System.Drawing.Pen p in _cache.Values)
				p.Dispose();
			_cache.Clear();
		}
	}
}
