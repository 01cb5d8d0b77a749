/*
 * Declares a spline that evaluates single values or whole arrays in float or double precision,
 * with array results written to a ref array, plus enums for boundary kinds and spline types.
 */
namespace GraphComponent.Helpers.Splines
{
	public interface ISpline
	{
		float Calc(float val);
		double Calc(double val);
		void Calc(float[] val, ref float[] res);
		void Calc(double[] val, ref double[] res);
	}

	// boundary types  
	public enum enmBoundType
	{
		parabolic = 0,
		first_derivation = 1,
		second_derivation = 2
	}
	public enum enmSplineTypes
	{
		eLinearSpline,
		eCubicSpline,
		eAkimaSpline
	}
}
