// IXVINOR_ClassLib.Objets: the maker's helper library, written here with Min alone, the one member FTPClientHelper calls.
namespace IXVINOR_ClassLib
{
	public class Objets
	{
		public static double Min(double pVal1, double pVal2)
		{
			return System.Math.Min(pVal1, pVal2);
		}
	}
}
