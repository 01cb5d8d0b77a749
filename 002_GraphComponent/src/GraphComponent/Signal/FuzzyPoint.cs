/*
 * Pairs a value with a tolerance band; the constructor starts the band at that value.
 */
namespace GraphComponent.Signal
{
    struct FuzzyPoint
    {
        public FuzzyPoint(double val)
        {
            Value = val;
            FuzzyMin = val;
            FuzzyMax = val;
        }
        public double Value;
        public double FuzzyMin;
        public double FuzzyMax;
    }
}
