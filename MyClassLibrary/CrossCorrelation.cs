using System.Numerics;
using MathNet.Numerics.IntegralTransforms;

namespace MyClassLibrary
{
    /// <summary>
    /// 互相关：R[R.Length / 2 + k] = Σ x[n]·y[n + k]，零延迟在 R.Length / 2
    /// </summary>
    public class CrossCorrelation
    {
        public double[] Rxy(double[] x, double[] y)
        {
            int N = 2 * x.Length; //补零到两倍长度，延迟不会绕回
            Complex[] X = new Complex[N];
            Complex[] Y = new Complex[N];
            for (int i = 0; i < x.Length; i++)
                X[i] = x[i];
            for (int i = 0; i < y.Length; i++)
                Y[i] = y[i];
            Fourier.Forward(X, FourierOptions.Matlab);
            Fourier.Forward(Y, FourierOptions.Matlab);
            for (int i = 0; i < N; i++)
                X[i] = Complex.Conjugate(X[i]) * Y[i];
            Fourier.Inverse(X, FourierOptions.Matlab);

            double[] R = new double[N];
            for (int k = 0; k < N; k++)
                R[(k + N / 2) % N] = X[k].Real;
            return R;
        }
    }
}
