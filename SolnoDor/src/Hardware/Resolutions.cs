/*
 * Names three resolutions with explicit integer values 0, 1 and 2.
 */
namespace SolnoDor.Hardware
{
     public enum Resolutions {
            WVGA = 0,
            WXGA = 1,
            HD   = 2
     };
}
