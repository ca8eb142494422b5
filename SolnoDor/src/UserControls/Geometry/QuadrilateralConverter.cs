using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Globalization;

namespace SolnoDor.UserControls.Geometry {
    /// <summary>
    /// Converts between a comma-separated string and a Quadrilateral for property binding. Any
    /// other source or target type is handed to the TypeConverter base.
    /// </summary>
    public class QuadrilateralConverter: TypeConverter {
        /// <summary>
        /// String => Quadrilateral
        /// </summary>
        /// <param name="context"></param>
        /// <param name="sourceType"></param>
        /// <returns></returns>
        public override System.Boolean CanConvertFrom(ITypeDescriptorContext context, System.Type sourceType) {
            if (sourceType == typeof(System.String))
                return true;

            return base.CanConvertFrom(context, sourceType);
        }

        public override System.Object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, System.Object value) {
            if (value is System.String) {
                // Only the first four parts are read. Fewer than four throws
                // IndexOutOfRangeException, a non-integer part throws FormatException from
                // int.Parse, and any extra parts are ignored.
                var points = ((string)value).Split(',');

                // The parts are passed out of order: "10,20,30,40" becomes new Quadrilateral(20,
                // 40, 10, 30). The culture argument is not given to int.Parse.
                return new Quadrilateral(int.Parse(points[1]), int.Parse(points[3]), int.Parse(points[0]), int.Parse(points[2]));
            }
            
            return base.ConvertFrom(context, culture, value);
        }

        public override System.Object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, System.Object value, System.Type destinationType) {
            if (destinationType == typeof(System.String)) {
                // Writes UpperLeft.X, UpperLeft.Y, LowerRight.X, LowerRight.Y in that order. The
                // value is cast to Quadrilateral, so any other type throws InvalidCastException.
                return ((Quadrilateral)value).UpperLeft.X + "," + ((Quadrilateral)value).UpperLeft.Y + "," +
                    ((Quadrilateral)value).LowerRight.X + "," + ((Quadrilateral)value).LowerRight.Y;
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
