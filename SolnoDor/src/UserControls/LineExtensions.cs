/*
 * Copies one Line's endpoint coordinates onto another; other properties such as stroke stay
 * unchanged.
 */
using System.Windows.Shapes;
using System.Windows;

namespace SolnoDor.UserControls
{
    static class LineExtensions
    {
        /// <summary>
        /// Both lines must be non-null, or the first property access throws.
        /// </summary>
        public static void CopyLocation ( this Line me, Line source )
        {
            me.X1 = source.X1;
            me.X2 = source.X2;
            me.Y1 = source.Y1;
            me.Y2 = source.Y2;
        }
    }
}
