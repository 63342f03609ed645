namespace IXVINOR_ClassLib
{
	// The maker's helper library, of which FTPClientHelper calls Min alone.
	public class Objets
	{
		public static double Min(double pVal1, double pVal2)
		{
			return System.Math.Min(pVal1, pVal2);
		}
	}
}
