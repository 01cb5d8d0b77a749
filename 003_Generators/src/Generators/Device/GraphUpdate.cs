/*
 * Immutable carrier for one graph update: the theoretical and real sample arrays with their
 * frequency, set only by the constructor.
 */
namespace Generators.Device
{
    internal class GraphUpdate
    {
        public GraphUpdate(double[] theoreticalSignal, double[] realSignal, double frequency)
        {
            TheoreticalSignal = theoreticalSignal;
            RealSignal = realSignal;
            Frequency = frequency;
        }

        public double[] TheoreticalSignal { get; private set; }
        public double[] RealSignal { get; private set; }
        public double Frequency { get; private set; }
    }
}
