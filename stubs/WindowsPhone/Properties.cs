// Stand-in for the phone platform: the phone shell and the tests reach the phone's own workings.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("PhoneHost")]
[assembly: InternalsVisibleTo("PPWPMath.Tests")]
