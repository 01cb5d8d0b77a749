namespace Libraries.Themes
{
	/// <summary>
	/// Manages cache of derived <see cref="BrushDescr"/> values
	/// basing on main brush.
	/// </summary>
	/// <remarks>
	/// This utility class supports caching using hash code
	/// created from numeric values of source brush and modified by supplied function.
	/// </remarks>
	public class BrushDescrModif
	{
		/// <param name="parent">Source brush</param>
		public delegate BrushDescr DerivedBrushCreator(BrushDescr parent);
		// basic object constructor
		private readonly DerivedBrushCreator _creator;

		/// <summary>
		/// Clone of the last source brush; the derived brush is rebuilt only when this changes.
		/// </summary>
		private BrushDescr _srcBrush;

		/// <param name="parent">Source pen</param>
		public delegate BrushDescr DerivedBrushCreatorFromPen(PenDescr parent);
		// basic object constructor
		private readonly DerivedBrushCreatorFromPen _creatorFromPen;

		/// <summary>
		/// Clone of the last source pen, used by the pen-based creator.
		/// </summary>
		private PenDescr _srcPen;

		/// <summary>
		/// Initializes a new instance of the <see cref="Libraries.Themes.BrushDescrModif"/> class.
		/// </summary>
		/// <param name="creator">The creator function.</param>
		public BrushDescrModif(DerivedBrushCreator creator)
		{
			// Only the brush overload of GetBrush works with this constructor.
			_creator=creator;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Libraries.Themes.BrushDescrModif"/> class.
		/// </summary>
		/// <param name="creator">The creator.</param>
		/// <remarks>Special constructor for deriving brushes from pens</remarks>
		public BrushDescrModif(DerivedBrushCreatorFromPen creator)
		{
			// Only the pen overload of GetBrush works with this constructor.
			_creatorFromPen=creator;
		}

		static public BrushDescrModif CreateBrushFromPenModif()
		{
			// The resulting brush keeps only the pen's color; width and style are lost.
			return new BrushDescrModif(delegate(PenDescr parent){return parent.ToBrush();});
		}

		/// <summary>
		/// Single cached result shared by both overloads.
		/// </summary>
		private BrushDescr _myBrush;

		/// <summary>
		/// Gets the brush.
		/// </summary>
		/// <param name="parent">The parent.</param>
		/// <returns></returns>
		public BrushDescr GetBrush(BrushDescr parent)
		{
			// Repeated calls with an equal brush return the same instance, so its cached Tag stays
			// valid.
			if(_myBrush==null || _srcBrush==null || !_srcBrush.Equals(parent))
			{
				_srcBrush=parent.Clone();
				_myBrush=_creator.Invoke(_srcBrush);
			}
			return _myBrush;
		}

		/// <summary>
		/// Gets the brush.
		/// </summary>
		/// <param name="parent">The pen.</param>
		/// <returns></returns>
		public BrushDescr GetBrush(PenDescr parent)
		{
			// Compared by value; a pen that differs only in width or style also triggers a
			// rebuild.
			if(_myBrush==null || _srcPen==null || !_srcPen.Equals(parent))
			{
				_srcPen=parent.Clone();
				_myBrush=_creatorFromPen.Invoke(_srcPen);
			}
			return _myBrush;
		}
	}
}
