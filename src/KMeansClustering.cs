/*
 * Groups 2D points into a given number of clusters by k-means. Clustering stores the input and
 * seeds the means from randomly chosen points. It then repeats Classify, which assigns each point
 * to its nearest mean, and CalculateMeans, which recomputes each mean from its points, until no
 * mean moves by the IsMeanEquals test. Means and PointAssigns hold the result after the call, and
 * the seeding and equality methods are virtual.
 */
using System;
using System.Drawing;
using System.Linq;

namespace Qualero.LineGene.Algorithms
{
    public class KMeansClustering
    {
        /// <summary>
        /// 点
        /// </summary>
        protected PointF[] RawPoints { get; private set; }

        /// <summary>
        /// 聚类个数
        /// </summary>
        protected int ClusterCount { get; private set; }

        /// <summary>
        /// 簇均值
        /// </summary>
        public PointF[] Means { get; private set; }

        /// <summary>
        /// 每个点所归属的簇编号
        /// </summary>
        public int[] PointAssigns { get; private set; }

        /// <summary>
        /// There must be at least clusterCount points, since seeding reads that many distinct
        /// indices. prevMeans starts at the origin, so on the first pass a mean within 0.1 of it on
        /// both axes already counts as unchanged.
        /// </summary>
        public void Clustering(PointF[] points, int clusterCount)
        {
            this.RawPoints = points;
            this.ClusterCount = clusterCount;
            this.Means = new PointF[clusterCount];
            this.PointAssigns = new int[points.Length];
            PointF[] prevMeans = new PointF[clusterCount];

            // 1. 初始化
            this.InitializeMeans();

            while (true)
            {
                // 2. 归类
                this.Classify();

                // 3. 更新
                int count = 0;
                // The loop ends only when every cluster's mean matched its previous value in the
                // same pass.
                for (int i = 0; i < clusterCount; i++)
                {
                    this.Means[i] = this.CalculateMeans(i);
                    if (IsMeanEquals(this.Means[i], prevMeans[i]))
                        count++;
                    else
                        prevMeans[i] = this.Means[i];
                }

                // 4. 看是否均值已不再改变, 如果不变, 则结束
                if (count == clusterCount)
                    return;
            }
        }

        /// <summary>
        /// 初始化均值
        /// </summary>
        protected virtual void InitializeMeans()
        {
            // 从所有的点随机选择几个点, 作为种子点
            Random rnd = new Random();
            // Shuffles the point indices by sorting them on random keys, then the first
            // ClusterCount of them become the seeds.
            int[] seeds = Enumerable.Range(0, this.RawPoints.Length).OrderBy(x => rnd.Next()).ToArray();
            for (int i = 0; i < this.ClusterCount; i++)
            {
                // Seeds are k distinct points drawn at random, so results can change between runs.
                this.Means[i] = this.RawPoints[seeds[i]];
            }
        }

        protected virtual bool IsMeanEquals(PointF prevMean, PointF currentMean)
        {
            // Means are equal when both coordinates truncate to the same tenth. For example, 1.21
            // and 1.29 match (12 and 12), but 1.19 and 1.21 do not (11 and 12).
            if ((int)(prevMean.X * 10) == (int)(currentMean.X * 10) && (int)(prevMean.Y * 10) == (int)(currentMean.Y * 10))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 归类
        /// </summary>
        private void Classify()
        {
            for (int i = 0; i < this.RawPoints.Length; i++)
            {
                PointF currentPoint = this.RawPoints[i];

                double currentMinDistance = double.MaxValue;
                for (int j = 0; j < this.ClusterCount; j++)
                {
                    double currentDistance = GetDistance(currentPoint, this.Means[j]);
                    // Strict less-than sends a tie to the lower cluster index.
                    if (currentDistance < currentMinDistance)
                    {
                        currentMinDistance = currentDistance;
                        this.PointAssigns[i] = j;
                    }
                }
            }
        }

        /// <summary>
        /// Squared distance is enough to find the nearest mean, because squaring keeps the order of
        /// distances.
        /// </summary>
        private double GetDistance(PointF p1, PointF p2)
        {
            // 平方和距离
            return Math.Pow((p1.X - p2.X), 2) + Math.Pow((p1.Y - p2.Y), 2);
        }

        /// <summary>
        /// 计算均值
        /// </summary>
        /// <param name="clusterIndex"></param>
        /// <returns></returns>
        private PointF CalculateMeans(int clusterIndex)
        {
            PointF point = new PointF();

            int count = 0;

            // Sums the coordinates of the points assigned to this cluster, then divides by their
            // count.
            for (int i = 0; i < this.RawPoints.Length; i++)
            {
                if (this.PointAssigns[i] == clusterIndex)
                {
                    point.X += this.RawPoints[i].X;
                    point.Y += this.RawPoints[i].Y;
                    count++;
                }
            }

            point.X /= count;
            point.Y /= count;
            return point;
        }
    }
}
