/*
 * Gives finiteness tests for double and float. Min/max helpers ignore a NaN or infinite argument.
 * For example, GetMax(NaN, 3) returns 3, and when both arguments are non-finite the second one is
 * returned.
 */
namespace Libraries {
    public class Check {
        public static bool Valid(double value) {
            return double.IsNaN(value) == false && double.IsInfinity(value) == false;
        }

        public static bool Valid(float value) {
            return float.IsNaN(value) == false && float.IsInfinity(value) == false;
        }

        public static double GetMax(double d1, double d2) {
            if (double.IsNaN(d1) || double.IsInfinity(d1)) {
                return d2;
            }
            if (double.IsNaN(d2) || double.IsInfinity(d2)) {
                return d1;
            }
            return (d1 > d2) ? d1 : d2;
        }

        public static double GetMin(double d1, double d2) {
            if (double.IsNaN(d1) || double.IsInfinity(d1)) {
                return d2;
            }
            if (double.IsNaN(d2) || double.IsInfinity(d2)) {
                return d1;
            }
            return (d1 < d2) ? d1 : d2;
        }
    }

    public static class DoubleExtensions {
        /// <summary>
        /// True for NaN and both infinities.
        /// </summary>
        public static bool IsNanOrInfinity(this double value) {
            return !Check.Valid(value);
        }
    }
}
