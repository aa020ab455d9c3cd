using System;
using System.Windows.Media;

namespace Rendario.Applications.Perseus.Views.ViewerControlComponents
{
    /// <summary>
    /// マトリックス引数イベントクラスです。
    /// </summary>
    public class MediaMatrixEventArgs : EventArgs
    {
        /// <summary>
        /// まとりっくすを取得します。
        /// </summary>
        public Matrix Matrix { get; private set; }

        /// <summary>
        /// コンストラクタです。
        /// </summary>
        /// <param name="matrix">まとりっくすをセットします。</param>
        public MediaMatrixEventArgs(Matrix matrix)
        {
            // Matrix is a value type, so this stores a copy, and later changes to the caller's
            // matrix leave the event data unchanged.
            Matrix = matrix;
        }
    }
}
