// Stand-in for the Meta.Numerics package, which the package registry here does not serve. Only the
// members UWB.LE calls, handed on to MathNet.Numerics: the standard deviation of the values
// themselves (divided by n).
using System.Collections.Generic;

namespace Meta.Numerics.Statistics
{
    public class Sample
    {
        readonly IEnumerable<double> _values;

        public Sample(IEnumerable<double> values)
        {
            _values = values;
        }

        public double StandardDeviation => Univariate.StandardDeviation(_values);
    }

    public static class Univariate
    {
        public static double StandardDeviation(IEnumerable<double> values)
        {
            return MathNet.Numerics.Statistics.Statistics.PopulationStandardDeviation(values);
        }
    }
}
