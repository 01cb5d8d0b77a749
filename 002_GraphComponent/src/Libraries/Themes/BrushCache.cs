namespace Libraries.Themes
{
	// A cache of brushes we have created
	// On Dispose, destroys all brushes created through it
	public class BrushCache : System.IDisposable
	{
		/// <summary>
		/// Keys are compared by value; the stored key is the first descriptor seen and is locked by
		/// CreateBrush.
		/// </summary>
		private readonly System.Collections.Generic.Dictionary<BrushDescr,System.Drawing.Brush> _cache = new System.Collections.Generic.Dictionary<BrushDescr,System.Drawing.Brush>();

		private static BrushCache _global;

		/// <summary>
		/// Singleton instance of global cache
		/// </summary>
		public static BrushCache Global
		{
			get
			{
				// Lazy creation without locking; concurrent first calls may create separate
				// caches.
				return _global != null ? _global : _global=new BrushCache();
			}
		}

		/// <summary>
		/// Returns existing brush from cache or creates new one
		/// </summary>
		/// <param name="color">Brush color</param>
		/// <returns>Created or cached brush</returns>
		public System.Drawing.Brush Get(System.Drawing.Color color)
		{
			return Get(new BrushDescr(color));
		}

		/// <summary>
		/// Returns existing brush from cache or creates new one
		/// </summary>
		/// <param name="dsc">Brush description</param>
		/// <returns>Created or cached brush</returns>
		public System.Drawing.Brush Get(BrushDescr dsc)
		{
			// A descriptor that resolved once returns its brush directly, even after the cache
			// disposed it.
			if(dsc.Tag!=null)return dsc.Tag;

			System.Drawing.Brush found;

			if(!_cache.TryGetValue(dsc,out found))
			{
				// CreateBrush locks the descriptor so it cannot change while used as a key.
				found=dsc.CreateBrush();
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
		/// Destroys cached brushes
		/// </summary>
		public void Dispose()
		{
			// Brushes handed out earlier must not be used after this call.
			foreach(System.Drawing.Brush p in _cache.Values)
				p.Dispose();
			_cache.Clear();
		}
	}
}
