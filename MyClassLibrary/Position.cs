namespace MyClassLibrary
{
    public class Position
    {
        /// <summary>
        /// 最大值所在的下标
        /// </summary>
        public int max(double[] R)
        {
            int index = 0;
            for (int i = 1; i < R.Length; i++)
                if (R[i] > R[index])
                    index = i;
            return index;
        }
    }
}
