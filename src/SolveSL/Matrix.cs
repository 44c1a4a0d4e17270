/*
 * Implements a dense double matrix stored in a row-by-column array, with element access, row
 * operations and static helpers for arithmetic, copying, slicing and array conversion. On top of
 * these it computes reduced row echelon form with partial pivoting and a scaled tolerance, then
 * derives rank and null-space bases from it. Determinants come from recursive cofactor expansion
 * and the adjugate from the same minors. The inverse comes from Gauss-Jordan elimination that
 * mirrors every row operation on an identity matrix. The static helpers return new matrices, while
 * Exchange, the row-scaling helpers and matlab_rref modify the matrix they act on.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolveSL
{
    public class Matrix
    {
        #region 基本属性
        //二维浮点型矩阵
        private double[,] m_data;//数据

        public Matrix()
        { }

        public Matrix(int R)
        {
            m_data = new double[R, R];
        }

        public Matrix(int R, int C)
        {
            m_data = new double[R, C];
        }

        /// <summary>
        /// Copies element by element, so later changes to either matrix do not affect the other.
        /// </summary>
        public Matrix(Matrix m)
        {
            int r = m.Row;
            int c = m.Col;
            m_data = new double[r, c];

            for (int i = 0; i < r; i++)
            {
                for (int j = 0; j < c; j++)
                    m_data[i, j] = m[i, j];
            }
        }

        public void SetValue(double d) //所有值同时设为d
        {
            for (int i = 0; i < m_data.GetLength(0); i++)
            {
                for (int j = 0; j < m_data.GetLength(1); j++)
                    m_data[i, j] = d;
            }

        }

        public void SetValue(int row, int col, double d)    //数据赋值
        {
            m_data[row, col] = d;
        }

        public double GetValue(int row, int col)    //数据取值
        {
            return m_data[row, col];
        }

        public int Row { get { return m_data.GetLength(0); } }         //行数

        public int Col { get { return m_data.GetLength(1); } }         //列数

        public double this[int row, int col]    //索引器，可以在类中对数据赋值取值
        {
            get { return m_data[row, col]; }
            set { m_data[row, col] = value; }
        }

        /// <summary>
        /// Swaps the two rows in place across every column and returns the same instance, so calls
        /// can be chained; Inverse applies it to both working matrices to keep them in step.
        /// </summary>
        public Matrix Exchange(int i, int j)    //矩阵i行与j行的数据交换
        {
            double temp;
            int k = 0;
            while (k < Col)
            {
                temp = m_data[i, k];
                m_data[i, k] = m_data[j, k];
                m_data[j, k] = temp;
                k++;
            }

            return this;
        }

        /// <summary>
        /// Scales one row in place; within this class only Inverse calls it, as the normalising
        /// step of Gauss-Jordan elimination.
        /// </summary>
        private Matrix Multiple(int index, double mul) //指定矩阵的指定行的数据都乘以参数mul
        {
            for (int i = 0; i < Col; i++)
                m_data[index, i] *= mul;
            return this;
        }

        /// <summary>
        /// Adds mul times row src to row index in place; with mul equal to minus an entry it clears
        /// that entry, which is how Inverse eliminates below and above each pivot.
        /// </summary>
        private Matrix MultipleAdd(int index, int src, double mul) //指定行的数据加上src行的数据乘以参数mul
        {
            for (int i = 0; i < Col; i++)
                m_data[index, i] += m_data[src, i] * mul;
            return this;
        }

        public static Matrix MatrixRow(int r)   //给定行数的0矩阵
        {
            Matrix factor = new Matrix(r, 1);

            for (int i = 0; i < r; i++)
                factor[i, 0] = 0;
            return factor;
        }

        public static Matrix Matrix0(int r, int c)    //行和列都给定的全0矩阵
        {
            Matrix factor = new Matrix(r, c);

            for (int i = 0; i < r; i++)
            {
                for (int j = 0; j < c; j++)
                    factor[i, j] = 0;
            }
            return factor;
        }

        public static Matrix MatrixPlus(Matrix lhs, Matrix rhs) //矩阵加法
        {


            // Both inputs must have identical dimensions; the result is a new matrix and neither
            // operand is modified.
            if (lhs.Row != rhs.Row)  //各合法性检查
            {
                Exception e = new Exception("相加的两个矩阵的行数不等");
                throw e;
            }

            if (lhs.Col != rhs.Col)
            {
                Exception e = new Exception("相加的两个矩阵的列数不等");
                throw e;
            }

            int row = lhs.Row;
            int col = lhs.Col;
            Matrix res = new Matrix(row, col);
            for (int i = 0; i < row; i++)
            {
                for (int j = 0; j < col; j++)
                {
                    double d = lhs[i, j] + rhs[i, j];
                    res[i, j] = d;
                }
            }
            return res;
        }

        public static Matrix MatrixMinus(Matrix ma, Matrix mb)   //矩阵减法
        {
            //合法性检查
            if (ma.Row != mb.Row)
            {
                Exception e = new Exception("相减的两个矩阵行数不等");
                throw e;
            }

            if (ma.Col != mb.Col)
            {
                Exception e = new Exception("相减得两个矩阵列数不等");
                throw e;
            }

            int row = ma.Row;
            int col = ma.Col;
            Matrix mc = new Matrix(row, col);
            for (int i = 0; i < row; i++)
            {
                for (int j = 0; j < col; j++)
                    mc[i, j] = ma[i, j] - mb[i, j];
            }
            return mc;
        }

        /// <summary>
        /// The result has ma's row count and mb's column count, and each entry is the dot product
        /// of a row of ma with a column of mb over ma.Col terms, e.g. a 2x3 times a 3x4 gives a
        /// 2x4.
        /// </summary>
        public static Matrix MatrixMultiply(Matrix ma, Matrix mb)   //矩阵乘法
        {

            //合法性检查
            if (ma.Col != mb.Row)
            {
                Exception e = new Exception("矩阵相乘行列不对称");
                throw e;
            }


            int row1 = ma.Row;
            int col = ma.Col;
            int row2 = mb.Row;
            int col2 = mb.Col;


            Matrix mc = new Matrix(row1, col2);//结果的矩阵维数确定
            for (int i = 0; i < row1; i++)
            {
                for (int j = 0; j < col2; j++)
                {
                    double value = 0;
                    for (int k = 0; k < col; k++)
                    {
                        value += ma[i, k] * mb[k, j];
                    }
                    mc[i, j] = value;
                }
            }
            return mc;
        }

        public static Matrix NumMatrix(double  d, Matrix m) //数*矩阵
        {
            int r = m.Row;
            int c = m.Col;
            Matrix mm = new Matrix(r, c);

            for (int i = 0; i < r; i++)
            {
                for (int j = 0; j < c; j++)
                    mm[i, j] = d * m[i, j];
            }
            return mm;
        }

        /// <summary>
        /// Fills row-major: element (i, j) comes from A[i * ncol + j], so {1,2,3,4,5,6} with 2 rows
        /// and 3 columns gives rows 1,2,3 and 4,5,6; A needs at least nrow * ncol entries.
        /// </summary>
        public Matrix(double[] A, int nrow, int ncol)//依照数组从上到下，从左到右排成的新矩阵;nrow,ncol是行数和列数
        {
            m_data = new double[nrow, ncol];
            int i = 0;
            while (i < nrow)
            {
                int j = 0;
                while (j < ncol)
                {
                    m_data[i, j] = A[i * ncol + j];
                    j++;
                }
                i++;
            }
        }
        /// <summary>
        /// Reverses the row-major layout of the array constructor, so converting back with the same
        /// dimensions reproduces the matrix.
        /// </summary>
        public static double[] MatrixToArray(Matrix A) //矩阵转化为数组，从上到下从左到右
        {
            int r = A.Row;
            int c = A.Col;
            double[] m = new double[r * c];
            for (int i = 0; i < r; i++)
            {
                for (int j = 0; j < c; j++)
                {
                    m[i * c + j] = A[i, j];
                }
            }
            return m;
        }

        /// <summary>
        /// NextDouble lies in [0, 1), so each element lies in [minValue, maxValue), and the same
        /// seed always reproduces the same matrix.
        /// </summary>
        public Matrix(int Row, int Col, double minValue, double maxValue, int seed)//返回一个元素为minValue和maxValue之间的随机数矩阵
        {
            int r = Row;
            int c = Col;
            m_data = new double[r, c];
            Random rd = new Random(seed);
            for (int i = 0; i < Row; i++)
            {
                for (int j = 0; j < Col; j++)
                    m_data[i, j] = (maxValue - minValue) * rd.NextDouble() + minValue;
            }
        }

        public static Matrix MatrixUnit(int k)//返回k阶单位矩阵
        {
            Matrix m = new Matrix(k, k);

            for (int i = 0; i < k; i++)
            {
                for (int j = 0; j < k; j++)
                    m[i, j] = (i == j ? 1 : 0);
            }
            return m;
        }

        public static Matrix Transpose(Matrix m)
        {
            int r = m.Row;
            int c = m.Col;
            Matrix m1 = new Matrix(c, r);
            for (int i = 0; i < c; i++)
            {
                for (int j = 0; j < r; j++)
                    m1[i, j] = m[j, i];
            }
            return m1;
        }

        /// <summary>
        /// Row and column indices may repeat or come in any order, and the result takes its shape
        /// from the lengths of the two index arrays.
        /// </summary>
        public static Matrix Part(Matrix A, int[] rowN, int[] colN)//取子矩阵，rowN，colN是依次取的行索引和列索引，索引从0开始
        {


            Matrix m = new Matrix(rowN.Length, colN.Length);
            for (int i = 0; i < rowN.Length; i++)
            {
                for (int j = 0; j < colN.Length; j++)
                {
                    m[i, j] = A[rowN[i], colN[j]];
                }
            }
            return m;
        }


        /// <summary>
        /// t equal to f yields an empty array.
        /// </summary>
        public static int[] FT(int f, int t)//返回从f到t（不包括t）的数组如FT(1,5)返回{1,2,3,4},FT(0,2)返回{0,1}
        {
            int[] k = new int[t - f];
            for (int i = f; i < t; i++)
            {
                k[i - f] = i;
            }
            return k;
        }

        /// <summary>
        /// Uses a strict comparison, so on ties the earliest index wins; an empty array throws
        /// because m[0] is read first.
        /// </summary>
        public static double ArrayMax(double[] m, out int maxIndex)//返回数组最大值同时返回该值在数组最大的索引
        {
            maxIndex = 0;
            double max = m[0];
            for (int i = 0; i < m.Length; i++)
            {
                if (m[i] > max)
                {
                    max = m[i];
                    maxIndex = i;
                }
            }
            return max;

        }

        public static Matrix MatrixCopy(Matrix m)
        {
            int r = m.Row;
            int c = m.Col;
            Matrix factor = new Matrix(r, c);

            for (int i = 0; i < r; i++)
            {
                for (int j = 0; j < c; j++)
                {
                    factor[i, j] = m[i, j];
                }
            }
            return factor;
        }

        /// <summary>
        /// A ty of "r" in any letter case appends b as a new last row and needs b.Length equal to
        /// the column count; any other ty appends b as a new last column and needs b.Length equal
        /// to the row count.
        /// </summary>
        public static Matrix RCbind(Matrix A, double[] b, string ty)//矩阵的行连接和列链接
        {
            int r = A.Row;
            int c = A.Col;
            if (ty.ToLower() == "r")
            {
                if (c != b.Length)
                    throw (new Exception("维度不匹配，无法进行行连接!"));
                Matrix M = new Matrix(r + 1, c);
                for (int i = 0; i < r; i++)
                {
                    for (int j = 0; j < c; j++)
                    {
                        M[i, j] = A[i, j];
                    }
                }
                for (int i = 0; i < c; i++)
                {
                    M[r, i] = b[i];
                }
                return M;
            }
            else
            {
                if (r != b.Length)
                    throw (new Exception("维度不匹配，无法进行列连接!"));
                Matrix M = new Matrix(r, c + 1);
                for (int i = 0; i < r; i++)
                {
                    for (int j = 0; j < c; j++)
                    {
                        M[i, j] = A[i, j];
                    }
                }
                for (int i = 0; i < r; i++)
                {
                    M[i, c] = b[i];
                }
                return M;
            }
        }

        /// <summary>
        /// Works in place: A is overwritten with its reduced form and the same object is returned,
        /// so callers that need the original must pass a copy. jb receives the pivot columns in
        /// increasing order, and its count is the rank.
        /// </summary>
        public static Matrix matlab_rref(Matrix A, out List<int> jb)//仿照matlab的rref函数。返回的jb是最简型中pivot 1所在列的曲线，代表这些列对应线性无关的列
        {


            int nrow = A.Row;
            int ncol = A.Col;
            Matrix temp = new Matrix(A.Row, A.Col);
            double[] Asum = new double[nrow];
            for (int i = 0; i < nrow; i++)
            {
                double sum = 0;
                for (int j = 0; j < ncol; j++)
                {
                    sum += Math.Abs(A[i, j]);
                }
                Asum[i] = sum;
            }
            int temp1;
            // The tolerance scales machine epsilon by the larger dimension and by the largest row
            // sum of absolute values. For a 3x4 matrix whose biggest such sum is 10,
            // tol = 4 * 2.2204e-16 * 10, about 8.9e-15.
            double tol = Math.Max(nrow, ncol) * 2.2204e-16 * ArrayMax(Asum, out temp1);
            int r = 0;
            int c = 0;
            jb = new List<int>();
            while (r < nrow && c < ncol)
            {
                // Column c from row r down, as a one-column matrix.
                Matrix m = Part(A, FT(r, nrow), new int[] { c });
                double[] pp = new double[m.Row];
                for (int i = 0; i < m.Row; i++)
                {
                    pp[i] = Math.Abs(m[i, 0]);
                }
                int sr;  //对于每一列，找到该列下行r到最后行最大值和序号       
                // The pivot candidate is the largest absolute value in column c from row r down.
                // sr is relative to r, so p = r + sr is the absolute row.
                double sv = ArrayMax(pp, out sr);
                int p = r + sr;
                if (sv <= tol) //如果最大值小于容差值，将该列的所有行均置为0，c加1
                {
                    for (int i = r; i < nrow; i++)
                        A[i, c] = 0;
                    c = c + 1;
                }
                else //如果最大值大于容差值，得到c在jb数组后面加上c，并将第r和第p两行交换，然后将第r行首个元素化为1，其余也作相应除法处理（最后这里是r+1行源代码），然后将之下的所有其余行的同一列的数化为0
                {
                    jb.Add(c);
                    // Rows r and p are swapped only from column c rightwards, since every earlier
                    // column in rows r and below has already been cleared to zero; the snapshot t
                    // keeps row r's values while row p overwrites it.
                    Matrix t = MatrixCopy(A);
                    for (int i = c; i < ncol; i++)
                    {
                        A[r, i] = t[p, i];
                    }
                    for (int i = c; i < ncol; i++)
                    {
                        A[p, i] = t[r, i];
                    }
                    // The pivot row is divided by its pivot read from the snapshot X, because A[r,
                    // c] becomes 1 as soon as column c is written.
                    Matrix X = MatrixCopy(A);
                    for (int i = c; i < ncol; i++)
                    {
                        A[r, i] = (X[r, i]) / (X[r, c]);
                    }
                    for (int i = 0; i < nrow; i++)
                    {
                        if (i == r)
                            continue;
                        // A fresh snapshot per row keeps the multiplier y[i, c] at its old value
                        // after A[i, c] is zeroed at j equal to c. Rows above r are cleared as
                        // well as those below, which makes the form reduced rather than only
                        // echelon.
                        Matrix y = MatrixCopy(A);
                        for (int j = c; j < ncol; j++)
                        {
                            A[i, j] = y[i, j] - y[i, c] * y[r, j];//Attention, indexes used.
                        }
                    }
                    r = r + 1;
                    c = c + 1;
                }
            }
            return A;

        }

        //矩阵求零空间，matlab中的null函数，返回线性方程组的解向量空间的基础解系
        public static Matrix matlab_null(Matrix A)
        {
            // Returns a matrix whose columns form a basis of the solutions of A x = 0, one column
            // per free variable. For A = [1 2], rref gives pivot columns {0} and free columns {1},
            // and the result is the single column (-2, 1).
            int m = A.Row;
            int n = A.Col;
            List<int> jb = new List<int>();
            // Reduces a copy, because matlab_rref overwrites its argument.
            Matrix R = matlab_rref(MatrixCopy(A), out jb);
            int r = jb.Count;
            //先求出除了非首个1列的其他列，存在free数组里

            int[] temp = FT(0, n);
            // f lists the non-pivot (free) columns in increasing order; there are n - r of them.
            int[] f = new int[temp.Length - r];
            int j = 0;
            for (int i = 0; i < temp.Length; i++)
            {
                if (!jb.Contains(i))
                {
                    f[j] = temp[i];
                    j++;
                }
            }

            Matrix x = MatrixUnit(n - r);
            Matrix z = Matrix0(n, n - r);
            // With full column rank (n equal to r) this block is skipped and z is an n x 0 matrix,
            // meaning only the zero solution.
            if (n > r)
            {
                // Each free variable gets an identity column, so free variable i is 1 in basis
                // vector i and 0 in the others.
                for (int i = 0; i < f.Length; i++)
                {
                    for (int j1 = 0; j1 < z.Col; j1++)
                    {
                        z[f[i], j1] = x[i, j1];
                    }
                }

                // Pivot variables take the negated entries of the reduced rows in the free
                // columns, solving each pivot row for its pivot variable.
                Matrix mp = NumMatrix(-1, Part(R, FT(0, r), f));
                if (r > 0)
                {
                    for (int i = 0; i < jb.Count; i++)
                    {
                        for (int j1 = 0; j1 < z.Col; j1++)
                        {
                            z[jb[i], j1] = mp[i, j1];
                        }
                    }
                }
                //还有一个判定，如果R为0（即系数矩阵是0矩阵，每一行都是无关的，比如X1（1-W1）=0）的求解，则z返回nxn的，详情看matlab的nul，null(0)，r=0，x=eye(n),z=nx(n-r),然后执行一遍后期的for，返回x作为z即可
            }
            return z;
        }
        #region 求矩阵的秩
        public static int Rank(Matrix m)
        {
            int r = m.Row;
            int c = m.Col;


            // Copies first because matlab_rref overwrites its argument; the rank is the number of
            // pivot columns it finds.
            Matrix m1 = new Matrix(r, c);
            for (int i = 0; i < r; i++)
            {
                for (int j = 0; j < c; j++)
                    m1[i, j] = m[i, j];
            }

            List<int> jb = new List<int>();
            Matrix x = matlab_rref(m1, out jb);

            int result = jb.Count;
            return result;


        }
        #endregion

        #region 矩阵行列式的求取
        /// <summary>
        /// Builds the submatrix left after deleting row r and column c, copying the four blocks
        /// around the removed cross into their shifted positions. No sign is applied here; callers
        /// multiply by a power of -1.
        /// </summary>
        public static Matrix MartrixDashuyuzishi(Matrix m, int r, int c)//方阵的代数余子式，将所有的第r行和第c列去除
        {

            Matrix m1 = new Matrix(m.Row - 1, m.Col - 1);
            for (int i = 0; i < r; i++)
            {
                for (int j = 0; j < c; j++)
                    m1[i, j] = m[i, j];
            }
            for (int i = r + 1; i < m.Row; i++)
            {
                for (int j = 0; j < c; j++)
                    m1[i - 1, j] = m[i, j];
            }
            for (int i = 0; i < r; i++)
            {
                for (int j = c + 1; j < m.Col; j++)
                    m1[i, j - 1] = m[i, j];
            }
            for (int i = r + 1; i < m.Row; i++)
            {
                for (int j = c + 1; j < m.Col; j++)
                    m1[i - 1, j - 1] = m[i, j];
            }
            return m1;
        }
        /// <summary>
        /// Expands along the first row recursively, so a matrix of order n costs on the order of n!
        /// operations; for [[1,2],[3,4]] the sum is 1 * 4 - 2 * 3 = -2.
        /// </summary>
        public static double MatrixDeterminent(Matrix m)//求矩阵的行列式
        {
            int r = m.Row;
            int c = m.Col;
            double result = 0;
            if (r != c)
            {
                Exception e = new Exception("矩阵行列不相等，无法求行列式");
                throw e;
            }

            if (r == 1)
                result = m[0, 0];
            else
            {
                for (int j = 0; j < r; j++)
                {

                    result = result + m[0, j] * Math.Pow(-1, j) * MatrixDeterminent(MartrixDashuyuzishi(m, 0, j));
                }
            }
            return result;
        }
        #endregion

        #region 求矩阵的伴随矩阵
        /// <summary>
        /// Entry (j, i) receives the signed minor of entry (i, j), so the cofactor matrix comes out
        /// already transposed; for [[a,b],[c,d]] the result is [[d,-b],[-c,a]].
        /// </summary>
        public static Matrix MatrixBansui(Matrix m)//伴随矩阵
        {
            int r = m.Row;
            int c = m.Col;
            Matrix m1 = new Matrix(c, r);
            if (r != c)
                throw (new Exception("求矩阵伴随矩阵，行列维数不匹配"));
            for (int i = 0; i < r; i++)
            {
                for (int j = 0; j < c; j++)
                {
                    m1[j, i] = Math.Pow(-1, i + j) * MatrixDeterminent(Matrix.MartrixDashuyuzishi(m, i, j));
                }

            }
            return m1;
        }

        #endregion
        //行变换，找第row列的最大数的行
        public int Pivot(int row)
        {


            // Partial pivoting: searches column row from the diagonal down and returns the row
            // with the largest absolute value, keeping the earliest row on ties. Rows above row
            // are never chosen, so already finished pivot rows are not disturbed.
            int p = row;
            for (int i = row + 1; i < Row; i++)
            {
                if (Math.Abs(m_data[i, row]) > Math.Abs(m_data[p, row]))
                {
                    p = i;
                }

            }

            return p;
        }

        public Matrix Inverse()
        {


            if (Row != Col)
            {
                Exception e = new Exception("求逆的矩阵不是方阵");
                throw e;
            }
            // ta is a working copy reduced to the identity while tc starts as the identity;
            // applying each row operation to both turns tc into the inverse and leaves this matrix
            // unchanged.
            Matrix ta = new Matrix(this);
            Matrix tc = MatrixUnit(Row);

            for (int k = 0; k < Row; k++) //循环将パA阵对角线上修改为1
            {
                int p = ta.Pivot(k);
                // Only an exact zero pivot raises the singular-matrix exception.
                if (ta.m_data[p, k] == 0)  //如果矩阵没有逆矩阵 行列式的值为0
                {
                    Exception e = new Exception("求逆的矩阵的行列式的值等于0,");
                    throw e;
                }

                //行变换
                if (p != k)
                {
                    ta.Exchange(k, p);
                    tc.Exchange(k, p);

                }

                // tc must be scaled first: both calls read ta[k, k] when evaluated, and once ta's
                // row is scaled that entry is 1, so swapping the two lines would leave tc
                // unscaled.
                tc.Multiple(k, 1 / ta[k,k]);
                ta.Multiple(k, 1 / ta[k,k]);//改对角线为1，同时相应行乘以相应系数（有可能出现就是0 但是也确保逆矩阵存在并求取成功了呀）

                for (int i = k + 1; i < Row; i++) //循环修改row-col阵下方对角线上元素都是0
                {
                    double mul = -ta[i,k];
                    ta.MultipleAdd(i, k, mul);//行变换
                    tc.MultipleAdd(i, k, mul);
                }


            }


            // Back substitution: each diagonal entry is already 1 with zeros below it, so
            // subtracting multiples of row k clears column k in every row above, working from the
            // last column up.
            for (int k = Row - 1; k > 0; k--)
            {
                for (int i = k - 1; i >= 0; i--)
                {

                    double mul = -ta[i, k];
                    ta.MultipleAdd(i, k, mul);
                    tc.MultipleAdd(i, k, mul);
                }

            }
            return tc;



        }




        //找数组中的分位数per
        public static int Quantile(int[] m, double per)
        {
            // Sorts the caller's array in place, then takes the element at floor(Length * per);
            // for five values and per 0.5 that is index 2, the median. per must be at least 0 and
            // below 1 to land inside the array.
            Array.Sort(m);
            int result = m[Convert.ToInt32(Math.Floor(m.Length * per))];
            return result;
        }
        #endregion

    }




}
