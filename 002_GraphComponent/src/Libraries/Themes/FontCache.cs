namespace Libraries.Themes
{
	// A cache of fonts we have created
	// On Dispose, destroys all fonts created through it
	public class FontCache : System.IDisposable
	{
		/// <summary>
		/// Keys are descriptors compared by value, so equal descriptions share one font; the key
		/// object is the first descriptor seen and is locked by CreateFont.
		/// </summary>
		private readonly System.Collections.Generic.Dictionary<FontDescr,System.Drawing.Font> _cache = new System.Collections.Generic.Dictionary<FontDescr,System.Drawing.Font>();

		private static FontCache _global;

		/// <summary>
		/// Singleton instance of global cache
		/// </summary>
		public static FontCache Global
		{
			get
			{
				// Lazy creation without locking; two threads reaching this at once may each build
				// a cache.
				return _global != null ? _global : _global=new FontCache();
			}
		}

		/// <summary>
		/// Returns existing font from cache or creates new one
		/// </summary>
		/// <param name="name">Font family name</param>
		/// <param name="size">Font size</param>
		/// <param name="style">Font style</param>
		/// <returns>Created or cached font</returns>
		public System.Drawing.Font Get(string name,float size,System.Drawing.FontStyle style)
		{
			return Get(new FontDescr(name,size,style));
		}

		/// <summary>
		/// Returns existing font from cache or creates new one
		/// </summary>
		/// <param name="dsc">Font description</param>
		/// <returns>Created or cached font</returns>
		public System.Drawing.Font Get(FontDescr dsc)
		{
			// Tag short-circuits the lookup, so a descriptor that already resolved once never
			// hashes again; the tag stays set even after Dispose destroys the font.
			if(dsc.Tag!=null)return dsc.Tag;

			System.Drawing.Font found;

			if(!_cache.TryGetValue(dsc,out found))
			{
				// CreateFont locks the descriptor, so its hash code cannot change while it is a
				// dictionary key.
				found=dsc.CreateFont();
				_cache.Add(dsc,found);
				dsc.Tag=found;
			}

			// A second equal descriptor gets the cached font here, but no Tag: it is not locked
			// and may still change.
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
		/// Destroys cached fonts
		/// </summary>
		public void Dispose()
		{
			// Fonts handed out earlier become unusable after this; callers must not keep them past
			// Dispose.
			foreach(System.Drawing.Font f in _cache.Values)
				f.Dispose();
			_cache.Clear();
		}
	}
}
