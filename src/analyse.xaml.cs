using System;
using System.Windows;
using System.Windows.Media;

namespace SenSor_App
{
    /// <summary>
    /// 分析报告：A、B探头的数据和互相关结果
    /// </summary>
    public partial class analyse : Window
    {
        const int maxPoints = 2000;//每条曲线最多的分段数

        public analyse(double[] A, double[] B, double[] R)
        {
            InitializeComponent();
            line_A.Points = GetPoints(A);
            line_B.Points = GetPoints(B);
            line_R.Points = GetPoints(R);
        }

        //长数组按段取最大值和最小值，曲线由 Stretch="Fill" 缩放到面板
        private static PointCollection GetPoints(double[] data)
        {
            PointCollection points = new PointCollection();
            int step = Math.Max(1, data.Length / maxPoints);
            for (int i = 0; i < data.Length; i += step)
            {
                double min = data[i], max = data[i];
                for (int j = i; j < Math.Min(i + step, data.Length); j++)
                {
                    min = Math.Min(min, data[j]);
                    max = Math.Max(max, data[j]);
                }
                points.Add(new Point(i, -max));
                points.Add(new Point(i, -min));
            }
            return points;
        }
    }
}
