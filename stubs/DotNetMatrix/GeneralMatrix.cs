// Stand-in for DotNetMatrix: the members that the KHAN08 detector calls, handing the
// eigenvalue work on to MathNet.Numerics.
using MathNet.Numerics.LinearAlgebra;

namespace DotNetMatrix
{
    public class GeneralMatrix
    {
        readonly double[,] values;

        public GeneralMatrix(int rows, int cols)
        {
            values = new double[rows, cols];
        }

        public double this[int i, int j]
        {
            get { return values[i, j]; }
            set { values[i, j] = value; }
        }

        public EigenvalueDecomposition Eigen()
        {
            return new EigenvalueDecomposition(Matrix<double>.Build.DenseOfArray(values).Evd());
        }
    }

    public class EigenvalueDecomposition
    {
        readonly MathNet.Numerics.LinearAlgebra.Factorization.Evd<double> evd;

        internal EigenvalueDecomposition(MathNet.Numerics.LinearAlgebra.Factorization.Evd<double> evd)
        {
            this.evd = evd;
        }

        // Real parts of the eigenvalues; a symmetric matrix gives them in ascending order.
        public double[] RealEigenvalues
        {
            get
            {
                double[] real = new double[evd.EigenValues.Count];
                for (int i = 0; i < real.Length; i++)
                    real[i] = evd.EigenValues[i].Real;
                return real;
            }
        }
    }
}
