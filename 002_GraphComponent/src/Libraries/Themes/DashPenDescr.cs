using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Libraries.Serialization;
using Libraries.Cryptography;

namespace Libraries.Themes
{
	/// <summary>
	/// Describes legacy dash-style based pen with full customization of dash pattern
	/// </summary>
	public class DashPenDescr : PenDescr
	{
		/// <summary>
		/// Offset and pattern add to the base fields for equality, hashing and serialization.
		/// </summary>
		private float _dashOffset;
		private float[] _dashPattern;

		const int Version=1;
		/// <summary>
		/// Gets or sets pen dash offset
		/// </summary>
		public float DashOffset
		{
			get
			{
				return _dashOffset;
			}
			set
			{
				// Same lock as the base class: changing a cached key would break lookups.
				if(_locked)throw new Exception("Object modification locked");
				_dashOffset=value;
			}
		}

		/// <summary>
		/// Gets or sets pen dash pattern
		/// </summary>
		public float[] DashPattern
		{
			get
			{
				return _dashPattern;
			}
			set
			{
				if(_locked)throw new Exception("Object modification locked");
				// The array is stored by reference; editing its elements bypasses the lock and
				// changes the hash code.
				_dashPattern=value;
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Libraries.Themes.DashPenDescr"/> class.
		/// </summary>
		/// <param name="color">The color.</param>
		/// <param name="width">The width.</param>
		/// <param name="dashOffset">The dash offset.</param>
		/// <param name="dashPattern">The dash pattern.</param>
		public DashPenDescr(Color color,float width,float dashOffset,float[] dashPattern)
			:base(color,width,DashStyle.Dash)
		{
			// The pattern array is kept as given, not copied.
			this._dashPattern=dashPattern;
			this._dashOffset=dashOffset;
		}

		/// <summary>
		/// Clones this instance
		/// </summary>
		/// <returns>Cloned instance</returns>
		public override PenDescr Clone()
		{
			// The pattern is copied so clones do not share the array; a null pattern throws here.
			return new DashPenDescr(_color,_width,_dashOffset,(float[])_dashPattern.Clone());
		}

		/// <summary>
		/// Creates pen from descriptor
		/// </summary>
		/// <returns>New pen</returns>
		public override Pen CreatePen()
		{
			if(_locked)throw new Exception("Pen already created - cached value should be used");
			_locked=true;
			// The style set by the constructor is Dash, and the custom pattern supplies the actual
			// dashes.
			return new Pen(_color,_width){DashStyle=_style,DashOffset=_dashOffset,DashPattern=_dashPattern};
		}

		/// <summary>
		/// Describes this instance
		/// </summary>
		/// <returns>Description string</returns>
		public override string ToString()
		{
			return string.Format("{0} W{1}, {2}, offset {3}",
				this._color,this._width,this._style,this._dashOffset);
		}

		/// <summary>
		/// Returns hash code based on values of description properties
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
			int hc=HashCoder.GetHashCode(this._color,this._width,this._style,this._dashOffset);
			// The pattern is folded into the hash so pens that differ only in pattern usually land
			// in different buckets.
			return HashCoder.GetHashCode(_dashPattern,hc);
		}

		/// <summary>
		/// Tests if given object is equal to this one
		/// </summary>
		/// <param name="a"></param>
		/// <returns></returns>
		public override bool Equals(object a)
		{
			DashPenDescr dsc=a as DashPenDescr;
			if(dsc==null)return false;

			// The null test ensures both patterns are null or both present before their lengths
			// are compared.
			if(dsc._color!=this._color ||
				dsc._width!=this._width ||
				dsc._style!=this._style ||
				dsc._dashOffset!=this._dashOffset ||
				(dsc._dashPattern==null)!=(_dashPattern==null) ||
				dsc._dashPattern.Length!=this._dashPattern.Length)
				return false;

			// Elements are compared one by one; equal length and values mean equal pattern.
			for(int i=0;i<_dashPattern.Length;i++)
				if(dsc._dashPattern[i]!=_dashPattern[i])return false;

			return true;
		}

		/// @cond UNDOCUMENTED
		#region ISerializer Members
		protected DashPenDescr(){}

		override public int GetVersion()
		{
			return Version;
		}

		static readonly int TypeID="GraphComponent.DashPenInf".GetHashCode();
		override public int GetTypeId()
		{
			return TypeID;
		}

		/// <summary>
		/// Calculates size of serialized instance
		/// </summary>
		/// <returns>Serialized size</returns>
		public override int GetSize()
		{
			int size=base.GetSize();
			size+=Serializer.GetSize(Version);
			size+=Serializer.GetSize(_dashOffset);
			// Assumes every element has the size of the first; an empty pattern makes this index
			// throw.
			size+=Serializer.GetSize(_dashPattern.Length)+Serializer.GetSize(_dashPattern[0])*_dashPattern.Length;
			return size;
		}

		/// <summary>
		/// Serializes instance
		/// </summary>
		/// <param name="s">Serializer</param>
		public override void SerializeProperties(Serializer s)
		{
			base.SerializeProperties(s);
			//Write version
			s.Write(Version);
			s.Write(_dashOffset);
			s.Write(_dashPattern.Length);
			// Written as a count followed by that many floats, which is the layout the reader
			// expects.
			foreach(float f in _dashPattern)s.Write(f);
		}

		/// <summary>
		/// Deserializes instance
		/// </summary>
		/// <param name="s">Deserializer</param>
		public override void DeserializeProperties(Deserializer s)
		{
			base.DeserializeProperties(s);
			// The base block is read first, matching the write order; an older version stops after
			// it.
			int ver=s.ReadInt32();if(ver<Version)return;
			_dashOffset=s.ReadSingle();
			// A negative, NaN or infinite offset marks the data as damaged.
			if(DashOffset<0 || Single.IsNaN(_dashOffset) || Single.IsInfinity(_dashOffset))
				throw new System.IO.FileLoadException();
			int size=s.ReadInt32();
			// The 10000 cap stops a corrupt count from allocating a huge array.
			if(size<0 || size>10000)throw new System.IO.FileLoadException();	// Corrupt data sanity check
			_dashPattern=new float[size];
			for(int i=0;i<size;i++)
			{
				_dashPattern[i]=s.ReadSingle();
				// Each dash length must be positive and finite, otherwise the load fails.
				if(_dashPattern[i]<=0 || Single.IsNaN(_dashPattern[i]) || Single.IsInfinity(_dashPattern[i]))
					throw new System.IO.FileLoadException();
			}
		}

		#endregion
		/// @endcond
	}
}
