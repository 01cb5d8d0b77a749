using System;
using System.Drawing.Drawing2D;

namespace Libraries.Themes
{
	/// <summary>
	/// Manages cache of derived <see cref="PenDescr"/> values
	/// basing on main pen.
	/// </summary>
	/// <remarks>
	/// This utility class supports caching using hash code
	/// created from numeric values of source pen and modified by supplied function.
	/// </remarks>
	public class PenDescrModif
	{
		/// <param name="parent">Source pen</param>
		public delegate PenDescr DerivedPenCreator(PenDescr parent);
		// basic object constructor
		private readonly DerivedPenCreator _creator;

		/// <summary>
		/// Clone of the last source pen; the result is rebuilt only when a different source is
		/// passed.
		/// </summary>
		private PenDescr _srcPen;

		/// <param name="parent">Source brush</param>
		public delegate PenDescr DerivedPenCreatorFromBrush(BrushDescr parent);
		// basic object constructor
		private readonly DerivedPenCreatorFromBrush _creatorFromBrush;

		/// <summary>
		/// Clone of the last source brush, used the same way for the brush-based creator.
		/// </summary>
		private BrushDescr _srcBrush;

		/// <summary>
		/// Initializes a new instance of the <see cref="Libraries.Themes.PenDescrModif"/> class.
		/// </summary>
		/// <param name="creator">The creator function.</param>
		public PenDescrModif(DerivedPenCreator creator)
		{
			// Only the pen overload of GetPen works with this constructor; the brush overload
			// would call a null delegate.
			_creator=creator;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Libraries.Themes.PenDescrModif"/> class.
		/// </summary>
		/// <param name="creator">The creator function.</param>
		/// <remarks>Special constructor for deriving pens from brushes</remarks>
		public PenDescrModif(DerivedPenCreatorFromBrush creator)
		{
			// Only the brush overload of GetPen works with this constructor.
			_creatorFromBrush=creator;
		}

		static public PenDescrModif CreateDotterModif()
		{
			return new PenDescrModif(delegate(PenDescr pen)
				{
					// Clone first: the parent may be locked, and setting Style on it would throw.
					pen=pen.Clone();
					pen.Style=DashStyle.Dot;
					return pen;
				});
		}

		/// <summary>
		/// Creates the pen from brush modif.
		/// </summary>
		/// <returns></returns>
		static public PenDescrModif CreatePenFromBrushModif()
		{
			return new PenDescrModif(delegate(BrushDescr brush)
				{
					return brush.ToPen();
				});
		}

		/// <summary>
		/// Creates the dotted pen from brush modif.
		/// </summary>
		/// <returns></returns>
		static public PenDescrModif CreateDottedPenFromBrushModif()
		{
			return new PenDescrModif(delegate(BrushDescr brush)
				{
					// ToPen returns a fresh unlocked descriptor, so its style can be changed
					// directly.
					PenDescr dotted=brush.ToPen();
					dotted.Style=DashStyle.Dot;
					return dotted;
				});
		}

		/// <summary>
		/// A single derived pen shared by both overloads; calling both on one instance would mix
		/// results.
		/// </summary>
		private PenDescr _myPen;

		/// <summary>
		/// Gets the pen.
		/// </summary>
		/// <param name="parent">The parent.</param>
		/// <returns></returns>
		public PenDescr GetPen(PenDescr parent)
		{
			// Rebuilds only when the source differs by value; repeated calls with an equal pen
			// return the same instance, so its cache Tag is reused.
			if(_myPen==null || _srcPen==null || !_srcPen.Equals(parent))
			{
				// Stores a clone so later edits to the caller's pen are still detected as a
				// change.
				_srcPen=parent.Clone();
				_myPen=_creator.Invoke(_srcPen);
			}
			return _myPen;
		}

		/// <summary>
		/// Gets the pen.
		/// </summary>
		/// <param name="parent">The brush.</param>
		/// <returns></returns>
		public PenDescr GetPen(BrushDescr parent)
		{
			// Same rule for brushes: compare by value and rebuild only on change.
			if(_myPen==null || _srcBrush==null || !_srcBrush.Equals(parent))
			{
				_srcBrush=parent.Clone();
				_myPen=_creatorFromBrush.Invoke(_srcBrush);
			}
			return _myPen;
		}
	}
}
