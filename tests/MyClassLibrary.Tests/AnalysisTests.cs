using System;
using MyClassLibrary;
using Xunit;

namespace MyClassLibrary.Tests
{
    public class AnalysisTests
    {
        // 与 MainWindow.g_OffSet 相同：最大值下标减去 R.Length / 2
        private static int OffSet(double[] x, double[] y)
        {
            double[] R = new CrossCorrelation().Rxy(x, y);
            return new Position().max(R) - R.Length / 2;
        }

        // y[n] = x[n - delay]，超出部分补零
        private static double[] Delayed(double[] x, int delay)
        {
            double[] y = new double[x.Length];
            for (int n = 0; n < y.Length; n++)
                if (n - delay >= 0 && n - delay < x.Length)
                    y[n] = x[n - delay];
            return y;
        }

        [Theory]
        [InlineData(37)]
        [InlineData(-90)]
        public void Rxy_peaks_at_the_delay_of_y_behind_x(int delay)
        {
            Random random = new Random(7);
            double[] x = new double[4096];
            for (int n = 0; n < x.Length; n++)
                x[n] = random.NextDouble() - 0.5;

            Assert.Equal(delay, OffSet(x, Delayed(x, delay)));
        }

        [Fact]
        public void max_finds_the_largest_when_all_are_negative()
        {
            Assert.Equal(2, new Position().max(new double[] { -5, -3, -0.5, -2, -7 }));
        }
    }
}
