/*
 * Checks whether A x = b has exactly one solution and, when it does, computes it.
 */
namespace SolveSL
{
    public class solvels
    {
      
        //用于判断矩阵A和矩阵b组成的方程组是否有唯一解 S_P空矩阵作为引用传入
        public static int Solves(Matrix A, double [] b, ref Matrix S_P) //方阵A，向量b
        {
            if(A.Row != b.Length)
            {
                return 0;
            }
            else
            {
                Matrix C = Matrix.RCbind(A, b, "c"); //组合而成的增广矩阵

                int rankA = Matrix.Rank(A); //系数矩阵的秩
                int rankC = Matrix.Rank(C); //增广矩阵的秩
               
                
                // Gives 1 only when A and [A | b] both have rank equal to A's column count,
                // storing inverse(A) times b in S_P; otherwise S_P is untouched.
                if (rankA == A.Col && rankC == A.Col)
                {   S_P = Matrix.MatrixMultiply(A.Inverse(), new Matrix(b,b.Length,1));

                    return 1;

                }
                else
                {
                    return 0;
                }
                    
                
            }
        }
    }
}
